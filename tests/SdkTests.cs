/*
 * Tests of the script editor's SDK through its own console. A shared fixture runs the main window
 * on an STA thread, waits until its session is idle, and types lines by setting the console's
 * private command text and calling its private RunScript. Each typed line ends by printing a
 * numbered mark, so the output a line gave is the console text between the length before typing
 * and that mark. The tests then read results from the output or inspect controls through Invoke on
 * the UI thread. The fixture is shared by all the tests, so a test that changes a setting or opens
 * a modified document sets it back or force-closes the document itself.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using FenreRix;
using FenreRix.ScriptEditor;
using FenreRix.ScriptEditor.Shared;
using FenreRix.ScriptEditor.Shared.Debugger;
using Xunit;

namespace ScriptEditor.Tests
{
    /// <summary>
    /// The main window on a UI thread of its own, shared by the SDK tests; lines typed in its
    /// console as a user types them.
    /// </summary>
    public class ProgramFixture : IDisposable
    {
        /// <summary>
        /// Points the config-home variable here for the whole run; Dispose deletes it.
        /// </summary>
        private readonly string m_Home = Path.Combine(Path.GetTempPath(), "se-sdk-" + Guid.NewGuid().ToString("N"));
        private readonly Thread m_Ui;
        /// <summary>
        /// Counts typed lines; each line's mark carries the next count, so no two marks match.
        /// </summary>
        private int m_Lines;

        public ProgramFixture()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", m_Home);
            Folder = Directory.CreateDirectory(Path.Combine(m_Home, "scripts")).FullName;
            // The SDK's root object belongs to the process's one main window: another test's
            // window may have made it.
            typeof(FenreRix.SDK.ScriptEditorFactory).GetField("_currentInstance", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
            ManualResetEvent shown = new ManualResetEvent(false);
            // The window is created and run on this thread because its controls belong to the
            // thread that makes them; Main is set there and read from the test thread afterwards.
            m_Ui = new Thread(() =>
            {
                XMLSettingsManager settings = new XMLSettingsManager();
                PowerGUISettings.InitSettings(settings);
                Main = new Main(settings, new string[0]);
                Main.Shown += (s, e) => shown.Set();
                Application.Run(Main);
            });
            // Must be set before Start: the window's thread has to be single-threaded apartment.
            m_Ui.SetApartmentState(ApartmentState.STA);
            m_Ui.Start();
            // Blocks the constructor until the window is shown, so Main is set before the session
            // wait reads it.
            shown.WaitOne();
            // The session's first command (run as the window is shown) ends before a line is typed:
            // a line typed while a command runs is not run.
            WaitFor(() => OnUi(() => Main.GetDebuggerManager().Shell != null && Main.GetDebuggerManager().State == ShellExecutingState.Idle), "the session");
        }

        public Main Main { get; private set; }

        public string Folder { get; private set; }

        public T OnUi<T>(Func<T> f)
        {
            // Invoke runs f on the UI thread and blocks until it returns, so callers get the value
            // as of that moment.
            return (T)Main.Invoke(f);
        }

        public string Output
        {
            // The console's text box, found by control name; Single requires exactly one match.
            get { return OnUi(() => Main.ConsoleWindow.Controls.Find("richTextBox1", true).Single().Text); }
        }

        /// <summary>
        /// Types the line in the console, presses Enter and returns the output it gave.
        /// </summary>
        public string Type(string line, ShellExecutingState state = ShellExecutingState.Idle)
        {
            // Waits for the session state the caller names: Idle by default, or Suspended when a
            // run is paused at a breakpoint.
            WaitFor(() => Main.GetDebuggerManager().State == state, state.ToString());
            // Prefix increment: the third line typed gets the mark "<<3>>".
            string mark = "<<" + ++m_Lines + ">>";
            // Taken before the command runs, so the search below looks only at text this line
            // added.
            int start = Output.Length;
            OnUi(() =>
            {
                object model = typeof(Input_Output_Window).GetProperty("Model", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Main.ConsoleWindow);
                // The mark is split into two quoted parts joined by '+', so the echoed command
                // never contains "<<3>>" itself; the whole mark appears only once the line has run
                // to its end and printed the joined string.
                model.GetType().GetProperty("CommandText").SetValue(model, line + "; '<<' + '" + m_Lines + ">>'");
                // Calls the window's private run method, as pressing Enter does.
                typeof(Input_Output_Window).GetMethod("RunScript", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Main.ConsoleWindow, null);
                return 0;
            });
            WaitFor(() => Output.IndexOf(mark, start) >= 0, line);
            string output = Output;
            // Everything the console gained from start up to the mark, without the mark.
            return output.Substring(start, output.IndexOf(mark, start) - start);
        }

        /// <summary>
        /// Polls every 50 ms; after 20 s the assertion fails with the console output in its
        /// message.
        /// </summary>
        public void WaitFor(Func<bool> done, string what)
        {
            DateTime end = DateTime.Now.AddSeconds(20);
            while (!done())
            {
                Assert.True(DateTime.Now < end, "timed out: " + what + Environment.NewLine + Output);
                Thread.Sleep(50);
            }
        }

        public string NewScript(string name, string text)
        {
            string path = Path.Combine(Folder, name);
            File.WriteAllText(path, text);
            return path;
        }

        public void Dispose()
        {
            // BeginInvoke queues the exit on the UI thread without waiting for it; Join then waits
            // up to 10 s for that thread to end before the folder is deleted.
            Main.BeginInvoke((MethodInvoker)(() => Application.ExitThread()));
            m_Ui.Join(10000);
            Directory.Delete(m_Home, true);
        }
    }

    /// <summary>
    /// The SDK's features, each run as a script in the program's console through $PGSE.
    /// </summary>
    [Collection("user data folder")]
    public class SdkTests : IClassFixture<ProgramFixture>
    {
        private readonly ProgramFixture m_Program;

        public SdkTests(ProgramFixture program)
        {
            m_Program = program;
        }

        private static System.Collections.Generic.IEnumerable<Control> Descendants(Control parent)
        {
            // Depth first: each control comes before its own children.
            return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Descendants(c)));
        }

        /// <summary>
        /// The item of the main window's menu bar or toolbars with the text.
        /// </summary>
        private ToolStripItem Item(bool inMenu, string text)
        {
            // MenuStrip derives from ToolStrip, so the flag splits the menu bar from the toolbars;
            // Single needs exactly one item with the text.
            return m_Program.OnUi(() => Descendants(m_Program.Main).OfType<ToolStrip>().Where(t => t is MenuStrip == inMenu)
                .SelectMany(t => t.Items.Cast<ToolStripItem>()).Single(i => i.Text == text));
        }

        /// <summary>
        /// Clicks the main window's command (menu item) with the full name.
        /// </summary>
        private void Click(string command)
        {
            m_Program.OnUi(() =>
            {
                ((ActiproSoftware.UIStudio.Bar.BarButtonCommand)((ActiproSoftware.UIStudio.Bar.BarManager)((IScriptEditor)m_Program.Main).BarManager).Commands.Cast<ActiproSoftware.UIStudio.Bar.BarCommand>()
                    .Single(c => c.FullName == command)).RaiseClickEvent(null);
                return 0;
            });
        }

        /// <summary>
        /// Answers the modal question that comes up with the result, as the user does; gives the
        /// question's form type.
        /// </summary>
        private System.Threading.Tasks.Task<string> Answer(DialogResult result)
        {
            // Must be started before the action that opens the question, because that action
            // blocks until the question is answered.
            return System.Threading.Tasks.Task.Run(() =>
            {
                m_Program.WaitFor(() => m_Program.OnUi(() => Application.OpenForms.Cast<Form>().Any(f => f.Modal)), "the question");
                return m_Program.OnUi(() =>
                {
                    Form question = Application.OpenForms.Cast<Form>().Single(f => f.Modal);
                    // Setting DialogResult on a modal form closes it with that result, as the
                    // user's button press would.
                    question.DialogResult = result;
                    return question.GetType().Name;
                });
            });
        }

        /// <summary>
        /// Opens the script in a tab, puts a breakpoint on its second line and runs it.
        /// </summary>
        private void RunToBreakpointOnLine2(string script)
        {
            // Out-Null keeps the window object out of the output; the new tab is the active
            // document afterwards.
            m_Program.Type("$PGSE.DocumentWindows.Add('" + script + "') | Out-Null");
            m_Program.OnUi(() =>
            {
                PSSyntaxEditorControl editor = ((TabWindow)m_Program.Main.DockManager.ActiveDocumentWindow).PSControl;
                ((DebuggerManager)m_Program.Main.GetDebuggerManager()).PSSyntaxEditorControl_ToggleBreakpoint(editor, editor.Document.Lines[1].StartOffset, true);
                return 0;
            });
            Click("Debug.Run");
        }

        [Fact]
        public void MenuItemAndToolbarCommandRunTheirScriptBlockWhenClicked()
        {
            // One command is added both to the Debug menu and to a new toolbar; clicking each copy
            // runs the same script block, so the counter reaches 2.
            m_Program.Type("$c = New-Object FenreRix.SDK.ItemCommand('Test','Hello'); $c.ScriptBlock = { $global:clicked++ }; $PGSE.Commands.Add($c); "
                + "$PGSE.Menus['Menu.Debug'].Items.Add($c); $tb = New-Object FenreRix.SDK.Toolbar('Tools'); $tb.Items.Add($c); $PGSE.Toolbars.Add($tb)");
            // The same toolbar added a second time throws; its message is expected to say "no
            // other toolbar".
            string dup = m_Program.Type("try { $PGSE.Toolbars.Add($tb) } catch { 'dup=' + $_ }");
            // The toolbar button comes from the toolbars, and the menu copy from the Debug menu's
            // drop-down.
            foreach (ToolStripItem item in new[] { Item(false, "Hello"), m_Program.OnUi(() => ((ToolStripMenuItem)Item(true, "&Debug")).DropDownItems.Cast<ToolStripItem>().Single(i => i.Text == "Hello")) })
            {
                m_Program.OnUi(() => { item.PerformClick(); return 0; });
            }
            Assert.Contains("clicked=2", m_Program.Type("'clicked=' + $global:clicked"));
            Assert.Contains("no other toolbar", dup);
        }

        [Fact]
        public void DocumentsAreOpenedListedActivatedAndClosed()
        {
            string a = m_Program.NewScript("a.ps1", "'script a'");
            string b = m_Program.NewScript("b.ps1", "'script b'");
            // A document window that is not a script is left out of the list and its indexes.
            m_Program.OnUi(() => new ActiproSoftware.UIStudio.Dock.DocumentWindow(m_Program.Main.DockManager, "plain", "plain"));
            string output = m_Program.Type("$a = $PGSE.DocumentWindows.Add('" + a + "'); $b = $PGSE.DocumentWindows.Add('" + b + "'); "
                + "'current=' + $PGSE.CurrentDocumentWindow.Title; $a.Activate(); 'text=' + $PGSE.CurrentDocumentWindow.Document.Text; "
                + "'titles=' + (($PGSE.DocumentWindows | % { $_.Title }) -join ','); 'last=' + $PGSE.DocumentWindows[$PGSE.DocumentWindows.Count - 1].Title; "
                + "$b.Document.Append('#'); try { $b.Close('Silent') } catch { 'silent refused' }; $b.Close('Force'); 'left=' + (($PGSE.DocumentWindows | % { $_.Title }) -join ','); "
                + "$n = $PGSE.DocumentWindows.Count; try { $PGSE.DocumentWindows.Add('" + Path.Combine(m_Program.Folder, "missing.ps1") + "') } catch { 'missing refused' }; 'added=' + ($PGSE.DocumentWindows.Count - $n)");
            Assert.Contains("current=b.ps1", output);
            Assert.Contains("text='script a'", output);
            // Scripts left open by earlier tests may come first; a.ps1,b.ps1 must end the list
            // right before the line break, so the plain window is not listed.
            Assert.Matches("titles=([\\w.]+\\.ps1,)*a.ps1,b.ps1\\n", output);
            Assert.Contains("last=b.ps1", output);
            // b was changed by Append, so closing it with Silent is refused; Force then closes it
            // without asking.
            Assert.Contains("silent refused", output);
            Assert.DoesNotContain("b.ps1", output.Substring(output.LastIndexOf("left=")));
            Assert.Contains("missing refused", output);
            // The add with a missing file throws and leaves the count unchanged: 0 added.
            Assert.Contains("added=0", output);
        }

        [Fact]
        public void InteractiveCloseOfAModifiedScriptAsksAndTheUserCanCancel()
        {
            string c = m_Program.NewScript("c.ps1", "'script c'");
            m_Program.Type("$c = $PGSE.DocumentWindows.Add('" + c + "'); $c.Document.Append('#')");
            // The user answers Cancel to the question to save.
            System.Threading.Tasks.Task<string> cancel = Answer(DialogResult.Cancel);
            string output = m_Program.Type("try { $c.Close() } catch { 'canceled' }; 'open=' + $c.Title");
            Assert.Equal("MessageBoxForm", cancel.Result);
            Assert.Contains("canceled", output);
            Assert.Contains("open=c.ps1", output);
            // Force-closed, so no modified document stays open for later tests in the shared
            // window.
            m_Program.Type("$c.Close('Force')");
        }

        [Fact]
        public void DocumentTextSelectionAndCaretAreReadAndChanged()
        {
            string d = m_Program.NewScript("d.ps1", "line one\nline two\n");
            string output = m_Program.Type("$d = $PGSE.DocumentWindows.Add('" + d + "').Document; 'line2=' + $d.Lines[2]; $d.Select(2, 6, 2, 9); 'sel=' + $d.SelectedText; "
                + "$d.SelectedText = 'TWO'; $d.SetCaretPosition(1, 3); 'caret=' + $d.CaretLine + ',' + $d.CaretCharacter; $d.Insert('X', 1, 1); $d.Text = $d.Text + 'three'");
            Assert.Contains("line2=line two", output);
            Assert.Contains("sel=two", output);
            Assert.Contains("caret=1,3", output);
            // Text plus 'three' follows the file's trailing line break, so the last line is
            // "three".
            Assert.Equal("Xline one\nline TWO\nthree", m_Program.OnUi(() => ((TabWindow)m_Program.Main.DockManager.ActiveDocumentWindow).PSControl.Text));
        }

        [Fact]
        public void ToolWindowIsAddedOnceAndRemoved()
        {
            string output = m_Program.Type("$t = $PGSE.ToolWindows.Add('Mine'); 'has=' + $PGSE.ToolWindows.Contains('Mine'); "
                + "try { $PGSE.ToolWindows.Add('Mine') } catch { 'dup=' + $_ }");
            Assert.Contains("has=True", output);
            Assert.Contains("dup=", output);
            // A newly added tool window is expected to be the active one.
            Assert.True(m_Program.OnUi(() => m_Program.Main.DockManager.ToolWindows.Any(w => w.Text == "Mine" && w.Active)));
            output = m_Program.Type("$PGSE.ToolWindows.Remove($t); 'has=' + $PGSE.ToolWindows.Contains('Mine')");
            Assert.Contains("has=False", output);
            Assert.False(m_Program.OnUi(() => m_Program.Main.DockManager.ToolWindows.Any(w => w.Text == "Mine")));
        }

        [Fact]
        public void ExecuteRunsTheCommandInTheConsoleAfterTheLineThatQueuedIt()
        {
            // Execute queues the command; Start-Sleep keeps this line running 500 ms, and the
            // queued command runs only after the line ends.
            m_Program.Type("$PGSE.Execute(\"'executed=' + 6 * 7\"); Start-Sleep -Milliseconds 500");
            // The result appears after this line's mark, so it is read from the whole output, not
            // from Type's return value.
            m_Program.WaitFor(() => m_Program.Output.Contains("executed=42"), "the executed command");
        }

        [Fact]
        public void ConsoleColoursAndConfigurationValuesAreReadAndSet()
        {
            string output = m_Program.Type("'fg=' + $PGSE.Configuration.Colors.Console.ForegroundColor.Name; 'names=' + ($PGSE.Configuration.Names -join ','); "
                + "$PGSE.Configuration['debugger.loadprofiles'] = $true; 'lp=' + $PGSE.Configuration['Debugger.LoadProfiles']");
            Assert.Contains("fg=" + m_Program.OnUi(() => m_Program.Main.ConsoleWindow.ForegroundColor.Name), output);
            Assert.Contains("Debugger.UseBreaking", output);
            Assert.Contains("lp=True", output);
            // The changed setting is expected in Console.xml in the ScriptEditor folder under the
            // config home.
            Assert.Contains("Debugger.LoadProfiles", File.ReadAllText(Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME"), "ScriptEditor", "Console.xml")));
            // The Debug menu, opened by a click, shows the setting as it is now.
            ToolStripMenuItem debug = (ToolStripMenuItem)Item(true, "&Debug");
            Assert.True(m_Program.OnUi(() =>
            {
                // A point 5 pixels inside the item's bounds, on the owning strip.
                MouseEventArgs at = new MouseEventArgs(MouseButtons.Left, 1, debug.Bounds.X + 5, debug.Bounds.Y + 5, 0);
                foreach (string mouse in new[] { "OnMouseMove", "OnMouseDown" })
                    typeof(Control).GetMethod(mouse, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(debug.Owner, new object[] { at });
                bool loadProfiles = ((ToolStripMenuItem)debug.DropDownItems.Cast<ToolStripItem>().Single(i => i.Text == "Load Profiles")).Checked;
                debug.HideDropDown();
                return loadProfiles;
            }));
            // Set back to false, since the window and its settings are shared with the other
            // tests.
            m_Program.Type("$PGSE.Configuration['Debugger.LoadProfiles'] = $false");
        }

        [Fact]
        public void DebuggerStateAndCallStackAreReadWhileStoppedAtABreakpoint()
        {
            RunToBreakpointOnLine2(m_Program.NewScript("e.ps1", "function Inner($x) {\n  $x + 1\n}\nInner 5\n"));
            // Typed with the Suspended state, because the run is paused at the breakpoint when the
            // line goes in.
            string output = m_Program.Type("'state=' + $PGSE.DebugContext.DebuggerState; $PGSE.DebugContext.CallStack | % { 'frame=' + $_.InvocationName + '@' + $_.Line }", ShellExecutingState.Suspended);
            m_Program.OnUi(() => { m_Program.Main.GetDebuggerManager().StopDebug(); return 0; });
            Assert.Contains("state=ExecWhenPaused", output);
            Assert.Contains("frame=$x + 1@2\nframe=Inner 5@4\n", output);
            // The stopped run's document, closed by a line typed after the run was stopped: the line ends.
            Assert.Contains("open=False", m_Program.Type("$e.Close('Force'); 'open=' + ($PGSE.DocumentWindows -contains $e)"));
        }

        [Fact]
        public void DebuggerStateChangedScriptBlockIsCalledBackWhileTheRunGoesOn()
        {
            // The script prints what the callback recorded while the run is still going: after its
            // 1500 ms sleep, it prints the states seen so far.
            string f = m_Program.NewScript("f.ps1", "$global:seen = @()\nStart-Sleep -Milliseconds 1500\n$null = $PGSE.DebugContext\n'seen=' + ($global:seen -join ',')\n");
            // An add-on's handler ahead of the script's takes its time when the run starts, so that the
            // script block is called back while the run is under way.
            FenreRix.SDK.DebugContext context = m_Program.OnUi(() => FenreRix.SDK.ScriptEditorFactory.CurrentInstance.DebugContext);
            // Reads the event's private backing field to take the handlers it holds before the
            // test adds its own.
            FieldInfo handlers = typeof(FenreRix.SDK.DebugContext).GetField("DebuggerStateChanged", BindingFlags.Instance | BindingFlags.NonPublic);
            Delegate[] before = ((Delegate)handlers.GetValue(context)).GetInvocationList();
            bool run = false;
            // Added before the script's handler, so it runs first; it sleeps 500 ms only once run
            // is true and the state is Running.
            context.DebuggerStateChanged += (s, e) => { if (run && context.DebuggerState == FenreRix.SDK.DebuggerState.Running) Thread.Sleep(500); };
            try
            {
                // The script block takes its time at the run's end, so that the program's own commands after
                // the run, and the line typed next, reach the session while it runs.
                m_Program.Type("$global:seen = $null; $PGSE.DebugContext.add_DebuggerStateChanged({ if ($null -ne $global:seen) { $global:seen += [string]$args[0].DebugContext.DebuggerState; "
                    + "if ($global:seen[-1] -eq 'Stopped') { Start-Sleep -Milliseconds 1000 } } }); $f = $PGSE.DocumentWindows.Add('" + f + "')");
                // The line that opens f.ps1 must be done before the run starts.
                m_Program.WaitFor(() => m_Program.Main.GetDebuggerManager().State == ShellExecutingState.Idle, "idle");
                run = true;
                Click("Debug.Run");
                m_Program.WaitFor(() => m_Program.Output.Contains("seen="), "the run");
                // After the run, both states have been recorded, Running then Stopped.
                Assert.Contains("all=Running,Stopped", m_Program.Type("'all=' + ($global:seen -join ',')"));
            }
            finally
            {
                // Later tests' lines are not called back.
                foreach (Delegate handler in ((Delegate)handlers.GetValue(context)).GetInvocationList().Except(before))
                {
                    context.DebuggerStateChanged -= (EventHandler)handler;
                }
            }
            // While the script ran, only Running had been recorded.
            Assert.Contains("seen=Running\n", m_Program.Output);
        }

        [Fact]
        public void ClosingTheTabOfAScriptStoppedAtABreakpointAsksAndEndsTheRun()
        {
            // The breakpoint goes on the second line, so 'g-two' is never printed if the run ends
            // there.
            string g = m_Program.NewScript("g.ps1", "'g-one'\n'g-two'\n");
            RunToBreakpointOnLine2(g);
            m_Program.WaitFor(() => m_Program.Main.GetDebuggerManager().State == ShellExecutingState.Suspended, "the breakpoint");
            // The user answers Yes to the question to stop debugging.
            System.Threading.Tasks.Task<string> yes = Answer(DialogResult.Yes);
            Click("File.Close");
            Assert.Equal("MessageBoxForm", yes.Result);
            m_Program.WaitFor(() => m_Program.Main.GetDebuggerManager().State == ShellExecutingState.Idle, "the end of the run");
            Assert.DoesNotContain(g, m_Program.OnUi(() => m_Program.Main.DockManager.DocumentWindows.OfType<TabWindow>().Select(t => t.PSControl.Filename).ToList()));
            // The run ended at the breakpoint, before the second line ran.
            Assert.DoesNotContain("g-two", m_Program.Output);
        }

        [Fact]
        public void ModulesAreListedImportedAndRemoved()
        {
            string folder = Path.Combine(m_Program.Folder, "Modules", "SdkTestModule");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "SdkTestModule.psm1"), "function Get-SdkTest { 'from the module' }");
            // The module's parent folder goes ahead of the existing module path, joined with the
            // platform's path separator, so the module can be found by name.
            m_Program.Type("$env:PSModulePath = '" + Path.GetDirectoryName(folder) + "' + [IO.Path]::PathSeparator + $env:PSModulePath; "
                + "$m = $PGSE.ModuleManager.AvailableModuleList | ? { $_.Name -eq 'SdkTestModule' }; $PGSE.ModuleManager.ImportModule($m)");
            // The module list is polled line by line until the import shows in it.
            m_Program.WaitFor(() => m_Program.Type("'loaded=' + (($PGSE.ModuleManager.GetModule($true) | % { $_.Name }) -join ',')").Contains("SdkTestModule"), "import");
            Assert.Contains("from the module", m_Program.Type("Get-SdkTest"));
            m_Program.Type("$PGSE.ModuleManager.RemoveModule($m)");
            // Polled in the same way until no module with that name is loaded.
            m_Program.WaitFor(() => m_Program.Type("'gone=' + (@(Get-Module SdkTestModule).Count -eq 0)").Contains("gone=True"), "removal");
        }

        [Fact]
        public void AsyncExecutersWaitEndsWithTheActionsError()
        {
            // Run on a task with a 20 s bound, so an Execute that never returns fails the test;
            // Record.Exception catches what Execute throws.
            System.Threading.Tasks.Task<Exception> wait = System.Threading.Tasks.Task.Run(() => Record.Exception(() => new FenreRix.SDK.MethodAsyncExecuter(() => { throw new FileNotFoundException("no script"); }).Execute()));
            Assert.True(wait.Wait(20000));
            // Execute throws the action's own exception type.
            Assert.IsType<FileNotFoundException>(wait.Result);
        }

        [Fact]
        public void SnippetsAreListedAndOneIsInserted()
        {
            // An empty script is opened so that its tab is the active document the snippet goes
            // into.
            m_Program.Type("$s = $PGSE.DocumentWindows.Add('" + m_Program.NewScript("s.ps1", "") + "')");
            string output = m_Program.Type("'titles=' + (($PGSE.Snippets | % { $_.Title }) -join ','); $PGSE.Snippets['foreach'].Invoke()");
            Assert.Contains("foreach", output);
            // The invoked snippet's text is expected in the active editor.
            Assert.Contains("foreach", m_Program.OnUi(() => ((TabWindow)m_Program.Main.DockManager.ActiveDocumentWindow).PSControl.Text));
        }
    }
}
