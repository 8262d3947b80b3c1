using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using FenreRix;
using FenreRix.Engine.Shell;
using FenreRix.Engine.Shell.Host;
using FenreRix.ScriptEditor.Shared;
using FenreRix.ScriptEditor.Shared.Debugger;
using Xunit;

namespace ScriptEditor.Tests
{
    /// <summary>
    /// One session for the class: a debugger manager as the program makes it, its host's writes
    /// shown in a console pane.
    /// </summary>
    public sealed class DebuggerSession : IDisposable
    {
        private readonly string m_Home = Path.Combine(Path.GetTempPath(), "se-dbg-" + Guid.NewGuid().ToString("N"));

        public DebuggerSession()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", m_Home);
            Directory.CreateDirectory(ProductFolder.UserDataFolder);
            XMLSettingsManager settings = new XMLSettingsManager();
            XMLSettingsManager.CreateEmptyConfigFile(settings.UserPath, false);
            settings.Load();
            Console = new Input_Output_Window { Dock = DockStyle.Fill };
            Form = new Form { Width = 700, Height = 400, Text = "Console" };
            Form.Controls.Add(Console);
            Form.Show();
            DebuggerManager.SetMainHostCallBack((s, e) =>
            {
                HostWriteParameter w = e as HostWriteParameter;
                if (w != null)
                {
                    Console.AppendText(w.Text, w.WriteType == HostWriteTypeEnum.Error ? Input_Output_Window.OutputViewType.Error : Input_Output_Window.OutputViewType.Simple);
                }
            });
            Manager = new DebuggerManager(settings, new UserSettings());
            Manager.ScriptCompleted += (s, e) => Done.Set();
            Manager.ScriptFailed += (s, e) => Done.Set();
            Manager.GetCurrentMonadShell(RunScriptMode.Run, () => new SnapinInfo[0]);
        }

        public DebuggerManager Manager { get; private set; }
        public Input_Output_Window Console { get; private set; }
        public Form Form { get; private set; }

        /// <summary>
        /// Pumps the form's messages until the condition holds; false after 30 seconds.
        /// </summary>
        public bool WaitFor(Func<bool> condition)
        {
            DateTime end = DateTime.Now.AddSeconds(30);
            while (!condition())
            {
                if (DateTime.Now > end)
                    return false;
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }
        public readonly AutoResetEvent Done = new AutoResetEvent(false);

        public string Script(string text)
        {
            string path = Path.Combine(m_Home, Guid.NewGuid().ToString("N") + ".ps1");
            File.WriteAllText(path, text);
            return path;
        }

        public void Dispose()
        {
            Manager.Dispose();
            Form.Dispose();
            Directory.Delete(m_Home, true);
        }

        private class UserSettings : IDebuggerUserSettings
        {
            public bool LoadProfiles { get; set; }
            public bool DebugInNewRunspace { get; set; }
            public bool STAMode { get; set; }
            public bool UseBreaking { get; set; }
            public bool IsIgnoreSignature { get; set; }
        }
    }

    [Collection("user data folder")]
    public class DebuggerTests : IClassFixture<DebuggerSession>
    {
        private readonly DebuggerSession m_Session;

        public DebuggerTests(DebuggerSession session)
        {
            m_Session = session;
        }

        private string ConsoleText
        {
            get { return m_Session.Console.Controls.Find("richTextBox1", true).Single().Text; }
        }

        [Fact]
        public void RunScriptShowsOutputAndErrorsInConsolePane()
        {
            string path = m_Session.Script("'hello from script'\nWrite-Error 'it failed'\n");
            m_Session.Manager.Execute(new ScriptProvider { ScriptName = path, Script = File.ReadAllText(path) }, RunScriptMode.Run);
            Assert.True(m_Session.WaitFor(() => ConsoleText.Contains("it failed")), ConsoleText);
            Assert.Contains("hello from script", ConsoleText);
        }
    }
}
