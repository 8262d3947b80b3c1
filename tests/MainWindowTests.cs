/*
 * Starts the whole main window with a script given on the command line and drives it through bar
 * commands. The tests cover running a script and reading the console output, the save question on
 * exit, the Variables pane after a step, and breakpoints kept across two starts. Each instance
 * points XDG_CONFIG_HOME at its own temporary folder and deletes that folder in Dispose. WaitFor
 * pumps the message loop while polling, so work queued for the window's thread still runs while a
 * test waits.
 */
using System;
using System.IO;
using System.Linq;
using System.Management.Automation.Runspaces;
using System.Threading;
using System.Windows.Forms;
using ActiproSoftware.UIStudio.Bar;
using FenreRix;
using FenreRix.Engine.Shell;
using FenreRix.ScriptEditor;
using FenreRix.ScriptEditor.Shared;
using FenreRix.ScriptEditor.Shared.Debugger;
using Xunit;

namespace ScriptEditor.Tests
{
    /// <summary>
    /// The program's start: the main window with a script named on the command line.
    /// </summary>
    [Collection("user data folder")]
    public class MainWindowTests : IDisposable
    {
        /// <summary>
        /// A unique folder for each test instance. Each test creates it before writing scripts into
        /// it.
        /// </summary>
        private readonly string m_Home = Path.Combine(Path.GetTempPath(), "se-main-" + Guid.NewGuid().ToString("N"));

        public MainWindowTests()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", m_Home);
        }

        public void Dispose()
        {
            Directory.Delete(m_Home, true);
        }

        /// <summary>
        /// Polls condition about every 20 ms for up to 60 seconds, running DoEvents on each pass.
        /// It returns the condition checked once more after the loop, so a condition that turns
        /// true at the deadline still passes.
        /// </summary>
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

        /// <summary>
        /// The main window started with a script of the home folder named on the command line.
        /// </summary>
        private Main Start(string name, string text)
        {
            // The script is written into the home folder, and its full path is the only
            // command-line argument. InitSettings is applied to the new settings before Main is
            // built with them.
            Directory.CreateDirectory(m_Home);
            File.WriteAllText(Path.Combine(m_Home, name), text);
            XMLSettingsManager settings = new XMLSettingsManager();
            PowerGUISettings.InitSettings(settings);
            return new Main(settings, new[] { Path.Combine(m_Home, name) });
        }

        /// <summary>
        /// Finds the single bar command whose full name matches, such as Debug.Run, and raises its
        /// click. Single throws if none or several match.
        /// </summary>
        private static void Click(Main main, string command)
        {
            ((BarButtonCommand)((BarManager)((IScriptEditor)main).BarManager).Commands.Single(c => c.FullName == command)).RaiseClickEvent(null);
        }

        [Fact]
        public void StartOpensTheScriptInATabAndRunShowsItsOutputInTheConsole()
        {
            // The second line writes red with no newline and then green with one, five times. The
            // output should therefore hold five lines reading exactly redgreen.
            Main main = Start("hello.ps1", "'hello from ' + 'the script'\n1..5 | % { Write-Host red -ForegroundColor Red -NoNewline; Write-Host green -ForegroundColor Green }\n");
            try
            {
                main.Show();
                TabWindow tab = ((ITabWindowsManager)((IScriptEditor)main).TabWindowsManager).ActiveDocumentWindow;
                Assert.Equal(Path.Combine(m_Home, "hello.ps1"), tab.PSControl.Filename);

                // The session is up when the console shows its prompt and the runspace is free.
                Assert.True(WaitFor(() => !string.IsNullOrEmpty(main.ConsoleWindow.Model.PromptText)
                    && main.GetDebuggerManager().Shell.Runspace.RunspaceAvailability == RunspaceAvailability.Available));
                // The session's writes, in colours that change, reach the output box on its own thread.
                Control output = main.ConsoleWindow.Controls.Find("richTextBox1", true).Single();
                // Counts TextChanged events that arrive while InvokeRequired is true, that is, off
                // the box's own thread.
                int otherThreads = 0;
                output.TextChanged += (sender, e) => otherThreads += output.InvokeRequired ? 1 : 0;
                Click(main, "Debug.Run");
                // The output text is the failure message, so a failure shows what actually
                // arrived.
                Assert.True(WaitFor(() => output.Text.Contains("hello from the script") && output.Text.Split('\n').Count(l => l == "redgreen") == 5), output.Text);
                Assert.Equal(0, otherThreads);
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
            // Both scripts are opened as tabs. Only the active one is changed, by appending #.
            Main main = new Main(settings, new[] { first, second });
            main.Show();
            ((ITabWindowsManager)((IScriptEditor)main).TabWindowsManager).ActiveDocumentWindow.PSControl.Document.AppendText("#");
            Assert.True(WaitFor(() => main.GetDebuggerManager().Shell != null
                && main.GetDebuggerManager().Shell.Runspace.RunspaceAvailability == RunspaceAvailability.Available));
            // The user answers the question to save Cancel, then, at the next exit, No.
            DialogResult[] answers = { DialogResult.Cancel, DialogResult.No };
            int asked = 0;
            // Every 50 ms, if exactly one modal form is open, the timer sets its DialogResult to
            // the next answer, which closes a modal form.
            System.Windows.Forms.Timer answer = new System.Windows.Forms.Timer { Interval = 50 };
            answer.Tick += (sender, e) =>
            {
                Form question = Application.OpenForms.Cast<Form>().SingleOrDefault(f => f.Modal);
                if (question != null)
                    question.DialogResult = answers[asked++];
            };
            answer.Start();
            // This close shows the save question and gets Cancel, so the window stays open with
            // both tabs.
            main.Close();
            Assert.Equal(1, asked);
            Assert.Equal(2, main.DockManager.DocumentWindows.OfType<TabWindow>().Count());
            // The second close gets No, so nothing is saved and the window closes and is disposed.
            main.Close();
            answer.Stop();
            Assert.Equal(2, asked);
            Assert.True(main.IsDisposed);
        }

        [Fact]
        public void VariablesPaneAfterAStepShowsTheVariablesTheStepSetAndEachRowsOwnValue()
        {
            Main main = Start("v.ps1", "Write-Error \"first error\"\n$first = \"alpha\"\n$second = \"beta\"\n\"done\"\n");
            try
            {
                main.Show();
                TabWindow tab = ((ITabWindowsManager)((IScriptEditor)main).TabWindowsManager).ActiveDocumentWindow;
                IDebuggerManager manager = main.GetDebuggerManager();
                // The session's first command (run as the window is shown) has ended.
                Assert.True(WaitFor(() => manager.Shell != null && manager.State == ShellExecutingState.Idle));
                // Lines[2] is the $second assignment. The run stops before it, and the step over
                // runs it, so the pane must then show beta.
                tab.PSControl.Caret.Offset = tab.PSControl.Document.Lines[2].StartOffset;
                Click(main, "Debug.ToggleBreakpoint");
                Click(main, "Debug.Run");
                Assert.True(WaitFor(() => manager.State == ShellExecutingState.Suspended));
                Click(main, "Debug.StepOver");
                // The rows the Variables pane shows, with their values as text.
                PropertyGrid grid = main.Controls.Find("propertyGrid1", true).OfType<PropertyGrid>().Single();
                // Climbs from the selected grid item to the root and returns the root's children,
                // which are the top-level rows. The result is empty while nothing is selected.
                Func<GridItem[]> rows = () =>
                {
                    GridItem root = grid.SelectedGridItem;
                    while (root != null && root.Parent != null)
                        root = root.Parent;
                    return root == null ? new GridItem[0] : root.GridItems.Cast<GridItem>().ToArray();
                };
                // Gives a row's value as text through its property's converter, or null when no
                // row has that label.
                Func<string, string> row = name => rows().Where(r => r.Label == name).Select(r => r.PropertyDescriptor.Converter.ConvertToString(r.Value)).SingleOrDefault();
                // The pane fills asynchronously after the step, so the test waits for $second.
                Assert.True(WaitFor(() => row("$second") == "beta"), row("$second"));
                // The rows must be exactly the manager's AutoVariables keys; both sides are sorted
                // so grid order does not matter.
                Assert.Equal(manager.AutoVariables.Keys.OrderBy(k => k), rows().Select(r => r.Label).OrderBy(l => l));
                Assert.Equal("alpha", row("$first"));
                // $Error holds the error written by the script's first line.
                Assert.Contains("first error", row("$Error"));
                Click(main, "Debug.Stop");
            }
            finally
            {
                main.Close();
            }
        }

        [Fact]
        public void BreakpointsAreKeptInTheWorkspaceAcrossStarts()
        {
            Directory.CreateDirectory(m_Home);
            string script = Path.Combine(m_Home, "kept.ps1");
            File.WriteAllText(script, "'one'\n'two'\n");
            // The first start sets a breakpoint on 'two', the line at index 1. The second start
            // sets none and must find it already there.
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
                    // Counts breakpoint indicators over the whole document; the message says which
                    // start failed.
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
