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
            File.WriteAllText(script, "'hello from ' + 'the script'\n1..5 | % { Write-Host red -ForegroundColor Red -NoNewline; Write-Host green -ForegroundColor Green }\n");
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
                // The session's writes, in colours that change, reach the output box on its own thread.
                Control output = main.ConsoleWindow.Controls.Find("richTextBox1", true).Single();
                int otherThreads = 0;
                output.TextChanged += (sender, e) => otherThreads += output.InvokeRequired ? 1 : 0;
                BarManager bar = (BarManager)((IScriptEditor)main).BarManager;
                ((BarButtonCommand)bar.Commands.Single(c => c.FullName == "Debug.Run")).RaiseClickEvent(null);
                Assert.True(WaitFor(() => output.Text.Contains("hello from the script") && output.Text.Split('\n').Count(l => l == "redgreen") == 5), output.Text);
                Assert.Equal(0, otherThreads);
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
