/*
 * Exercises a PowerShell syntax editor control through one shared form and debugger session. It
 * covers highlighting, parameter checks, outlining, IntelliSense lists and parameter info,
 * syntax-error marks, find and replace, commenting, bookmarks, split views, export, printing,
 * double-click highlighting and snippet loading. EditorSession builds the form, initializes the
 * editor and then joins IntelliSense to the debugger manager's shell. xUnit creates it once for
 * the class and hands it to each test's constructor, which empties the editor. Keys and mouse
 * events go through the protected handlers by reflection. Tests that need live session values
 * first run a script through the manager and wait for it to be idle.
 */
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
using FenreRix.PSLanguage;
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
        /// <summary>
        /// The editor is put in a form that is shown before Initialize is called, and IntelliSense
        /// is joined last. InitializeProviderISense is static, so the join is made on the control
        /// type with the manager's shell and the manager, not on this editor instance.
        /// </summary>
        public EditorSession()
        {
            Debugger = new DebuggerSession();
            // AutoCheckSyntax is on because the unclosed-brace test relies on a syntax check that
            // runs without being asked for.
            Editor = new PSSyntaxEditorControl { Dock = DockStyle.Fill, AutoCheckSyntax = true };
            Form = new Form { Width = 800, Height = 500, Text = "Editor" };
            Form.Controls.Add(Editor);
            Form.Show();
            Editor.Initialize(false);
            PSSyntaxEditorControl.InitializeProviderISense(Debugger.Manager.Shell, Debugger.Manager);
        }

        /// <summary>
        /// Tests use its Manager to run scripts in the live session and its WaitFor to poll for
        /// conditions that come true asynchronously.
        /// </summary>
        public DebuggerSession Debugger { get; private set; }
        public PSSyntaxEditorControl Editor { get; private set; }
        public Form Form { get; private set; }

        /// <summary>Clears the editor and types the text key by key into its view.</summary>
        public void Type(string text, bool clear = true)
        {
            // When clear is true, any open member list is aborted before the text is emptied, so a
            // list left over from earlier cannot take the next key. Pass false to append to the
            // current text, as the parameter-info tests do after aborting the list themselves.
            if (clear)
            {
                Editor.IntelliPrompt.MemberList.Abort();
                Editor.Text = string.Empty;
            }
            // OnKeyPress is protected on Control, so it is reached by reflection. It is invoked on
            // the selected view rather than the editor control, so each character takes the view's
            // typing path.
            MethodInfo press = typeof(Control).GetMethod("OnKeyPress", BindingFlags.Instance | BindingFlags.NonPublic);
            foreach (char c in text)
            {
                press.Invoke(Editor.SelectedView, new object[] { new KeyPressEventArgs(c) });
                // DoEvents after each key lets work queued on the window's message loop by that
                // key run before the next key is sent.
                Application.DoEvents();
            }
        }

        /// <summary>
        /// Texts of the items currently in the member list, in list order.
        /// </summary>
        public string[] Items
        {
            get { return Editor.IntelliPrompt.MemberList.Cast<IntelliPromptMemberListItem>().Select(i => i.Text).ToArray(); }
        }

        /// <summary>Raises a mouse event of the editor on the view at the offset.</summary>
        public EditorViewMouseEventArgs Mouse(string handler, int offset, int clicks)
        {
            // Builds a left-button event at the character at offset. The offset becomes a
            // position, and the click point is one pixel right of and two below the top-left
            // corner of that character's bounds, so the hit test falls inside the character. For
            // example, bounds at (40, 16) give the point (41, 18). The named non-public handler is
            // invoked with the event, which is returned so the caller can read what the handler
            // set, such as ToolTipText.
            EditorView view = Editor.SelectedView;
            Rectangle r = view.GetCharacterBounds(view.OffsetToPosition(offset));
            Point p = new Point(r.Left + 1, r.Top + 2);
            var e = new EditorViewMouseEventArgs(view, new MouseEventArgs(MouseButtons.Left, clicks, p.X, p.Y, 0), clicks, view.HitTest(p));
            typeof(PSSyntaxEditorControl).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Editor, new object[] { e });
            return e;
        }

        /// <summary>
        /// The form is disposed first and takes the editor control, its child, with it; the
        /// debugger session goes last.
        /// </summary>
        public void Dispose()
        {
            Form.Dispose();
            Debugger.Dispose();
        }
    }

    /// <summary>
    /// Tests in one xUnit collection do not run in parallel, so this class never runs alongside
    /// MainWindowTests, which shares the collection.
    /// </summary>
    [Collection("user data folder")]
    public class EditorTests : IClassFixture<EditorSession>
    {
        private readonly EditorSession m_Session;
        private readonly PSSyntaxEditorControl m_Editor;

        /// <summary>
        /// xUnit makes a new instance for each test but passes the same EditorSession every time.
        /// Aborting the list and clearing the text here keeps one test's state from reaching the
        /// next.
        /// </summary>
        public EditorTests(EditorSession session)
        {
            m_Session = session;
            m_Editor = session.Editor;
            m_Editor.IntelliPrompt.MemberList.Abort();
            m_Editor.Text = string.Empty;
        }

        /// <summary>
        /// Returns the token that starts exactly where the first ordinal match of text at or after
        /// from begins. If text begins inside a token, or is absent (IndexOf gives -1), no token
        /// has that start and First throws.
        /// </summary>
        private IToken Token(string text, int from = 0)
        {
            int at = m_Editor.Text.IndexOf(text, from, StringComparison.Ordinal);
            return m_Editor.Document.Tokens.Cast<IToken>().First(t => t.StartOffset == at);
        }

        [Fact]
        public void ScriptIsColouredByTokenKind()
        {
            // One script holds a comment, a function definition, a cmdlet with a shortened
            // parameter, the % alias in a pipeline, $_, the gci alias, a call to the function and
            // a static .NET call, so each token kind is present.
            m_Editor.Text = "# note\nfunction Do-It { 'text' }\nGet-ChildItem -Pa . | % { $_ }; gci; Do-It\n[System.Math]::Abs(-1)\n";
            Assert.Equal("CommentStyle", Token("# note").HighlightingStyle.Key);
            Assert.Equal("StringDefaultStyle", Token("text").HighlightingStyle.Key);
            Assert.Equal("CmdletToken", Token("Get-ChildItem").Key);
            // A unique prefix of a parameter of the command before it is a parameter.
            Assert.Equal("CmdletParamToken", Token("-Pa").Key);
            Assert.Equal("CmdletToken", Token("%").Key);
            Assert.Equal("VariableToken", Token("$_").Key);
            Assert.Equal("CmdletToken", Token("gci").Key);
            // Do-It first occurs at offset 16 in the definition. Searching from offset 20 skips it
            // and finds the call at the end of the third line.
            Assert.Equal("FunctionToken", Token("Do-It", 20).Key);
            Assert.Equal("NetClassStatic", Token("System.Math").Key);
            Assert.Equal("NetClassStaticMethod", Token("Abs").Key);
            Assert.Equal("MemberStyle", Token("Abs").HighlightingStyle.Key);
        }

        [Fact]
        public void ParameterIsValidOnlyAsExactNameOrUniquePrefix()
        {
            // -Fi is a prefix of both -Filter and -File, so it is ambiguous and invalid. -Filt
            // matches only -Filter, -File is an exact name, and -Nope matches nothing.
            m_Editor.Text = "Get-ChildItem -Fi x -Filt y -File -Nope";
            Assert.Equal("InvalidToken", Token("-Fi ").Key);
            Assert.Equal("CmdletParamToken", Token("-Filt").Key);
            Assert.Equal("CmdletParamToken", Token("-File").Key);
            Assert.Equal("InvalidToken", Token("-Nope").Key);
        }

        [Fact]
        public void BlocksRegionsAndHereStringsAreOutlined()
        {
            // The region holds the here-string assignment and the if block. The root therefore has
            // one node, the region, with those two as its children.
            m_Editor.Text = "#region Setup\n$a = @\"\nline\n\"@\nif ($a) {\n  $a\n}\n#endregion\n";
            OutliningNode region = m_Editor.Document.Outlining.RootNode.Cast<OutliningNode>().Single();
            Assert.Equal("RegionBlock", region.ParseData.Key);
            Assert.Equal(2, region.Cast<OutliningNode>().Count());
        }

        [Fact]
        public void CommandCompletionListsAndCompletesCommands()
        {
            // Typing the prefix opens the member list with Get-ChildItem selected, and ShowISense
            // then replaces the prefix with that item.
            m_Session.Type("Get-Ch");
            Assert.True(m_Editor.IntelliPrompt.MemberList.Visible);
            Assert.Equal("Get-ChildItem", m_Editor.IntelliPrompt.MemberList.SelectedItem.Text);
            m_Editor.ShowISense();
            Assert.Equal("Get-ChildItem", m_Editor.Text);
        }

        [Fact]
        public void DashAfterCommandListsItsParameters()
        {
            // A dash after a command and a space lists that command's parameters. Items returns
            // their texts with the dash included.
            m_Session.Type("Get-ChildItem -");
            Assert.Contains("-Path", m_Session.Items);
            Assert.Contains("-Recurse", m_Session.Items);
        }

        [Fact]
        public void SpaceAfterADashInArithmeticKeepsItAsTyped()
        {
            // The command's list before the dash's had its item chosen; the dash's has none.
            foreach (string line in new[] { "Write-Host (5 - 3)", "echo 5 - 3" })
            {
                // Each line is typed into an emptied editor, so a list left open by the previous
                // line cannot carry over.
                m_Session.Type(line);
                Assert.Equal(line, m_Editor.Text);
            }
        }

        [Fact]
        public void DotAfterSessionVariableListsMembersOfItsValue()
        {
            // $x is set in the running session, not only in the editor text. The list after the
            // dot therefore comes from the value 1 held by the runspace, an Int32, whose members
            // include CompareTo and GetTypeCode.
            m_Session.Debugger.Manager.Execute(new ScriptProvider { Script = "$x = 1" }, RunScriptMode.ExecuteSelection);
            // The script runs asynchronously, so typing starts only after the manager reports
            // Idle.
            Assert.True(m_Session.Debugger.WaitFor(() => m_Session.Debugger.Manager.State == ShellExecutingState.Idle));
            m_Session.Type("$x = 1; $x.");
            Assert.Contains("CompareTo", m_Session.Items);
            Assert.Contains("GetTypeCode", m_Session.Items);
        }

        [Fact]
        public void LanguageMadeWithAKeyLexesAScript()
        {
            var loaded = m_Editor.Language;
            // A fresh language is given the loaded one's lexical states and default state, and
            // OnChanged is called after they are added. It must then lex a separate Document by
            // itself.
            var language = new PowerShellDynamicSyntaxLanguage("PowerShell", false) { DefaultLexicalState = loaded.DefaultLexicalState };
            language.LexicalStates.AddRange(loaded.LexicalStates);
            language.OnChanged();
            var document = new Document { Text = "function Do-It { $a }\nDo-It" };
            document.Language = language;
            // Zero-length tokens at the end are skipped so that the last real token, the call to
            // Do-It, is checked. It counts as a function because of the definition earlier in the
            // same text.
            Assert.Equal("FunctionToken", document.Tokens.Cast<IToken>().Last(t => t.Length > 0).Key);
            Assert.Equal(new[] { "$a" }, language.ScriptVariables);
        }

        [Fact]
        public void ScriptVariablesReadDuringAParseAreAllOfThem()
        {
            // Each parse clears the list and fills it again; the one variable comes after two
            // thousand lines.
            m_Editor.Text = string.Concat(Enumerable.Repeat("Get-Date\n", 2000)) + "$a";
            PowerShellDynamicSyntaxLanguage language = m_Editor.Language;
            // parsing ends the reader's loop. whole stays true only if every read during the
            // reparses saw $a, since &= never sets it back to true.
            bool parsing = true, whole = true;
            // The reader thread reads the list without pause while this thread reparses. With $a
            // after the two thousand lines, a read that caught the list partly refilled would miss
            // it.
            var reader = new Thread(() => { while (parsing) whole &= language.ScriptVariables.Contains("$a"); });
            reader.Start();
            // Five reparses give the reader several clear-and-fill cycles to overlap.
            for (int i = 0; i < 5; i++)
                m_Editor.Document.Reparse();
            parsing = false;
            // Join waits for the reader to see parsing false and exit before whole is checked.
            reader.Join();
            Assert.True(whole);
        }

        [Fact]
        public void MethodOfSessionVariableShowsTheParameterOfEachOverload()
        {
            m_Session.Debugger.Manager.Execute(new ScriptProvider { Script = "$x = 1" }, RunScriptMode.ExecuteSelection);
            Assert.True(m_Session.Debugger.WaitFor(() => m_Session.Debugger.Manager.State == ShellExecutingState.Idle));
            // Typing the member name leaves a list open. It is aborted so that the ( typed next,
            // without clearing, is inserted as text rather than choosing an item.
            m_Session.Type("$x.CompareTo");
            m_Editor.IntelliPrompt.MemberList.Abort();
            m_Session.Type("(", false);
            // Parameter info appears asynchronously, so the test polls for it.
            Assert.True(m_Session.Debugger.WaitFor(() => m_Editor.IntelliPrompt.ParameterInfo.Visible));
            // Both overloads take one parameter.
            Assert.All(m_Editor.IntelliPrompt.ParameterInfo.Info, i => Assert.Contains(" value", i));
        }

        [Fact]
        public void EnvDriveListsEnvironmentVariables()
        {
            // After $env: the list shows environment variable names; PATH must be one of them.
            m_Session.Type("$env:");
            Assert.Contains("PATH", m_Session.Items);
        }

        [Fact]
        public void TypeMembersAndMethodParameterInfoAreShown()
        {
            m_Session.Type("[System.Math]::");
            Assert.Contains("Abs", m_Session.Items);
            // The member list is still open after Abs is typed. Aborting it lets the ( open
            // parameter info, and one entry must name Abs.
            m_Session.Type("Abs", false);
            m_Editor.IntelliPrompt.MemberList.Abort();
            m_Session.Type("(", false);
            Assert.True(m_Session.Debugger.WaitFor(() => m_Editor.IntelliPrompt.ParameterInfo.Visible));
            Assert.Contains(m_Editor.IntelliPrompt.ParameterInfo.Info, i => i.Contains("Abs"));
        }

        [Fact]
        public void SlashListsFolderEntries()
        {
            // A slash after dir lists the entries of the root folder, where a tmp entry is
            // expected.
            m_Session.Type("dir /");
            Assert.Contains("tmp", m_Session.Items);
        }

        [Fact]
        public void HoverOverCommandShowsItsTooltip()
        {
            m_Editor.Text = "Get-ChildItem";
            // Offset 3 lies inside Get-ChildItem. The hover handler writes the command's tip,
            // which lists its parameters, to the event's ToolTipText.
            Assert.Contains("-Path", m_Session.Mouse("OnViewMouseHover", 3, 0).ToolTipText);
        }

        [Fact]
        public void UnclosedBraceIsMarkedAsSyntaxError()
        {
            m_Editor.Text = "if ($true) {\n  'x'\n";
            // marked is true only when the Syntax error layer exists and holds a
            // SyntaxErrorSpanIndicator.
            Func<bool> marked = () => m_Editor.Document.SpanIndicatorLayers["Syntax error"] != null
                && m_Editor.Document.SpanIndicatorLayers["Syntax error"].Cast<SpanIndicator>().OfType<SyntaxErrorSpanIndicator>().Any();
            // The check runs on a timer's thread, the mark is made on the window's thread: none
            // while that thread is busy.
            Thread.Sleep(3000);
            // Sleep holds the window's thread for three seconds, so no mark can exist yet even if
            // the check has finished.
            Assert.False(marked());
            // Once the test waits instead of sleeping, the mark must arrive.
            Assert.True(m_Session.Debugger.WaitFor(marked));
            // Its tip names the position once, after PowerShell's message.
            Assert.DoesNotContain("At line:", (string)m_Editor.Document.SpanIndicatorLayers["Syntax error"].Cast<SpanIndicator>().Single().Tag);
        }
        [Fact]
        public void FindNextReplaceAllAndGoToLineMoveThroughTheText()
        {
            m_Editor.Text = "$a = 1\n$b = $a\n$c = $a\n";
            m_Editor.Caret.Offset = 1;
            m_Editor.FindNextSelected();
            Assert.Equal(12, m_Editor.SelectedView.Selection.FirstOffset);
            m_Editor.FindNext();
            Assert.Equal(20, m_Editor.SelectedView.Selection.FirstOffset);

            // The dialogs are answered as a user would: the count of replacements is closed, and
            // the go-to-line dialog gets a line number and OK.
            var answer = new System.Windows.Forms.Timer { Interval = 100 };
            answer.Tick += (s, e) =>
            {
                // Only modal forms are answered. The find form shown with an owner below lets the
                // test go on while it is open, so it is not modal and the test drives it directly.
                // ToList copies the forms first because closing one changes OpenForms.
                foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                {
                    if (dialog.GetType().Name == "GoToLineForm")
                    {
                        dialog.Controls.OfType<TextBox>().Single().Text = "3";
                        ((Button)dialog.AcceptButton).PerformClick();
                    }
                    else
                        dialog.Close();
                }
            };
            answer.Start();
            m_Editor.ShowFindTextForm(m_Session.Form);
            // findReplaceForm is a static field holding the form that ShowFindTextForm opened.
            Form find = PGSyntaxEditor.findReplaceForm;
            // The first text box is treated as the search text, the last as the replacement, and
            // the third button as replace all. This rests entirely on the order of Controls.
            find.Controls.OfType<TextBox>().First().Text = "$a";
            find.Controls.OfType<TextBox>().Last().Text = "$z";
            // Replace all brings up the modal count of replacements, which the timer closes.
            find.Controls.OfType<Button>().ElementAt(2).PerformClick();
            find.Hide();
            Assert.Equal("$z = 1\n$b = $z\n$c = $z\n", m_Editor.Text);
            // GoToLine opens its modal dialog, which the timer fills with 3 and accepts.
            m_Editor.GoToLine();
            // The timer is disposed only after both dialogs it answers have come and gone.
            answer.Dispose();
            Assert.Equal(2, m_Editor.Caret.DocumentPosition.Line);
        }

        [Fact]
        public void FindDialogsCloseButtonEndsTheModalOneAndHidesTheModelessOne()
        {
            // Every 100 ms the timer clicks the last button, the close button, of any visible
            // modal find form. ShowFindTextForm without an owner is modal and returns only once
            // that click closes it.
            var close = new System.Windows.Forms.Timer { Interval = 100 };
            close.Tick += (s, e) =>
            {
                foreach (Form dialog in Application.OpenForms.OfType<FindReplaceForm>().Where(f => f.Modal && f.Visible).ToList())
                    dialog.Controls.OfType<Button>().Last().PerformClick();
            };
            close.Start();
            m_Editor.ShowFindTextForm();
            close.Dispose();
            // Under Mono a modal dialog that is only hidden leaves its owner disabled.
            Assert.True(m_Session.Form.Enabled);

            // With an owner the form is modeless. Its close button is clicked directly and must
            // hide the form without disposing it.
            m_Editor.ShowFindTextForm(m_Session.Form);
            Form find = PGSyntaxEditor.findReplaceForm;
            find.Controls.OfType<Button>().Last().PerformClick();
            Assert.False(find.Visible);
            Assert.False(find.IsDisposed);
        }

        [Fact]
        public void CommentAndUncommentCoverEveryLineTheSelectionTouches()
        {
            // The range 0 to 4 covers "a\n  " and so touches the first two lines but not c. Each
            // touched line gets # at its very start, before any indent.
            m_Editor.Text = "a\n  b\nc\n";
            m_Editor.SelectedView.Selection.SelectRange(new TextRange(0, 4));
            m_Editor.CommentSelection();
            Assert.Equal("#a\n#  b\nc\n", m_Editor.Text);
            m_Editor.UnCommentSelection();
            Assert.Equal("a\n  b\nc\n", m_Editor.Text);
            // Each command is one undo step, over all its lines.
            m_Editor.Undo();
            Assert.Equal("#a\n#  b\nc\n", m_Editor.Text);
            m_Editor.Undo();
            Assert.Equal("a\n  b\nc\n", m_Editor.Text);
            // Redo reapplies the whole comment command in one step.
            m_Editor.Redo();
            Assert.Equal("#a\n#  b\nc\n", m_Editor.Text);
        }

        [Fact]
        public void BookmarksAreToggledAndVisitedInTurn()
        {
            // Bookmarks go on the lines at zero-based indexes 1 and 3.
            m_Editor.Text = "a\nb\nc\nd\n";
            foreach (int line in new[] { 1, 3 })
            {
                m_Editor.Caret.Offset = m_Editor.Document.Lines[line].StartOffset;
                m_Editor.ToggleBookMark();
            }
            m_Editor.Caret.Offset = 0;
            m_Editor.NextBookMark();
            Assert.Equal(1, m_Editor.Caret.DocumentPosition.Line);
            m_Editor.NextBookMark();
            Assert.Equal(3, m_Editor.Caret.DocumentPosition.Line);
            m_Editor.ToggleBookMark();
            m_Editor.NextBookMark();
            Assert.Equal(1, m_Editor.Caret.DocumentPosition.Line);
            // Clearing the bookmarks leaves the shared editor with none for later tests.
            m_Editor.ClearBookMarks();
        }

        [Fact]
        public void SplitViewShowsTheDocumentTwiceAndSwitchesViews()
        {
            m_Editor.Text = "Get-Date";
            // A horizontal split adds a second view of the same document. SelectNextView moves the
            // selection to the other view, and ending the split leaves one view.
            m_Editor.HorizontalSplit = true;
            Assert.Equal(2, m_Editor.Views.Count);
            EditorView first = m_Editor.SelectedView;
            m_Editor.SelectNextView();
            Assert.NotSame(first, m_Editor.SelectedView);
            m_Editor.HorizontalSplit = false;
            Assert.Equal(1, m_Editor.Views.Count);
        }

        [Fact]
        public void ExportAndCopyAsHtmlAndRtfKeepTheColours()
        {
            m_Editor.Text = "Get-Date # now";
            // GetTempFileName creates both files empty; each export writes into its file, and both
            // are deleted after reading.
            string html = Path.GetTempFileName(), rtf = Path.GetTempFileName();
            m_Editor.ExportFileAsHtml(html, HtmlExportType.IncludeAll, LineTerminator.CarriageReturnNewline);
            m_Editor.ExportFileAsRtf(rtf, m_Editor.Font, LineTerminator.CarriageReturnNewline);
            Assert.Contains("Get-Date", File.ReadAllText(html));
            Assert.Contains("color", File.ReadAllText(html));
            Assert.StartsWith("{\\rtf", File.ReadAllText(rtf));
            // colortbl is the RTF colour table, so its presence shows the colours were written.
            Assert.Contains("colortbl", File.ReadAllText(rtf));
            File.Delete(html);
            File.Delete(rtf);

            // The range 0 to 8 is exactly Get-Date, so the copied text must leave out the
            // comment's word now.
            m_Editor.SelectedView.Selection.SelectRange(new TextRange(0, 8));
            m_Editor.CopyAsHTML();
            Assert.Contains("Get-Date", Clipboard.GetText());
            Assert.DoesNotContain("now", Clipboard.GetText());
            m_Editor.CopyAsRTF();
            Assert.StartsWith("{\\rtf", Clipboard.GetText());
        }

        [Fact]
        public void PrintingProducesAPagePerScreenfulOfLines()
        {
            // 150 lines, each indented by four spaces, which cannot fit on one page.
            m_Editor.Text = string.Join("\n", Enumerable.Range(1, 150).Select(i => "    'line " + i + "'"));
            PrintDocument document = m_Editor.PrintSettings.PrintDocument;
            // Under Mono with no printer PrintDocument.Print throws before the first page, so its
            // loop is run here, each page drawn on a bitmap.
            Func<string, EventArgs, object> raise = (name, e) => typeof(PrintDocument).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(document, new object[] { e });
            var pages = new System.Collections.Generic.List<Bitmap>();
            // OnBeginPrint runs once. OnPrintPage then draws on a fresh white 850 by 1100 bitmap,
            // with margin bounds at (100, 100) sized 650 by 900, until the handler leaves
            // HasMorePages false.
            raise("OnBeginPrint", new PrintEventArgs());
            PrintPageEventArgs page;
            do
            {
                pages.Add(new Bitmap(850, 1100));
                Graphics g = Graphics.FromImage(pages[pages.Count - 1]);
                g.Clear(Color.White);
                page = new PrintPageEventArgs(g, new Rectangle(100, 100, 650, 900), new Rectangle(0, 0, 850, 1100), new PageSettings());
                raise("OnPrintPage", page);
                g.Dispose();
            } while (page.HasMorePages);
            Assert.True(pages.Count > 1);
            // On the second page the first text row crosses y = 108, just below the top margin of
            // 100. Some pixel between x = 100 and 399 must be drawn there.
            Assert.Contains(Enumerable.Range(100, 300), x => pages[1].GetPixel(x, 108).ToArgb() != Color.White.ToArgb());
            // The indent keeps its four characters' width.
            Assert.DoesNotContain(Enumerable.Range(100, 30), x => pages[1].GetPixel(x, 108).ToArgb() != Color.White.ToArgb());
        }

        [Fact]
        public void DoubleClickHighlightsEveryMatchingToken()
        {
            m_Editor.Text = "$a = 1\n$b = $a + $a\n";
            // A double-click (clicks = 2) on the first $a. The text holds three $a tokens.
            m_Session.Mouse("OnViewMouseDown", 0, 2);
            // The selection manager, its sync object and that object's Tokens are all non-public,
            // so they are read by reflection using their names.
            object manager = typeof(PSSyntaxEditorControl).GetField("_selectionManager", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(m_Editor);
            object sync = manager.GetType().GetField("_syncSelectionObject", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(manager);
            var tokens = (Array)sync.GetType().GetProperty("Tokens", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(sync);
            Assert.Equal(2, tokens.Length);
            // The word selection may come after the handler returns, so the test waits for it.
            Assert.True(m_Session.Debugger.WaitFor(() => m_Editor.SelectedView.SelectedText == "$a"));
            m_Session.Mouse("OnViewMouseDown", 2, 1);
        }

        [Fact]
        public void SnippetsOfEveryFolderLoadPastAFileThatDoesNotParse()
        {
            // Two folders with unique names in the temp path. The first holds a snippet file cut
            // off mid-element, the second a complete one.
            string bad = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            string good = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            File.WriteAllText(Path.Combine(bad, "broken.snippet"), "<CodeSnippets><CodeSnippet>");
            File.WriteAllText(Path.Combine(good, "hello.snippet"), "<CodeSnippets><CodeSnippet><Header><Title>hello</Title></Header><Snippet><Code>'hello'</Code></Snippet></CodeSnippet></CodeSnippets>");
            // Both paths are passed as one semicolon-separated list. Loading must get past the
            // broken file and still read the second folder.
            CodeSnippetFolder root = PSSyntaxEditorSnippetProvider.CreateSnippetFolder(bad + ";" + good);
            // The folders are deleted right after loading, before the snippet's title is read.
            Directory.Delete(bad, true);
            Directory.Delete(good, true);
            Assert.Equal("hello", root.CodeSnippets.Cast<CodeSnippet>().Single().Title);
        }
    }
}
