/*
 * Builds the main window in its constructor: the docking and bar managers, the tab manager, and a
 * debugger manager wired to host writes and to run-end events. It then adds the console and
 * variables tool windows, the menus and the first tabs. Menu commands either act on the active
 * tab's editor through Editor, or hand text to the debugger manager, whose session is started in
 * OnShown. Host output comes back through OnHostCallBack into the console, and OnScriptStopped
 * refreshes the prompt and the variables after each run. Closing asks to save every tab, then
 * saves settings and workspace and disposes the debugger manager.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Management.Automation.Runspaces;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ActiproSoftware.UIStudio.Bar;
using ActiproSoftware.UIStudio.Dock;
using FenreRix.Engine.Shared;
using FenreRix.Engine.Shell;
using FenreRix.Engine.Shell.Host;
using FenreRix.Interfaces;
using FenreRix.ScriptEditor.Commands;
using FenreRix.ScriptEditor.Shared;
using FenreRix.ScriptEditor.Shared.Debugger;
using FenreRix.ScriptEditor.Shared.Properties;
using FenreRix.ViewModel;
using OutputViewType = FenreRix.ScriptEditor.Shared.Input_Output_Window.OutputViewType;

namespace FenreRix.ScriptEditor
{
    /// <summary>
    /// The Script Editor's main window: the menu, the script tabs, the console and variables
    /// panes, and the debugger manager that runs the scripts and the console's commands in one
    /// session.
    /// </summary>
    public partial class Main : Form, IScriptEditor
    {
        /// <summary>
        /// The start of a WM_COPYDATA text that carries a console command (as the VMware client's
        /// plug-in sends it).
        /// </summary>
        private const string CommandMessagePrefix = "{2E756567-6B01-4D8A-9A83-43C5DF7A30FE}";
        /// <summary>
        /// The Windows message number of WM_COPYDATA, checked in WndProc.
        /// </summary>
        private const int WM_COPYDATA = 0x4A;

        private readonly SettingsManager _settings;
        private readonly DebuggerUserSettings _debuggerSettings;
        private readonly BarManager _barManager;
        private readonly DockManager _dockManager;
        private readonly TabWindowsManager _tabWindowsManager;
        private readonly DebuggerManager _debuggerManager;
        private readonly PropertyGridCtrl _variables = new PropertyGridCtrl();
        /// <summary>
        /// Setting commands whose check mark is re-read from its setting each time the menu bar is
        /// activated.
        /// </summary>
        private readonly List<BarButtonCommandBase> _checkableCommands = new List<BarButtonCommandBase>();
        /// <summary>
        /// Created on the first help request, and created again once the user has closed it (the
        /// IsDisposed check in ShowHelp).
        /// </summary>
        private HelpInfo _help;

        public static Main Instance { get; private set; }

        public Main(SettingsManager settings, string[] files)
        {
            // Assigned before anything else. DebuggerSettingsDescriber reaches _debuggerSettings
            // through Instance, so it always reads the window constructed last.
            Instance = this;
            _settings = settings;
            Text = string.Format(VersionInfo.Version.ScriptEditorWindowTitle, VersionInfo.Version.ProductName);
            Icon = VersionInfo.Version.ScriptEditorIcon;
            Size = new System.Drawing.Size(900, 700);
            _dockManager = new DockManager(this);
            _barManager = new BarManager(this);
            _tabWindowsManager = new TabWindowsManager(_dockManager);
            AutosaveManager = new AutosaveManager();
            WorkSpaceManager.WorkSpace.Load(false);

            // The debugger settings read and write the dialog settings, so SaveSettings also
            // stores them.
            _debuggerSettings = new DebuggerUserSettings(settings.DialogSettings);
            _debuggerManager = new DebuggerManager(settings, _debuggerSettings);
            // Every write by the session's host is routed to OnHostCallBack, which moves itself
            // onto the window's thread when needed.
            DebuggerManager.SetMainHostCallBack(OnHostCallBack);
            _debuggerManager.RunspaceCreated += OnRunspaceCreated;
            // IntelliSense reads each new session's variables, functions, aliases and drives.
            _debuggerManager.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == "Shell" && _debuggerManager.Shell != null)
                    PSSyntaxEditorControl.InitializeProviderISense(_debuggerManager.Shell, _debuggerManager);
            };
            // BeginInvoke runs the refresh on the window's thread and returns without waiting, so
            // the thread raising the event never waits for the UI.
            _debuggerManager.ScriptCompleted += (sender, e) => BeginInvoke((MethodInvoker)OnScriptStopped);
            _debuggerManager.ScriptFailed += (sender, e) => BeginInvoke((MethodInvoker)OnScriptStopped);
            _debuggerManager.ScriptSuspended += (sender, e) => BeginInvoke((MethodInvoker)OnScriptStopped);
            // The event and the func share GetControlForFile, which uses Invoke when called off
            // the window's thread.
            _debuggerManager.SwitchTabForDebugger += GetControlForFile;
            _debuggerManager.GetControlFromFileFunc = GetControlForFile;

            // The console must exist before CreateMenus, which adds it as a receiver of the
            // clipboard commands.
            ConsoleWindow = new Input_Output_Window();
            ConsoleWindow.Initialize();
            ConsoleWindow.Model.OutputRequested += (sender, command) => RunConsoleCommand(command);
            ConsoleWindow.Model.HelpRequested += (sender, topic) => ShowHelp(topic);
            PSSyntaxEditorControl.HelpRequested += (sender, topic) => ShowHelp(topic);
            AddToolWindow("Variables", _variables);
            AddToolWindow("Console", ConsoleWindow);

            CreateMenus();
            // A setting may have changed elsewhere (the SDK's configuration) since its item was shown.
            MainMenuStrip.MenuActivate += delegate { _checkableCommands.ForEach(c => c.ReadCheckedState()); };
            foreach (string file in files)
            {
                // Relative paths are made absolute against the current directory before the file
                // is opened.
                AddTab(Path.GetFullPath(file));
            }
            if (files.Length == 0)
            {
                // With no files given, one untitled tab is opened, so the window never starts
                // empty.
                AddTab(null);
            }
        }

        /// <summary>
        /// The SDK gets the managers as object through IScriptEditor.
        /// </summary>
        object IScriptEditor.BarManager
        {
            get { return _barManager; }
        }

        object IScriptEditor.TabWindowsManager
        {
            get { return _tabWindowsManager; }
        }

        public Input_Output_Window ConsoleWindow { get; private set; }

        public AutosaveManager AutosaveManager { get; private set; }

        public IDebuggerManager GetDebuggerManager()
        {
            return _debuggerManager;
        }

        /// <summary>
        /// Opens the file in a new tab, or a new untitled script when fileName is null.
        /// </summary>
        public TabWindow AddTab(string fileName)
        {
            // A null fileName gives an untitled script.
            TabWindow tab = new TabWindow(_dockManager, fileName, _debuggerManager);
            _tabWindowsManager.Add(tab);
            return tab;
        }

        /// <summary>
        /// Puts a command run from elsewhere in the console's history, shown after the prompt
        /// when asked.
        /// </summary>
        public void AddConsoleCommandToHistory(string command, bool showCommandText)
        {
            // The command always goes into the history. It is echoed after the prompt only when
            // showCommandText is set, so it looks as if it had been typed.
            ConsoleWindow.Model.AddNewCommand(command);
            if (showCommandText)
            {
                ConsoleWindow.AppendText(ConsoleWindow.Model.PromptText + command + Environment.NewLine, OutputViewType.Simple);
            }
        }

        /// <summary>
        /// Whether the debugger is running or stopped in the tab's script.
        /// </summary>
        public bool Debugging(TabWindow tab)
        {
            // All three must hold. An idle manager gives false even when this tab's control is the
            // current one, and so does a run whose control belongs to another tab.
            return _debuggerManager.State != ShellExecutingState.Idle && _debuggerManager.DebugEnabled && _debuggerManager.CurrentPSControl == tab.PSControl;
        }

        public void SaveSettings()
        {
            _settings.Save();
        }

        public static void ShowError(Exception ex, string caption, IWin32Window owner)
        {
            // A null caption falls back to Resources.CaptionError.
            MessageBox.Show(owner, ex.Message, caption ?? Resources.CaptionError, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Context help for the topic (F1 in the editor or the console).
        /// </summary>
        public void ShowHelp(string topic)
        {
            object data = GetHelp(topic);
            // A topic with no help data shows nothing and creates no window.
            if (data == null)
                return;
            if (_help == null || _help.IsDisposed)
            {
                _help = new HelpInfo();
                // Attached once for each new help window. A link followed inside it is looked up
                // through GetHelp and replaces the content of the same window.
                _help.HelpRequested += (sender, link) =>
                {
                    object linked = GetHelp(link);
                    if (linked != null)
                        _help.UpdateData(linked);
                };
            }
            _help.PrepareData(data);
            _help.Show();
            _help.Activate();
        }

        private object GetHelp(string topic)
        {
            // Help is read from the runspace of the debugger manager's current session.
            return HelpData.Get(((IMonadHostRunspace)_debuggerManager.Shell).Runspace, topic);
        }

        private TabWindow ActiveTab
        {
            // Null when no script tab is shown.
            get { return _tabWindowsManager.ActiveDocumentWindow; }
        }

        private void AddToolWindow(string text, Control content)
        {
            ToolWindow window = new ToolWindow(_dockManager, text, text);
            content.Dock = DockStyle.Fill;
            window.Controls.Add(content);
            window.Activate(false);
        }

        private void CreateMenus()
        {
            // Menus are added to the bar in the order File, Edit, Debug, Help, the order they
            // appear in.
            BarPopupButtonCommand menu = AddMenu("File", "&File");
            AddCommand(menu, "File.New", "&New", Keys.None, delegate { AddTab(null); });
            AddCommand(menu, "File.Open", "&Open...", Keys.None, delegate { Open(); });
            AddCommand(menu, "File.Save", "&Save", Keys.None, delegate { Save(ActiveTab, false); });
            AddCommand(menu, "File.SaveAs", "Save &As...", Keys.None, delegate { Save(ActiveTab, true); });
            AddCommand(menu, "File.Close", "&Close", Keys.None, delegate { CloseTab(ActiveTab); });
            AddCommand(menu, "File.Exit", "E&xit", Keys.None, delegate { Close(); });

            menu = AddMenu("Edit", "&Edit");
            BarButtonCommandBase[] clipboard =
            {
                AddCommand(menu, StandartCommands.Cut, "Cu&t", Keys.Control | Keys.X, delegate { Editor(c => c.CutSelectionToClipboard()); }),
                AddCommand(menu, StandartCommands.Copy, "&Copy", Keys.Control | Keys.C, delegate { Editor(c => c.CopySelectionToClipboard()); }),
                AddCommand(menu, StandartCommands.Paste, "&Paste", Keys.Control | Keys.V, delegate { Editor(c => c.PasteFromClipboard()); }),
                AddCommand(menu, CommandDescription.GetFullName(typeof(CompleteWordDescriptionBase)), "Complete &Word", Keys.Control | Keys.Space, delegate { Editor(c => c.ShowISense()); })
            };
            // These four commands list the console and the variables pane as receivers as well,
            // while their click delegates only act on the active editor.
            foreach (BarButtonCommandBase command in clipboard)
            {
                command.Recievers.Add(ConsoleWindow);
                command.Recievers.Add(_variables);
            }
            AddCommand(menu, "Edit.FindReplace", "&Find and Replace...", Keys.Control | Keys.F, delegate { Editor(c => c.ShowFindTextForm()); });
            AddCommand(menu, "Edit.GoToLine", "&Go to Line...", Keys.None, delegate { Editor(c => c.GoToLine()); });
            AddCommand(menu, "Edit.Comment", "Co&mment", Keys.None, delegate { Editor(c => c.CommentSelection()); });
            AddCommand(menu, "Edit.Uncomment", "&Uncomment", Keys.None, delegate { Editor(c => c.UnCommentSelection()); });

            menu = AddMenu("Debug", "&Debug");
            AddCommand(menu, "Debug.Run", "&Run", Keys.None, delegate { RunScript(RunScriptMode.RunDebug); });
            AddCommand(menu, "Debug.RunSelection", "Run &Selection", Keys.None, delegate { RunScript(RunScriptMode.ExecuteSelection); });
            AddCommand(menu, "Debug.StepInto", "Step &Into", Keys.None, delegate { RunScript(RunScriptMode.StepInto); });
            AddCommand(menu, "Debug.StepOver", "Step &Over", Keys.None, delegate { RunScript(RunScriptMode.StepOver); });
            AddCommand(menu, "Debug.StepOut", "Step O&ut", Keys.None, delegate { RunScript(RunScriptMode.StepOut); });
            AddCommand(menu, "Debug.RunToCursor", "Run to &Cursor", Keys.None, delegate { RunScript(RunScriptMode.RunToCursor); });
            // The breakpoint goes on the line that holds the caret, at that line's start offset.
            AddCommand(menu, "Debug.ToggleBreakpoint", "Toggle &Breakpoint", Keys.None, delegate { Editor(c => _debuggerManager.PSSyntaxEditorControl_ToggleBreakpoint(c, c.SelectedView.CurrentDocumentLine.StartOffset, true)); });
            AddCommand(menu, "Debug.Stop", "S&top", Keys.None, delegate { _debuggerManager.StopDebug(); });
            AddCommand(menu, "Debug.Break", "Br&eak", Keys.None, delegate { _debuggerManager.BreakDebug(); });
            // The checkable setting items take their check from the debugger settings and write
            // the new state back when clicked.
            AddSetting(menu, "Debug.UseBreaking", "Allow Break", () => _debuggerSettings.UseBreaking, value => _debuggerSettings.UseBreaking = value);
            AddSetting(menu, "Debug.LoadProfiles", "Load Profiles", () => _debuggerSettings.LoadProfiles, value => _debuggerSettings.LoadProfiles = value);
            AddSetting(menu, "Debug.DebugInNewRunspace", "Debug in a New Runspace", () => _debuggerSettings.DebugInNewRunspace, value => _debuggerSettings.DebugInNewRunspace = value);
            AddSetting(menu, "Debug.STAMode", "STA Mode", () => _debuggerSettings.STAMode, value => _debuggerSettings.STAMode = value);
            AddSetting(menu, "Debug.IgnoreSignature", "Ignore Signatures", () => _debuggerSettings.IsIgnoreSignature, value => _debuggerSettings.IsIgnoreSignature = value);

            menu = AddMenu("Help", "&Help");
            AddCommand(menu, "Help.ContextHelp", "&Context Help", Keys.F1, delegate { ContextHelp(); });
        }

        private BarPopupButtonCommand AddMenu(string name, string text)
        {
            BarPopupButtonCommand menu = new BarPopupButtonCommand("Menu", name, null, -1);
            menu.Text = text;
            _barManager.Commands.Add(menu);
            _barManager.MenuBar.CommandLinks.Add(menu.CreateCommandLink());
            return menu;
        }

        private BarButtonCommandBase AddCommand(BarPopupButtonCommand menu, string fullName, string text, Keys keys, BarCommandLinkEventHandler onClick)
        {
            return AddCommand(menu, new MenuCommandDescription(fullName, text, keys), onClick, null);
        }

        /// <summary>
        /// getCheckedState is null for plain commands and a settings getter for checkable ones.
        /// </summary>
        private BarButtonCommandBase AddCommand(BarPopupButtonCommand menu, CommandDescription description, BarCommandLinkEventHandler onClick, Func<bool> getCheckedState)
        {
            BarButtonCommandBase command = new BarButtonCommandBase(description, onClick, getCheckedState);
            _barManager.Commands.Add(command);
            menu.DefaultCommandLinks.Add(command.CreateCommandLink());
            return command;
        }

        /// <summary>
        /// A checkable command for a setting, checked as the setting is.
        /// </summary>
        private void AddSetting(BarPopupButtonCommand menu, string fullName, string text, Func<bool> get, Action<bool> set)
        {
            MenuCommandDescription description = new MenuCommandDescription(fullName, text, Keys.None);
            description.Checkable = true;
            // The new state is the clicked command's Checked. It is false when the command is not
            // a BarButtonCommand.
            BarButtonCommandBase command = AddCommand(menu, description, (sender, e) => set(e.Command is BarButtonCommand && ((BarButtonCommand)e.Command).Checked), get);
            // Shows the setting's current value before the menu is first opened.
            command.ReadCheckedState();
            _checkableCommands.Add(command);
        }

        /// <summary>
        /// Does the action on the active tab's editor control, if a tab is open.
        /// </summary>
        private void Editor(Action<PSSyntaxEditorControl> action)
        {
            // Editor commands do nothing when no tab is open.
            if (ActiveTab != null)
            {
                action(ActiveTab.PSControl);
            }
        }

        private void ContextHelp()
        {
            // F1 goes to the console when it holds the focus, otherwise to the active editor.
            if (ConsoleWindow.ContainsFocus)
            {
                ConsoleWindow.RaisePSContextHelp();
            }
            else
            {
                Editor(c => c.RaisePSContextHelp());
            }
        }

        /// <summary>
        /// Given to the debugger manager wherever it asks for snap-ins; a new empty list on each
        /// call.
        /// </summary>
        private static ICollection<SnapinInfo> NoExternalSnapins()
        {
            return new List<SnapinInfo>();
        }

        /// <summary>
        /// Runs the active tab's script (saved first, an untitled one to its temporary file), or
        /// its selection, or steps through it, as the mode says.
        /// </summary>
        private void RunScript(RunScriptMode mode)
        {
            TabWindow tab = ActiveTab;
            if (tab == null)
            {
                return;
            }
            PSSyntaxEditorControl control = tab.PSControl;
            ScriptProvider script = new ScriptProvider { Script = control.Document.Text, Parameters = string.Empty };
            if (mode == RunScriptMode.ExecuteSelection)
            {
                // A selection run uses only the selected text. It saves nothing and sets no script
                // name.
                script.Script = control.SelectedView.SelectedText;
            }
            else if (_debuggerManager.State == ShellExecutingState.Idle)
            {
                tab.Save(null);
                script.ScriptName = control.ActualFileName;
            }
            // Set before running, so Debugging(tab) and the breakpoint handling refer to this
            // tab's control.
            _debuggerManager.CurrentPSControl = control;
            // The session for the mode is obtained before each Execute.
            _debuggerManager.GetCurrentMonadShell(mode, NoExternalSnapins);
            _debuggerManager.Execute(script, mode);
        }

        /// <summary>
        /// Runs a command in the session as typed in the console, also while a script is stopped
        /// at a breakpoint.
        /// </summary>
        private void RunConsoleCommand(string command)
        {
            // The same order as RunScript: get the session for command-line mode, then execute the
            // typed text.
            _debuggerManager.GetCurrentMonadShell(RunScriptMode.ExecuteCommandLine, NoExternalSnapins);
            _debuggerManager.Execute(new ScriptProvider { Script = command, Parameters = string.Empty }, RunScriptMode.ExecuteCommandLine);
        }

        /// <summary>
        /// Each write of the session's host goes to the console pane, in its kind's colours or in
        /// those the script chose.
        /// </summary>
        private void OnHostCallBack(object sender, HostCallbackParameter param)
        {
            // Writes may come from another thread. They are re-posted to the window's thread and
            // this call returns at once.
            if (InvokeRequired)
            {
                BeginInvoke(new EventHandler<HostCallbackParameter>(OnHostCallBack), sender, param);
                return;
            }
            HostWriteParameter write = param as HostWriteParameter;
            if (write != null)
            {
                // A write that carries explicit colours uses them. A colour left null is passed as
                // (ConsoleColor)(-1), which lies outside the named ConsoleColor values.
                if (write.Foreground != null || write.Background != null)
                {
                    ConsoleWindow.AppendText(write.Text, write.Foreground ?? (ConsoleColor)(-1), write.Background ?? (ConsoleColor)(-1));
                    return;
                }
                // WriteType is used as an index, so this array must follow its values. For
                // example, a WriteType of 1 selects Error.
                OutputViewType[] views = { OutputViewType.Simple, OutputViewType.Error, OutputViewType.Warning, OutputViewType.Debug, OutputViewType.Verbose };
                ConsoleWindow.AppendText(write.Text, views[(int)write.WriteType]);
            }
            else if (param.Type == HostCallbackParameterTypeEnum.ClearOutput)
            {
                // A clear request empties the console output.
                ConsoleWindow.CleanOutputWindow();
            }
        }

        /// <summary>
        /// Sets the variables that the program's parts give (IAutoVariablesProvider) in each new
        /// session.
        /// </summary>
        private void OnRunspaceCreated(object sender, TypedEventArgs<Runspace> e)
        {
            // Every IAutoVariablesProvider found in this assembly is created anew for each
            // session. A variable set by a later provider replaces one of the same name set
            // earlier.
            foreach (IAutoVariablesProvider provider in AssemblyTypesHelper.FindInAssembliesAndCreate<IAutoVariablesProvider>(new[] { typeof(Main).Assembly }))
            {
                foreach (KeyValuePair<string, object> variable in provider.GetVariables())
                {
                    e.Value.SessionStateProxy.SetVariable(variable.Key, variable.Value);
                }
            }
        }

        /// <summary>
        /// After a run ends or stops at a breakpoint: the console's prompt and the variables pane
        /// brought up to date.
        /// </summary>
        private void OnScriptStopped()
        {
            IShellPart shell = _debuggerManager.Shell;
            // The prompt is refreshed only when the manager is idle and the prompt call succeeds;
            // otherwise the console keeps the prompt it has.
            if (shell != null && _debuggerManager.State == ShellExecutingState.Idle)
            {
                bool success;
                string prompt = _debuggerManager.GetPrompt(shell.Runspace, out success);
                if (success)
                {
                    ConsoleWindow.Init(prompt);
                }
            }
            // The variables pane is rebuilt on every stop, even when the prompt was not refreshed.
            _variables.Clear();
            _variables.AddRange(_debuggerManager.AutoVariables.Select(v => new GridRecord(v.Key, v.Value)).ToList());
        }

        /// <summary>
        /// The editor control of the file's tab, the tab shown; a file not open is opened when
        /// asked, else null.
        /// </summary>
        private PSSyntaxEditorControl GetControlForFile(SelectFileArgs e)
        {
            if (InvokeRequired)
            {
                // Invoke rather than BeginInvoke, because the caller needs the control back.
                return (PSSyntaxEditorControl)Invoke(new Func<SelectFileArgs, PSSyntaxEditorControl>(GetControlForFile), e);
            }
            // File names are compared ignoring case; the first matching tab is taken.
            TabWindow tab = _dockManager.DocumentWindows.OfType<TabWindow>()
                .FirstOrDefault(t => string.Equals(t.PSControl.ActualFileName, e.FileName, StringComparison.OrdinalIgnoreCase));
            // A file is opened only when the caller asks for it and the file exists; otherwise the
            // result is null.
            if (tab == null && e.OpenIfNotExist && File.Exists(e.FileName))
            {
                tab = AddTab(e.FileName);
            }
            if (tab == null)
            {
                return null;
            }
            // The found tab is brought to the front before its control is returned.
            tab.Activate();
            return tab.PSControl;
        }

        private void Open()
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Filter = "PowerShell scripts (*.ps1;*.psm1;*.psd1)|*.ps1;*.psm1;*.psd1|All files (*.*)|*.*";
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    AddTab(dialog.FileName);
                }
            }
        }

        /// <summary>
        /// Saves the tab under its file, or under a name the user picks; false when the user
        /// cancels.
        /// </summary>
        private bool Save(TabWindow tab, bool saveAs)
        {
            if (tab == null)
            {
                // With no tab there is nothing to save, and this counts as success, so callers
                // carry on.
                return true;
            }
            string fileName = tab.PSControl.Filename;
            // An untitled tab (empty file name) or Save As shows the dialog, prefilled with the
            // tab's text.
            if (saveAs || string.IsNullOrEmpty(fileName))
            {
                using (SaveFileDialog dialog = new SaveFileDialog())
                {
                    dialog.Filter = "PowerShell scripts (*.ps1)|*.ps1|All files (*.*)|*.*";
                    dialog.FileName = tab.Text;
                    if (dialog.ShowDialog(this) != DialogResult.OK)
                    {
                        return false;
                    }
                    fileName = dialog.FileName;
                }
            }
            tab.Save(fileName);
            return true;
        }

        /// <summary>
        /// Closes the tab, asking first to stop the debugging of its script and to save a modified
        /// script; false when the user cancels.
        /// </summary>
        private bool CloseTab(TabWindow tab)
        {
            if (tab == null)
            {
                return true;
            }
            // A run in this tab must be stopped before it closes, and declining keeps the tab
            // open.
            if (Debugging(tab))
            {
                if (MessageBox.Show(this, string.Format("Stop debugging {0} and close it?", tab.Text), Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                {
                    return false;
                }
                _debuggerManager.StopDebug();
            }
            if (!AskToSave(tab))
            {
                return false;
            }
            // All questions have been asked by now, so the tab closes without asking again.
            tab.CloseSilently(AutosaveManager);
            return true;
        }

        /// <summary>
        /// Asks to save a modified script and saves it when told; false when the user cancels.
        /// </summary>
        private bool AskToSave(TabWindow tab)
        {
            if (tab.Modified)
            {
                DialogResult answer = MessageBox.Show(this, string.Format("Save changes to {0}?", tab.Text), Text, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                // The && binds first. Cancel, or Yes followed by a cancelled save dialog, gives
                // false. No gives true without saving.
                if (answer == DialogResult.Cancel || answer == DialogResult.Yes && !Save(tab, false))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Starts the session, so the console has its prompt and takes commands at once.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The session starts once the window is visible, not in the constructor.
            _debuggerManager.ResetRunspace(NoExternalSnapins);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            // Copied to an array because closing tabs changes the dock manager's collection.
            TabWindow[] tabs = _dockManager.DocumentWindows.OfType<TabWindow>().ToArray();
            // All stops at the first tab whose question is cancelled, so later tabs are not asked.
            // Nothing is asked when closing was already cancelled.
            if (!e.Cancel && !tabs.All(AskToSave))
            {
                e.Cancel = true;
            }
            if (!e.Cancel)
            {
                foreach (TabWindow tab in tabs)
                {
                    // Settings, workspace and the debugger manager are handled only after every
                    // tab has closed.
                    tab.CloseSilently(AutosaveManager);
                }
                SaveSettings();
                WorkSpaceManager.WorkSpace.Save();
                _debuggerManager.Dispose();
            }
        }

        /// <summary>
        /// A WM_COPYDATA text that starts with the command prefix runs the rest in the console,
        /// once the sender has its answer. (Windows only: Mono delivers no such message.)
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_COPYDATA)
            {
                // lParam points at a COPYDATASTRUCT, whose lpData is read as a zero-terminated
                // ANSI string; cbData is not consulted.
                COPYDATASTRUCT data = (COPYDATASTRUCT)m.GetLParam(typeof(COPYDATASTRUCT));
                string text = Marshal.PtrToStringAnsi(data.lpData);
                if (text != null && text.StartsWith(CommandMessagePrefix, StringComparison.Ordinal))
                {
                    string command = text.Substring(CommandMessagePrefix.Length);
                    // Posted, so WndProc returns and the sender gets its answer before the command
                    // runs.
                    BeginInvoke((MethodInvoker)delegate
                    {
                        AddConsoleCommandToHistory(command, true);
                        RunConsoleCommand(command);
                    });
                }
            }
            // Every message, handled here or not, also goes to the base window procedure.
            base.WndProc(ref m);
        }

        /// <summary>
        /// Sequential layout, so the fields match the Windows COPYDATASTRUCT; their order must stay
        /// as it is.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            public IntPtr lpData;
        }
    }
}
