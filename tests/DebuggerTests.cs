/*
 * Integration tests that drive the script editor's debugger manager through real PowerShell runs,
 * all sharing one DebuggerSession fixture. The fixture points XDG_CONFIG_HOME at a fresh temp
 * folder, creates and loads a settings file there, shows a console pane that receives the host's
 * writes, and builds the manager. Each test opens or writes a script, calls Execute with a run
 * mode, then polls with WaitFor, which pumps window messages, until a stop line, a manager state
 * or some console text appears. m_Line is fed by ScriptSuspended handlers and is reset to -1
 * before each step, so a stop reported earlier cannot satisfy the next wait. Session variables,
 * breakpoints and the workspace carry over from one test to the next.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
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
    /// One session for the class: a debugger manager as the program makes it, its host's writes
    /// shown in a console pane.
    /// </summary>
    public sealed class DebuggerSession : IDisposable
    {
        /// <summary>
        /// A per-fixture folder named with 32 hex digits (the "N" format has no dashes); it holds
        /// the user settings and every script the tests write, and Dispose deletes it.
        /// </summary>
        private readonly string m_Home = Path.Combine(Path.GetTempPath(), "se-dbg-" + Guid.NewGuid().ToString("N"));

        public DebuggerSession()
        {
            // Set first, because the steps below create the user data folder and write and read
            // the settings file.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", m_Home);
            Directory.CreateDirectory(ProductFolder.UserDataFolder);
            // One chained assignment fills both the local and the SettingsManager property.
            XMLSettingsManager settings = SettingsManager = new XMLSettingsManager();
            // The file has to exist before Load reads it.
            XMLSettingsManager.CreateEmptyConfigFile(settings.UserPath, false);
            settings.Load();
            Console = new Input_Output_Window { Dock = DockStyle.Fill };
            Form = new Form { Width = 700, Height = 400, Text = "Console" };
            Form.Controls.Add(Console);
            // Shown before any run, so the pane's controls have window handles by the time text is
            // appended and the tests read it back.
            Form.Show();
            // Registered before the manager is built. Only write events reach the pane; any other
            // event argument is dropped. Error writes get the error view type, whose colour the
            // first test checks, and every other write type is shown as simple text.
            DebuggerManager.SetMainHostCallBack((s, e) =>
            {
                HostWriteParameter w = e as HostWriteParameter;
                if (w != null)
                {
                    // Error writes take the error view and every other write type takes the simple
                    // view.
                    Console.AppendText(w.Text, w.WriteType == HostWriteTypeEnum.Error ? Input_Output_Window.OutputViewType.Error : Input_Output_Window.OutputViewType.Simple);
                }
            });
            // Settings is a field initializer, so it already has its value here, before the
            // constructor body runs.
            Manager = new DebuggerManager(settings, Settings);
            // Completion and failure both signal Done, so anything waiting on it wakes whichever
            // way the script ends.
            Manager.ScriptCompleted += (s, e) => Done.Set();
            Manager.ScriptFailed += (s, e) => Done.Set();
            // No script is open in a tab of the program's window.
            Manager.GetControlFromFileFunc = file => null;
            // Called with an empty snap-in list before the console pane is initialized and before
            // any command arrives from it.
            Manager.GetCurrentMonadShell(RunScriptMode.Run, () => new SnapinInfo[0]);
            Console.Initialize();
            // As the main window joins them: a command entered in the console pane runs in the session.
            Console.Model.OutputRequested += (s, command) => Manager.Execute(new ScriptProvider { Script = command }, RunScriptMode.ExecuteCommandLine);
        }

        public DebuggerManager Manager { get; private set; }
        /// <summary>
        /// Shared by every test through the fixture; a test that changes a flag sets it back in a
        /// finally block so later tests see the default, which is false.
        /// </summary>
        public readonly IDebuggerUserSettings Settings = new UserSettings();
        public XMLSettingsManager SettingsManager { get; private set; }
        public Input_Output_Window Console { get; private set; }
        public Form Form { get; private set; }

        /// <summary>
        /// Pumps the form's messages until the condition holds; false after 30 seconds.
        /// </summary>
        public bool WaitFor(Func<bool> condition)
        {
            // The condition is tested before any pumping, so one that already holds returns true
            // at once.
            DateTime end = DateTime.Now.AddSeconds(30);
            while (!condition())
            {
                if (DateTime.Now > end)
                    return false;
                // Pumping lets the shown forms and controls process pending messages while the
                // test thread waits; the 20 ms sleep keeps the loop from spinning, so over 30
                // seconds it polls at most about 1500 times.
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }
        /// <summary>
        /// Starts unsignalled, and as an AutoResetEvent it lets one waiter through for each Set.
        /// </summary>
        public readonly AutoResetEvent Done = new AutoResetEvent(false);

        public string Script(string text, string name = null)
        {
            // Because ?? binds looser than +, ".ps1" is added only to the generated name. A given
            // name such as "it's [1].ps1" is used exactly as passed, and an existing file of that
            // name is overwritten.
            string path = Path.Combine(m_Home, name ?? Guid.NewGuid().ToString("N") + ".ps1");
            File.WriteAllText(path, text);
            return path;
        }

        public void Dispose()
        {
            // The manager is disposed first and the folder deleted last, after everything that
            // might still use files inside it.
            Manager.Dispose();
            Form.Dispose();
            Directory.Delete(m_Home, true);
        }

        /// <summary>
        /// Plain flags that all start false; the manager reads them through IDebuggerUserSettings.
        /// </summary>
        private class UserSettings : IDebuggerUserSettings
        {
            public bool LoadProfiles { get; set; }
            public bool DebugInNewRunspace { get; set; }
            public bool STAMode { get; set; }
            public bool UseBreaking { get; set; }
            public bool IsIgnoreSignature { get; set; }
        }
    }

    /// <summary>
    /// xUnit does not run classes of one collection in parallel, so these tests never run alongside
    /// another class that also uses the user data folder.
    /// </summary>
    [Collection("user data folder")]
    public class DebuggerTests : IClassFixture<DebuggerSession>
    {
        private readonly DebuggerSession m_Session;

        /// <summary>
        /// xUnit passes the single fixture instance to every test in the class.
        /// </summary>
        public DebuggerTests(DebuggerSession session)
        {
            m_Session = session;
        }

        /// <summary>
        /// xUnit builds a new test class instance for each test, so the value starts at -1, meaning
        /// no stop yet, in every test. Stop lines are zero-based document line indexes: a
        /// breakpoint on Lines[1] reports 1.
        /// </summary>
        private int m_Line = -1;

        /// <summary>
        /// The script file in an editor control, the current one; each stop's line goes to m_Line.
        /// </summary>
        private PSSyntaxEditorControl Open(string script, string name = null)
        {
            PSSyntaxEditorControl editor = new PSSyntaxEditorControl();
            editor.Initialize(false);
            // The script is written into the fixture folder and loaded from there, so
            // ActualFileName is a real path the debugger can set breakpoints on.
            editor.LoadFile(m_Session.Script(script, name));
            // Made current so that stops and run-to-cursor use this editor.
            m_Session.Manager.CurrentPSControl = editor;
            m_Session.Manager.ScriptSuspended += (s, e) => m_Line = e.Value.Line;
            return editor;
        }

        private string ConsoleText
        {
            // Searches nested controls; Single throws unless exactly one control has that name.
            get { return m_Session.Console.Controls.Find("richTextBox1", true).Single().Text; }
        }

        [Fact]
        public void RunScriptShowsOutputAndErrorsInConsolePaneEachInItsColour()
        {
            // Write-Error is non-terminating by default, so the third line still runs after the
            // error.
            string path = m_Session.Script("'hello from script'\nWrite-Error 'it failed'\n'plain after the error'\n");
            m_Session.Manager.Execute(new ScriptProvider { ScriptName = path, Script = File.ReadAllText(path) }, RunScriptMode.Run);
            // Waiting for both the error and the text after it keeps the colour checks below from
            // racing the output.
            Assert.True(m_Session.WaitFor(() => ConsoleText.Contains("it failed") && ConsoleText.Contains("plain after the error")), ConsoleText);
            Assert.Contains("hello from script", ConsoleText);
            RichTextBox output = (RichTextBox)m_Session.Console.Controls.Find("richTextBox1", true).Single();
            Func<string, int> colour = text =>
            {
                // Selects the first character of the first occurrence and reads its colour.
                output.Select(output.Text.IndexOf(text), 1);
                return output.SelectionColor.ToArgb();
            };
            Assert.Equal(m_Session.Console.ErrorForegroundColor.ToArgb(), colour("it failed"));
            Assert.Equal(m_Session.Console.ForegroundColor.ToArgb(), colour("plain after the error"));
            // The console colours, dark yellow too, as drawing colours.
            Assert.Equal(System.Drawing.Color.Olive.ToArgb(), m_Session.Console.Model.GetForeground(Input_Output_Window.OutputViewType.Console, ConsoleColor.DarkYellow).ToArgb());

            // The box scrolls by a turn of the wheel itself; the native control does not scroll as well.
            HandledMouseEventArgs wheel = new HandledMouseEventArgs(MouseButtons.None, 0, 10, 10, -120);
            // OnMouseWheel is protected, so it is invoked by reflection; a delta of -120 is one
            // wheel notch toward the user, and Handled becoming true shows the box consumed the
            // turn.
            typeof(Control).GetMethod("OnMouseWheel", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(output, new object[] { wheel });
            Assert.True(wheel.Handled);
        }

        [Fact]
        public void LineBreakpointStopsThenStepOverAndRunToCursorStopOnTheirLines()
        {
            PSSyntaxEditorControl editor = Open("$a = 1\n$b = $a + 1\n$c = $b + 1\n$d = $c + 1\n'done ' + $d\n'piped ' + $d | Write-Output\n");
            // True marks the whole line; the workspace test below passes false for a single
            // statement.
            m_Session.Manager.PSSyntaxEditorControl_ToggleBreakpoint(editor, editor.Document.Lines[1].StartOffset, true);
            ScriptProvider script = new ScriptProvider { ScriptName = editor.ActualFileName, Script = editor.Text };

            // From idle, the run goes until the breakpoint on index 1.
            m_Session.Manager.Execute(script, RunScriptMode.RunDebug);
            Assert.True(m_Session.WaitFor(() => m_Line == 1), "stopped at " + m_Line);
            m_Line = -1;
            // Step over from index 1 stops on the next line, index 2.
            m_Session.Manager.Execute(script, RunScriptMode.StepOver);
            Assert.True(m_Session.WaitFor(() => m_Line == 2), "stopped at " + m_Line);
            m_Line = -1;
            // The caret is put at the start of index 4, so index 3 runs without stopping.
            editor.Caret.Offset = editor.Document.Lines[4].StartOffset;
            m_Session.Manager.Execute(script, RunScriptMode.RunToCursor);
            Assert.True(m_Session.WaitFor(() => m_Line == 4), "stopped at " + m_Line);
            // The caret inside a line, in a pipeline's second command: the run stops on that line.
            m_Line = -1;
            editor.Caret.Offset = editor.Document.Lines[5].StartOffset + 18;
            m_Session.Manager.Execute(script, RunScriptMode.RunToCursor);
            Assert.True(m_Session.WaitFor(() => m_Line == 5), "stopped at " + m_Line);
            // No breakpoint is left ahead of the current statement, so this continue runs to the
            // end.
            m_Session.Manager.Execute(script, RunScriptMode.RunDebug);
            Assert.True(m_Session.WaitFor(() => ConsoleText.Contains("piped 4")), ConsoleText);
            Assert.Contains("done 4", ConsoleText);
        }

        [Fact]
        public void BreakpointStopsInAFileWhosePathHasAQuoteAndBrackets()
        {
            // The breakpoint's command quotes the path and escapes its wildcard brackets.
            PSSyntaxEditorControl editor = Open("$a = 1\n'odd name ' + $a\n", "it's [1].ps1");
            // The file name is used as passed, so the breakpoint must be set on a path containing
            // a quote and brackets.
            m_Session.Manager.PSSyntaxEditorControl_ToggleBreakpoint(editor, editor.Document.Lines[1].StartOffset, true);
            ScriptProvider script = new ScriptProvider { ScriptName = editor.ActualFileName, Script = editor.Text };
            m_Session.Manager.Execute(script, RunScriptMode.RunDebug);
            Assert.True(m_Session.WaitFor(() => m_Line == 1), "stopped at " + m_Line);
            m_Session.Manager.Execute(script, RunScriptMode.RunDebug);
            // With a=1, the second line prints "odd name 1".
            Assert.True(m_Session.WaitFor(() => ConsoleText.Contains("odd name 1")), ConsoleText);
        }

        [Fact]
        public void StopInAShownEditorIsMarkedOnItsWindowsThread()
        {
            PSSyntaxEditorControl editor = Open("$a = 1\n$b = $a + 1\n$c = $b + 1\n");
            Form form = new Form();
            form.Controls.Add(editor);
            // Showing the form creates the editor's handle, so a mark drawn from another thread
            // would be caught by the cross-thread check.
            form.Show();
            m_Session.Manager.PSSyntaxEditorControl_ToggleBreakpoint(editor, editor.Document.Lines[1].StartOffset, true);
            ScriptProvider script = new ScriptProvider { ScriptName = editor.ActualFileName, Script = editor.Text };
            // The debugger reports on its own threads; a window's handle touched from there throws.
            Control.CheckForIllegalCrossThreadCalls = true;
            try
            {
                m_Session.Manager.Execute(script, RunScriptMode.RunDebug);
                // Line index 1 carries the "Current statement" indicator once the breakpoint is
                // hit.
                Assert.True(m_Session.WaitFor(() => editor.Document.Lines[1].SpanIndicators.Contains("Current statement")));
                Assert.Equal(ShellExecutingState.Suspended, m_Session.Manager.State);
                m_Session.Manager.Execute(script, RunScriptMode.RunDebug);
                // After continuing, the run must reach idle and the indicator layer must be empty
                // again.
                Assert.True(m_Session.WaitFor(() => m_Session.Manager.State == ShellExecutingState.Idle && editor.Document.SpanIndicatorLayers["Current statement"].Count == 0));
                // It stopped once: a mark that failed let the run step on to the next line.
                Assert.Equal(1, m_Line);
            }
            finally
            {
                Control.CheckForIllegalCrossThreadCalls = false;
                form.Dispose();
            }
        }

        [Fact]
        public void StepIntoEntersFunctionStepOutLeavesItAndContinueRunsToTheEnd()
        {
            // Lines: 0 "function f {", 1 and 2 its body, 3 "}", 4 the call "f", 5 "'after f'", 6
            // "'end of script'".
            PSSyntaxEditorControl editor = Open("function f {\n    $x = 1\n    $y = 2\n}\nf\n'after f'\n'end of script'\n");
            ScriptProvider script = new ScriptProvider { ScriptName = editor.ActualFileName, Script = editor.Text };

            // From idle, step into stops at the script's first command.
            m_Session.Manager.Execute(script, RunScriptMode.StepInto);
            Assert.True(m_Session.WaitFor(() => m_Line == 4), "stopped at " + m_Line);
            // Into the function: its opening brace, then its first statement.
            m_Line = -1;
            m_Session.Manager.Execute(script, RunScriptMode.StepInto);
            Assert.True(m_Session.WaitFor(() => m_Line == 0), "stopped at " + m_Line);
            m_Line = -1;
            m_Session.Manager.Execute(script, RunScriptMode.StepInto);
            Assert.True(m_Session.WaitFor(() => m_Line == 1), "stopped at " + m_Line);
            m_Line = -1;
            m_Session.Manager.Execute(script, RunScriptMode.StepOut);
            // Step out returns to the caller and stops on the line after the call, index 5.
            Assert.True(m_Session.WaitFor(() => m_Line == 5), "stopped at " + m_Line);
            m_Session.Manager.Execute(script, RunScriptMode.RunDebug);
            Assert.True(m_Session.WaitFor(() => ConsoleText.Contains("end of script")), ConsoleText);
            // m_Line was not reset before continuing, so still reading 5 shows the run did not
            // stop again.
            Assert.Equal(5, m_Line);
        }

        [Fact]
        public void BreakPausesARunningScriptAndStopEndsIt()
        {
            // The loop never ends; index 2 is its body, where almost all the time goes to
            // Start-Sleep.
            PSSyntaxEditorControl editor = Open("$i = 0\nwhile ($true) {\n    $i++; Start-Sleep -Milliseconds 20\n}\n'never printed'\n");
            // Turned on for this test only; the finally block turns it off again for the shared
            // session.
            m_Session.Settings.UseBreaking = true;
            try
            {
                m_Session.Manager.Execute(new ScriptProvider { ScriptName = editor.ActualFileName, Script = editor.Text }, RunScriptMode.RunDebug);
                Assert.True(m_Session.WaitFor(() => m_Session.Manager.State == ShellExecutingState.Executing));
                // Half a second of free running with no stop shows the run does not pause before
                // the break is asked for.
                Thread.Sleep(500);
                Assert.Equal(-1, m_Line);
                m_Session.Manager.BreakDebug();
                // The break lands in the loop body, index 2.
                Assert.True(m_Session.WaitFor(() => m_Line == 2), "stopped at " + m_Line);
                Assert.Equal(ShellExecutingState.Suspended, m_Session.Manager.State);
                m_Session.Manager.StopDebug();
                Assert.True(m_Session.WaitFor(() => m_Session.Manager.State == ShellExecutingState.Idle));
            }
            finally
            {
                m_Session.Settings.UseBreaking = false;
            }
            // The line after the loop never runs, so a stop really ended the script.
            Assert.DoesNotContain("never printed", ConsoleText);
        }

        [Fact]
        public void BreakpointsPerLineAndStatementAreKeptInTheWorkspaceAndRestoredWhenTheFileIsOpenedAgain()
        {
            PSSyntaxEditorControl editor = Open("$a = 1\n$b = 2; $c = 3\n'sum ' + ($a + $b + $c)\n");
            int statement = editor.Text.IndexOf("$c = 3");
            m_Session.Manager.PSSyntaxEditorControl_ToggleBreakpoint(editor, editor.Document.Lines[0].StartOffset + 2, true);
            // Offset 16, inside "$c = 3", with false gives a breakpoint on that statement only.
            m_Session.Manager.PSSyntaxEditorControl_ToggleBreakpoint(editor, statement + 1, false);
            m_Session.Manager.PSSyntaxEditorControl_ToggleBreakpoint(editor, editor.Document.Lines[2].StartOffset, true);
            m_Session.Manager.PSSyntaxEditorControl_ToggleBreakpoint(editor, editor.Document.Lines[2].StartOffset + 3, true);
            WorkSpaceManager.WorkSpace.Save();

            // As at the program's next start: the workspace loaded, a new manager, the file opened.
            WorkSpaceManager.WorkSpace.Load(false);
            // The new manager reads the same settings and the reloaded workspace; using disposes
            // it at the end of the block.
            using (DebuggerManager restarted = new DebuggerManager(m_Session.SettingsManager, m_Session.Settings))
            {
                PSSyntaxEditorControl reopened = new PSSyntaxEditorControl();
                reopened.Initialize(false);
                // Hooked before LoadFile, so the saved breakpoints are restored while the file
                // loads.
                reopened.LoadedFile += restarted.PSSyntaxEditorControl_LoadedFile;
                reopened.LoadFile(editor.ActualFileName);
                // Counts breakpoint indicators between two offsets.
                Func<int, int, int> marks = (start, end) => reopened.FindAllBreakPointIndicatorGuids(start, end).Count;
                Assert.Equal(1, marks(reopened.Document.Lines[0].StartOffset, reopened.Document.Lines[0].EndOffset));
                Assert.Equal(0, marks(reopened.Document.Lines[1].StartOffset, statement));
                Assert.Equal(1, marks(statement, reopened.Document.Lines[1].EndOffset));
                Assert.Equal(0, marks(reopened.Document.Lines[2].StartOffset, reopened.Document.Lines[2].EndOffset));

                // They stop there: the line, then the statement (not the line's first one).
                SEPosition stop = null;
                restarted.CurrentPSControl = reopened;
                restarted.ScriptSuspended += (s, e) => stop = e.Value;
                // This manager needs its own shell before it can run anything.
                restarted.GetCurrentMonadShell(RunScriptMode.RunDebug, () => new SnapinInfo[0]);
                ScriptProvider script = new ScriptProvider { ScriptName = reopened.ActualFileName, Script = reopened.Text };
                restarted.Execute(script, RunScriptMode.RunDebug);
                Assert.True(m_Session.WaitFor(() => stop != null && stop.Line == 0), "stopped at " + (stop == null ? -1 : stop.Line));
                stop = null;
                restarted.Execute(script, RunScriptMode.RunDebug);
                Assert.True(m_Session.WaitFor(() => stop != null), "no stop");
                // The second stop is at offset 15, the statement, not at 7 where its line starts.
                Assert.Equal(statement, stop.Offset);
                restarted.Execute(script, RunScriptMode.RunDebug);
                // With 1 + 2 + 3 the last line prints "sum 6".
                Assert.True(m_Session.WaitFor(() => ConsoleText.Contains("sum 6")), ConsoleText);
            }
        }

        [Fact]
        public void VariablesPaneShowsTheStoppedScopesVariablesWithTheirProperties()
        {
            // Lines: 0 sets the global, 1 opens f, 2 builds $item and $none, 3 "$item.Size", 4
            // closes f, 5 calls "f 21", so $p is 21 and Size is 42.
            PSSyntaxEditorControl editor = Open("$global:top = 'session value'\nfunction f($p) {\n    $item = [pscustomobject]@{ Name = 'inner'; Size = $p * 2 }; $none = $null\n    $item.Size\n}\nf 21\n");
            m_Session.Manager.PSSyntaxEditorControl_ToggleBreakpoint(editor, editor.Document.Lines[3].StartOffset, true);
            PropertyGridCtrl pane = new PropertyGridCtrl { Dock = DockStyle.Fill };
            using (Form form = new Form { Width = 500, Height = 400, Text = "Variables" })
            {
                form.Controls.Add(pane);
                form.Show();
                ScriptProvider script = new ScriptProvider { ScriptName = editor.ActualFileName, Script = editor.Text };
                m_Session.Manager.Execute(script, RunScriptMode.RunDebug);
                Assert.True(m_Session.WaitFor(() => m_Line == 3), "stopped at " + m_Line);

                // As the program fills the pane at a stop: the stopped scope's variables.
                pane.AddRange(m_Session.Manager.GetPSVariablesAtScope("0").Select(v => new GridRecord("$" + v.Key, v.Value.Value)).ToList());
                // The grid's selected object exposes one row for each record added to the pane.
                ICustomTypeDescriptor shown = (ICustomTypeDescriptor)((PropertyGrid)pane.Controls.Find("propertyGrid1", true).Single()).SelectedObject;
                PropertyDescriptor[] rows = shown.GetProperties().Cast<PropertyDescriptor>().ToArray();
                // Single throws if no row has the name.
                Func<string, object> row = name => rows.Single(r => r.DisplayName == name).GetValue(shown);
                Assert.Equal("21", row("$p").ToString());
                Assert.DoesNotContain(rows, r => r.DisplayName == "$top");
                // The value of $item is itself a type descriptor, which lets its properties expand
                // as rows.
                PropertyDescriptorCollection item = ((ICustomTypeDescriptor)row("$item")).GetProperties();
                Assert.Equal("inner", item["Name"].GetValue(row("$item")).ToString());
                Assert.Equal("42", item["Size"].GetValue(row("$item")).ToString());
                // A null value expands to no properties.
                Assert.Empty(((ICustomTypeDescriptor)row("$none")).GetProperties());
                // Lets the grid draw before the run continues.
                Application.DoEvents();

                m_Session.Manager.Execute(script, RunScriptMode.RunDebug);
                Assert.True(m_Session.WaitFor(() => m_Session.Manager.State == ShellExecutingState.Idle));

                // After the run: the session's variables that the runs set or changed.
                pane.Clear();
                // No "$" is added here, yet "$top" is found below, so these keys already carry the
                // dollar sign.
                pane.AddRange(m_Session.Manager.AutoVariables.Select(v => new GridRecord(v.Key, v.Value)).ToList());
                // row reads rows, which is captured by the lambda, so it sees the new array; shown
                // is not fetched again, so this relies on the pane keeping the same selected
                // object after Clear and AddRange.
                rows = shown.GetProperties().Cast<PropertyDescriptor>().ToArray();
                Assert.Equal("session value", row("$top").ToString());
                // A built-in variable the runs did not set is not listed.
                Assert.DoesNotContain(rows, r => r.DisplayName == "$PSHOME");
            }
        }

        [Fact]
        public void ResetRunspaceStartsANewSessionWithoutTheOldVariables()
        {
            m_Session.Manager.Execute(new ScriptProvider { Script = "$beforeReset = 'old'" }, RunScriptMode.ExecuteSelection);
            // Keys in PSVariables carry no dollar sign.
            Assert.True(m_Session.WaitFor(() => m_Session.Manager.State == ShellExecutingState.Idle && m_Session.Manager.PSVariables.ContainsKey("beforeReset")));
            // Kept so the test can check the old shell is replaced and disposed.
            IShellPart old = m_Session.Manager.Shell;

            m_Session.Manager.ResetRunspace(() => new SnapinInfo[0]);
            Assert.True(m_Session.WaitFor(() => m_Session.Manager.State == ShellExecutingState.Idle));
            Assert.NotSame(old, m_Session.Manager.Shell);
            Assert.True(old.IsDisposed);
            // The variable lived only in the old session.
            Assert.False(m_Session.Manager.PSVariables.ContainsKey("beforeReset"));
            m_Session.Manager.Execute(new ScriptProvider { Script = "'after reset ' + (6 * 7)" }, RunScriptMode.ExecuteCommandLine);
            Assert.True(m_Session.WaitFor(() => ConsoleText.Contains("after reset 42")), ConsoleText);
        }

        [Fact]
        public void BreakpointWithAnActionSetInTheConsoleIsSetAgainWithItInANewSession()
        {
            string path = m_Session.Script("$x = 1\n'after the action ' + $actionRan\n");
            // The breakpoint is set through a console command rather than the editor; -Line is
            // one-based in PowerShell, so 1 is "$x = 1".
            m_Session.Manager.Execute(new ScriptProvider { Script = "Set-PSBreakpoint -Script '" + path + "' -Line 1 -Action { $global:actionRan = 'yes' } | Out-Null" }, RunScriptMode.ExecuteCommandLine);
            // Wait until the workspace has recorded the breakpoint for this path, which is what
            // lets it be set again after the reset.
            Assert.True(m_Session.WaitFor(() => m_Session.Manager.State == ShellExecutingState.Idle
                && WorkSpaceManager.WorkSpace.WorkSpaceInfo.Breakpoints.Any(b => b.StringScript == path)), ConsoleText);

            m_Session.Manager.ResetRunspace(() => new SnapinInfo[0]);
            Assert.True(m_Session.WaitFor(() => m_Session.Manager.State == ShellExecutingState.Idle));
            m_Session.Manager.Execute(new ScriptProvider { ScriptName = path, Script = File.ReadAllText(path) }, RunScriptMode.Run);
            Assert.True(m_Session.WaitFor(() => ConsoleText.Contains("after the action yes")), ConsoleText);
        }

        [Fact]
        public void IntelliSenseGetsTheSessionsCommandsVariablesFunctionsAliasesDrivesAndTypes()
        {
            // A function, an alias for it, a global variable and a global drive rooted at the temp
            // folder, all defined in the session.
            m_Session.Manager.Execute(new ScriptProvider { Script = "function Get-Doubled { param([int]$Number) $Number * 2 }; Set-Alias dbl Get-Doubled; $global:isenseVariable = 5; "
                + "New-PSDrive -Name isense -PSProvider FileSystem -Root ([IO.Path]::GetTempPath()) -Scope Global | Out-Null" }, RunScriptMode.ExecuteSelection);
            Assert.True(m_Session.WaitFor(() => m_Session.Manager.State == ShellExecutingState.Idle && m_Session.Manager.PSVariables.ContainsKey("isenseVariable")));

            // As the program initializes it for a session.
            PSSyntaxEditorControl.InitializeProviderISense(m_Session.Manager.Shell, m_Session.Manager);
            Assert.Contains(PSCommandISense.GetCommand("Get-ChildItem").Parameters, p => p.Name == "Recurse");
            Assert.Contains("isenseVariable", PSCommandISense.PSVariables.Keys);
            Assert.Equal("Number", PSCommandISense.GetCommand("Get-Doubled").Parameters.Single().Name);
            // The alias resolves to the function, so it shows the function's parameters.
            Assert.Equal("Number", PSCommandISense.GetCommand("dbl").Parameters.Single().Name);
            Assert.Contains("dbl", PSCommandISense.Aliases);
            Assert.Contains("isense", PSCommandISense.PSDrives.Keys);
            // Loaded types are keyed by full name and map to the same Type object.
            Assert.Same(typeof(System.Text.StringBuilder), PSCommandISense.LoadedTypes["System.Text.StringBuilder"]);
        }

        [Fact]
        public void CommandEnteredInConsolePaneRunsInTheSessionWithHistoryAndContinuation()
        {
            PSSyntaxEditorControl command = (PSSyntaxEditorControl)m_Session.Console.Controls.Find("edbCommand", true).Single();
            // OnKeyDown is protected, so key presses are sent by reflection.
            Action<Keys> press = key => typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(command, new object[] { new KeyEventArgs(key) });
            string path = m_Session.Script("$global:fromScript = 41\n");
            m_Session.Manager.Execute(new ScriptProvider { ScriptName = path, Script = File.ReadAllText(path) }, RunScriptMode.Run);
            Assert.True(m_Session.WaitFor(() => m_Session.Manager.State == ShellExecutingState.Idle));

            command.Text = "if ($fromScript) {";
            press(Keys.Enter);
            // An unfinished line is not run: Enter keeps it in the box and adds a newline for the
            // next line.
            Assert.Equal("if ($fromScript) {\n", command.Text);
            command.Text = "'answer ' + ($fromScript + 1)";
            press(Keys.Enter);
            // The earlier script set $fromScript to 41 in the same session, so 41 + 1 prints
            // "answer 42".
            Assert.True(m_Session.WaitFor(() => ConsoleText.Contains("answer 42")), ConsoleText);
            Assert.Equal(string.Empty, command.Text);
            press(Keys.Up);
            // Up recalls the last command run.
            Assert.Equal("'answer ' + ($fromScript + 1)", command.Text);
            // The prompt box shows the prompt the program gives at the end of a run.
            m_Session.Console.Init("PS " + Path.GetTempPath() + "> ");
            Assert.Equal("PS " + Path.GetTempPath() + "> ", m_Session.Console.Controls.Find("edbPrompt", true).Single().Text);

            // F1 (the main window asks the pane for its context help): the word at the command box's caret.
            string topic = null;
            HelpRequestedHandler help = (s, word) => topic = word;
            // HelpRequested is a static event, so the handler is removed straight after the
            // request.
            PSSyntaxEditorControl.HelpRequested += help;
            command.Text = "Get-Item";
            command.Focus();
            // Offset 3 sits between "Get" and "-Item"; the whole hyphenated word is returned.
            command.Caret.Offset = 3;
            m_Session.Console.RaisePSContextHelp();
            PSSyntaxEditorControl.HelpRequested -= help;
            Assert.Equal("Get-Item", topic);
        }

        [Fact]
        public void SelectionRunsInTheSessionAndItsVariablesAreListed()
        {
            m_Session.Manager.Execute(new ScriptProvider { Script = "$selected = 'from selection'; $selected" }, RunScriptMode.ExecuteSelection);
            Assert.True(m_Session.WaitFor(() => ConsoleText.Contains("from selection")), ConsoleText);
            // The output can appear before the manager returns to idle, so both are awaited before
            // reading the variable.
            Assert.True(m_Session.WaitFor(() => m_Session.Manager.State == ShellExecutingState.Idle));
            Assert.Equal("from selection", m_Session.Manager.PSVariables["selected"].Value);
        }
    }
}
