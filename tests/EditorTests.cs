using System;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ActiproSoftware.SyntaxEditor;
using FenreRix;
using FenreRix.Engine.Shell;
using FenreRix.Engine.Shell.Host;
using FenreRix.ScriptEditor.Shared;
using FenreRix.ScriptEditor.Shared.Debugger;
using Xunit;

namespace ScriptEditor.Tests
{
    /// <summary>
    /// One session for the class: an editor in a form, its IntelliSense joined to a debugger
    /// manager's session as the program joins them.
    /// </summary>
    public sealed class EditorSession : IDisposable
    {
        public EditorSession()
        {
            Debugger = new DebuggerSession();
            Editor = new PSSyntaxEditorControl { Dock = DockStyle.Fill, AutoCheckSyntax = true };
            Form = new Form { Width = 800, Height = 500, Text = "Editor" };
            Form.Controls.Add(Editor);
            Form.Show();
            Editor.Initialize(false);
            PSSyntaxEditorControl.InitializeProviderISense(Debugger.Manager.Shell, Debugger.Manager);
        }

        public DebuggerSession Debugger { get; private set; }
        public PSSyntaxEditorControl Editor { get; private set; }
        public Form Form { get; private set; }

        /// <summary>Clears the editor and types the text key by key into its view.</summary>
        public void Type(string text, bool clear = true)
        {
            if (clear)
            {
                Editor.IntelliPrompt.MemberList.Abort();
                Editor.Text = string.Empty;
            }
            MethodInfo press = typeof(Control).GetMethod("OnKeyPress", BindingFlags.Instance | BindingFlags.NonPublic);
            foreach (char c in text)
            {
                press.Invoke(Editor.SelectedView, new object[] { new KeyPressEventArgs(c) });
                Application.DoEvents();
            }
        }

        public string[] Items
        {
            get { return Editor.IntelliPrompt.MemberList.Cast<IntelliPromptMemberListItem>().Select(i => i.Text).ToArray(); }
        }

        /// <summary>Raises a mouse event of the editor on the view at the offset.</summary>
        public EditorViewMouseEventArgs Mouse(string handler, int offset, int clicks)
        {
            EditorView view = Editor.SelectedView;
            Rectangle r = view.GetCharacterBounds(view.OffsetToPosition(offset));
            Point p = new Point(r.Left + 1, r.Top + 2);
            var e = new EditorViewMouseEventArgs(view, new MouseEventArgs(MouseButtons.Left, clicks, p.X, p.Y, 0), clicks, view.HitTest(p));
            typeof(PSSyntaxEditorControl).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Editor, new object[] { e });
            return e;
        }

        public void Dispose()
        {
            Form.Dispose();
            Debugger.Dispose();
        }
    }

    [Collection("user data folder")]
    public class EditorTests : IClassFixture<EditorSession>
    {
        private readonly EditorSession m_Session;
        private readonly PSSyntaxEditorControl m_Editor;

        public EditorTests(EditorSession session)
        {
            m_Session = session;
            m_Editor = session.Editor;
            m_Editor.IntelliPrompt.MemberList.Abort();
            m_Editor.Text = string.Empty;
        }

        private IToken Token(string text, int from = 0)
        {
            int at = m_Editor.Text.IndexOf(text, from, StringComparison.Ordinal);
            return m_Editor.Document.Tokens.Cast<IToken>().First(t => t.StartOffset == at);
        }

        [Fact]
        public void ScriptIsColouredByTokenKind()
        {
            m_Editor.Text = "# note\nfunction Do-It { 'text' }\nGet-ChildItem -Pa . | % { $_ }; gci; Do-It\n[System.Math]::Abs(-1)\n";
            Assert.Equal("CommentStyle", Token("# note").HighlightingStyle.Key);
            Assert.Equal("StringDefaultStyle", Token("text").HighlightingStyle.Key);
            Assert.Equal("CmdletToken", Token("Get-ChildItem").Key);
            // A unique prefix of a parameter of the command before it is a parameter.
            Assert.Equal("CmdletParamToken", Token("-Pa").Key);
            Assert.Equal("CmdletToken", Token("%").Key);
            Assert.Equal("VariableToken", Token("$_").Key);
            Assert.Equal("CmdletToken", Token("gci").Key);
            Assert.Equal("FunctionToken", Token("Do-It", 20).Key);
            Assert.Equal("NetClassStatic", Token("System.Math").Key);
            Assert.Equal("NetClassStaticMethod", Token("Abs").Key);
            Assert.Equal("MemberStyle", Token("Abs").HighlightingStyle.Key);
        }

        [Fact]
        public void ParameterIsValidOnlyAsExactNameOrUniquePrefix()
        {
            m_Editor.Text = "Get-ChildItem -Fi x -Filt y -File -Nope";
            Assert.Equal("InvalidToken", Token("-Fi ").Key);
            Assert.Equal("CmdletParamToken", Token("-Filt").Key);
            Assert.Equal("CmdletParamToken", Token("-File").Key);
            Assert.Equal("InvalidToken", Token("-Nope").Key);
        }

        [Fact]
        public void BlocksRegionsAndHereStringsAreOutlined()
        {
            m_Editor.Text = "#region Setup\n$a = @\"\nline\n\"@\nif ($a) {\n  $a\n}\n#endregion\n";
            OutliningNode region = m_Editor.Document.Outlining.RootNode.Cast<OutliningNode>().Single();
            Assert.Equal("RegionBlock", region.ParseData.Key);
            Assert.Equal(2, region.Cast<OutliningNode>().Count());
        }

        [Fact]
        public void CommandCompletionListsAndCompletesCommands()
        {
            m_Session.Type("Get-Ch");
            Assert.True(m_Editor.IntelliPrompt.MemberList.Visible);
            Assert.Equal("Get-ChildItem", m_Editor.IntelliPrompt.MemberList.SelectedItem.Text);
            m_Editor.ShowISense();
            Assert.Equal("Get-ChildItem", m_Editor.Text);
        }

        [Fact]
        public void DashAfterCommandListsItsParameters()
        {
            m_Session.Type("Get-ChildItem -");
            Assert.Contains("-Path", m_Session.Items);
            Assert.Contains("-Recurse", m_Session.Items);
        }

        [Fact]
        public void DotAfterSessionVariableListsMembersOfItsValue()
        {
            m_Session.Debugger.Manager.Execute(new ScriptProvider { Script = "$x = 1" }, RunScriptMode.ExecuteSelection);
            Assert.True(m_Session.Debugger.WaitFor(() => m_Session.Debugger.Manager.State == ShellExecutingState.Idle));
            m_Session.Type("$x = 1; $x.");
            Assert.Contains("CompareTo", m_Session.Items);
            Assert.Contains("GetTypeCode", m_Session.Items);
        }

        [Fact]
        public void EnvDriveListsEnvironmentVariables()
        {
            m_Session.Type("$env:");
            Assert.Contains("PATH", m_Session.Items);
        }

        [Fact]
        public void TypeMembersAndMethodParameterInfoAreShown()
        {
            m_Session.Type("[System.Math]::");
            Assert.Contains("Abs", m_Session.Items);
            m_Session.Type("Abs(", false);
            Assert.True(m_Editor.IntelliPrompt.ParameterInfo.Visible);
            Assert.Contains(m_Editor.IntelliPrompt.ParameterInfo.Info, i => i.Contains("Abs"));
        }

        [Fact]
        public void SlashListsFolderEntries()
        {
            m_Session.Type("dir /");
            Assert.Contains("tmp", m_Session.Items);
        }

        [Fact]
        public void HoverOverCommandShowsItsTooltip()
        {
            m_Editor.Text = "Get-ChildItem";
            Assert.Contains("-Path", m_Session.Mouse("OnViewMouseHover", 3, 0).ToolTipText);
        }

        [Fact]
        public void UnclosedBraceIsMarkedAsSyntaxError()
        {
            m_Editor.Text = "if ($true) {\n  'x'\n";
            Assert.True(m_Session.Debugger.WaitFor(() => m_Editor.Document.SpanIndicatorLayers["Syntax error"] != null
                && m_Editor.Document.SpanIndicatorLayers["Syntax error"].Cast<SpanIndicator>().OfType<SyntaxErrorSpanIndicator>().Any()));
        }
    }
}
