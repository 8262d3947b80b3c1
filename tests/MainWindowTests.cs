using System;
using System.IO;
using System.Linq;
using System.Management.Automation.Runspaces;
using System.Threading;
using System.Windows.Forms;
using ActiproSoftware.UIStudio.Bar;
using FenreRix;
using FenreRix.ScriptEditor;
using FenreRix.ScriptEditor.Shared;
using Xunit;

namespace ScriptEditor.Tests
{
    /// <summary>
    /// The program's start: the main window with a script named on the command line.
    /// </summary>
    [Collection("user data folder")]
    public class MainWindowTests : IDisposable
    {
        private readonly string m_Home = Path.Combine(Path.GetTempPath(), "se-main-" + Guid.NewGuid().ToString("N"));

        public MainWindowTests()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", m_Home);
        }

        public void Dispose()
        {
            Directory.Delete(m_Home, true);
        }

        private static bool WaitFor(Func<bool> condition)
        {
            DateTime end = DateTime.Now.AddSeconds(60);
            while (!condition() && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return condition();
        }

        [Fact]
        public void StartOpensTheScriptInATabAndRunShowsItsOutputInTheConsole()
        {
            Directory.CreateDirectory(m_Home);
            string script = Path.Combine(m_Home, "hello.ps1");
            File.WriteAllText(script, "'hello from ' + 'the script'\n");
            XMLSettingsManager settings = new XMLSettingsManager();
            PowerGUISettings.InitSettings(settings);
            Main main = new Main(settings, new[] { script });
            try
            {
                main.Show();
                TabWindow tab = ((ITabWindowsManager)((IScriptEditor)main).TabWindowsManager).ActiveDocumentWindow;
                Assert.Equal(script, tab.PSControl.Filename);

                // The session is up when the console shows its prompt and the runspace is free.
                Assert.True(WaitFor(() => !string.IsNullOrEmpty(main.ConsoleWindow.Model.PromptText)
                    && main.GetDebuggerManager().Shell.Runspace.RunspaceAvailability == RunspaceAvailability.Available));
                BarManager bar = (BarManager)((IScriptEditor)main).BarManager;
                ((BarButtonCommand)bar.Commands.Single(c => c.FullName == "Debug.Run")).RaiseClickEvent(null);
                Control output = main.ConsoleWindow.Controls.Find("richTextBox1", true).Single();
                Assert.True(WaitFor(() => output.Text.Contains("hello from the script")), output.Text);
            }
            finally
            {
                main.Close();
            }
        }
        [Fact]
        public void ExitAsksToSaveAModifiedScriptAndCancelLeavesEveryTabOpen()
        {
            Directory.CreateDirectory(m_Home);
            string first = Path.Combine(m_Home, "first.ps1"), second = Path.Combine(m_Home, "second.ps1");
            File.WriteAllText(first, "'first'\n");
            File.WriteAllText(second, "'second'\n");
            XMLSettingsManager settings = new XMLSettingsManager();
            PowerGUISettings.InitSettings(settings);
            Main main = new Main(settings, new[] { first, second });
            main.Show();
            ((ITabWindowsManager)((IScriptEditor)main).TabWindowsManager).ActiveDocumentWindow.PSControl.Document.AppendText("#");
            Assert.True(WaitFor(() => main.GetDebuggerManager().Shell != null
                && main.GetDebuggerManager().Shell.Runspace.RunspaceAvailability == RunspaceAvailability.Available));
            // The user answers the question to save Cancel, then, at the next exit, No.
            DialogResult[] answers = { DialogResult.Cancel, DialogResult.No };
            int asked = 0;
            System.Windows.Forms.Timer answer = new System.Windows.Forms.Timer { Interval = 50 };
            answer.Tick += (sender, e) =>
            {
                Form question = Application.OpenForms.Cast<Form>().SingleOrDefault(f => f.Modal);
                if (question != null)
                    question.DialogResult = answers[asked++];
            };
            answer.Start();
            main.Close();
            Assert.Equal(1, asked);
            Assert.Equal(2, main.DockManager.DocumentWindows.OfType<TabWindow>().Count());
            main.Close();
            answer.Stop();
            Assert.Equal(2, asked);
            Assert.True(main.IsDisposed);
        }

            [Fact]
        public void BreakpointsAreKeptInTheWorkspaceAcrossStarts()
        {
            Directory.CreateDirectory(m_Home);
            string script = Path.Combine(m_Home, "kept.ps1");
            File.WriteAllText(script, "'one'\n'two'\n");
            for (int start = 0; start < 2; start++)
            {
                // A new start has a new process: nothing kept in memory.
                WorkSpaceManager.WorkSpace = new WorkSpaceManager();
                XMLSettingsManager settings = new XMLSettingsManager();
                PowerGUISettings.InitSettings(settings);
                Main main = new Main(settings, new[] { script });
                try
                {
                    main.Show();
                    TabWindow tab = ((ITabWindowsManager)((IScriptEditor)main).TabWindowsManager).ActiveDocumentWindow;
                    Assert.True(WaitFor(() => main.GetDebuggerManager().Shell != null
                        && main.GetDebuggerManager().Shell.Runspace.RunspaceAvailability == RunspaceAvailability.Available));
                    if (start == 0)
                    {
                        tab.PSControl.Caret.Offset = tab.PSControl.Document.Lines[1].StartOffset;
                        BarManager bar = (BarManager)((IScriptEditor)main).BarManager;
                        ((BarButtonCommand)bar.Commands.Single(c => c.FullName == "Debug.ToggleBreakpoint")).RaiseClickEvent(null);
                    }
                    Assert.True(WaitFor(() => tab.PSControl.FindAllBreakPointIndicatorGuids(0, tab.PSControl.Document.Length).Count == 1), "start " + start);
                }
                finally
                {
                    main.Close();
                }
            }
        }
    }
}
