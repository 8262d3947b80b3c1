/*
 * Runs PowerShell scripts for the editor with one current shell and one current script debugger at
 * a time. GetCurrentMonadShell or ResetRunspace creates the shell, and Execute then gets a
 * debugger that matches the run mode. A new debugger is built only when State is Idle, and its
 * events are forwarded to this manager's events and to the editor control. Replacing the shell
 * through the Shell setter disposes the old one, moves the runspace event subscriptions and raises
 * AvailabilityChanged. A snapshot of variables taken when a shell is created lets AutoVariables
 * report only what changed since, with separate local and remote snapshots chosen by Availability.
 * Breakpoint work goes to the BreakpointManager, and file load and save handlers pass file names
 * on to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using FenreRix.Engine;
using FenreRix.Engine.Shell;
using FenreRix.Engine.Shell.Host;
using FenreRix.Interfaces;
using FenreRix.PSLanguage;
using ActiproSoftware.SyntaxEditor;
using System.Collections.ObjectModel;
using System.Collections;
using System.Reflection;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;

namespace FenreRix.ScriptEditor.Shared.Debugger
{
    public class DebuggerManager : IDebuggerManager, IVariablesProvider, INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// The one active debugger, or null when none exists. State reads through it, and it is
        /// replaced only while State is Idle.
        /// </summary>
        private IScriptDebugger _debugger;
        private PSSyntaxEditorControl _psControl;
        /// <summary>
        /// Backing field for Shell. Assign it only through the Shell setter so the previous shell
        /// is disposed and its runspace events are unhooked.
        /// </summary>
        private IShellPart _monadShell;
        /// <summary>
        /// Each entry is cast to ScriptDebuggerBase and disposed in Dispose.
        /// </summary>
        private List<IScriptDebugger> _runspaceInitializers = new List<IScriptDebugger>();
        /// <summary>
        /// Set at the end of Dispose. CanInvoked reads it, so forwarded debugger events stop once
        /// the manager is disposed.
        /// </summary>
        private bool _isDisposed = false;
        private SettingsManager _settings;
        private object _syncObject = new object();

        #region Events

        public event EventHandler ScriptStarted;
        public event EventHandler ScriptCompleted;
        public event EventHandler NestedStarted;
        public event EventHandler NestedCompleted;
        public event EventHandler<PipelineStateInfoEventArgs> ScriptFailed;
        public event EventHandler<PipelineStateInfoEventArgs> NestedFailed;
        public event EventHandler<TypedEventArgs<SEPosition>> ScriptSuspended;
        public event EventHandler<TypedEventArgs<SEPosition>> ScriptResumed;
        public event EventHandler<HostCallbackParameter> HostCallBack;

        /// <summary>
        /// These events start with an empty delegate so they can be raised without a null check.
        /// The events above them stay null until subscribed and are raised only through CanInvoked.
        /// </summary>
        public event EventHandler<BreakpointUpdatedEventArgs> Runspace_BreakpointUpdated = delegate { };
        public event EventHandler<DebuggerStopEventArgs> Runspace_DebuggerStop = delegate { };
        public event EventHandler<TypedEventArgs<bool>> AvailabilityChanged = delegate { };

        /// <summary>
        /// Raised through debugger_SwitchTabForDebugger, which returns null when nothing is
        /// subscribed. With several subscribers, the value of the last one is returned, as for any
        /// multicast delegate.
        /// </summary>
        public event Func<SelectFileArgs, PSSyntaxEditorControl> SwitchTabForDebugger;
        public Func<SelectFileArgs, PSSyntaxEditorControl> GetControlFromFileFunc { get; set; }

        public event PropertyChangedEventHandler PropertyChanged = delegate { };

        #endregion

        /// <summary>
        /// One PreRunScripts instance is handed to every new debugger in BindDebuggerToManager. It
        /// is cleared, and refilled whenever a new shell is created, so the next debugger sees the
        /// current init scripts.
        /// </summary>
        private PreRunScripts _InitializationScripts = new PreRunScripts();
        public void AddInitializationEntry(string Name, string scriptText)
        {
            // The call is static, so it does not touch this instance's _InitializationScripts.
            PSSyntaxEditorRunspaceInitializer.AddInitializationEntry(Name, scriptText);
        }
        ///<summary>Current Monad Shell</summary>
        public IShellPart Shell
        {
            get { return _monadShell; }
            private set
            {
                // Assigning the shell that is already current does nothing, so that shell is not
                // disposed.
                if (!Object.ReferenceEquals(value, _monadShell))
                {
                    IShellPart _prev = _monadShell;
                    _monadShell = value;
                    OnPropertyChanged(new ValueChangedEventArgs<IShellPart>("Shell", _prev, _monadShell));
                    // The old shell is disposed only after OnPropertyChanged has unhooked its
                    // events and listeners have seen the change.
                    if (_prev != null) _prev.Dispose();
                }
            }
        }

        private Logger Logger { get { return _settings.Logger; } }

        public DebuggerManager(SettingsManager sm, IDebuggerUserSettings dus)
        {
            _settings = sm;
            _debuggerUserSettings = dus;
            // One BreakpointManager lives as long as the manager and is passed into every debugger
            // that GetDebugger creates.
            _BreakpointManager = new BreakpointManager(this, this.Logger);
        }

        public event EventHandler<TypedEventArgs<Runspace>> RunspaceCreated = delegate { };

        /// <summary>
        /// Runs the "prompt" function without console output or history and returns its first
        /// result as text. For a remote runspace the computer name is prefixed, e.g. "[srv]: PS
        /// C:\&gt; ". On failure or an empty result it returns an empty string.
        /// </summary>
        public string GetPrompt(Runspace rs, out bool bSuccess)
        {
            Collection<PSObject> psObjs = this.ExecuteCommand(rs, "prompt", false, false, out bSuccess);
            if (bSuccess && psObjs != null && psObjs.Count > 0 && psObjs[0] != null)
            {
                string prompt = psObjs[0].ToString();
                // A runspace has ConnectionInfo only when it is connected to another computer, so
                // local prompts are left as they are.
                if (rs.ConnectionInfo != null)
                {
                    prompt = string.Format("[{0}]: {1}", rs.ConnectionInfo.ComputerName, prompt);
                }
                return prompt;
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns only the first object, or null. A failed command and a command with no output
        /// both give null.
        /// </summary>
        public PSObject ExecuteCommand(Runspace rs, string command)
        {
            bool bSuccess = false;
            Collection<PSObject> psObjs = this.ExecuteCommand(rs, command, false, false, out bSuccess);
            if (bSuccess && psObjs != null && psObjs.Count > 0)
            {
                return psObjs[0];
            }
            else
            {
                return null;
            }
        }
        /// <summary>
        /// Output is echoed to the console and the command goes into history. Shell must already
        /// exist, because its Runspace is read directly.
        /// </summary>
        public void ExecuteConsoleCommand(string command)
        {
            bool bSuccess;
            this.ExecuteCommand(Shell.Runspace, command, true, true, out bSuccess);
        }
        /// <summary>
        /// Runs a command only when the runspace is Available or AvailableForNestedCommand;
        /// otherwise bSuccess is false and null is returned. With a null runspace, bSuccess stays
        /// true and the result is null. Exceptions are logged as warnings and reported as bSuccess
        /// false.
        /// </summary>
        public Collection<PSObject> ExecuteCommand(Runspace rs, string command, bool enableConsoleOutput, bool addToHistory, out bool bSuccess)
        {
            using (Logger.StaticLastCreatedLogger.LogScope())
            {
                //switch to the internal execution state to allow pipeline execution in this method.
                ShellExecutingState prevState = ShellExecutingState.Idle;
                if (_debugger != null)
                {
                    prevState = _debugger.State;
                    _debugger.State = ShellExecutingState.InternalExecuting; //as we don't want to receive pipeline control events during the internal pipeline execution.
                }
                try
                {
                    bSuccess = true;
                    if (rs != null)
                    {
                        if (rs.RunspaceAvailability == RunspaceAvailability.Available ||
                            rs.RunspaceAvailability == RunspaceAvailability.AvailableForNestedCommand)
                        {
                            return rs.ExecuteCommand(command, addToHistory, enableConsoleOutput);
                        }
                        else
                        {
                            bSuccess = false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log(System.Diagnostics.TraceEventType.Warning, ex);
                    bSuccess = false;
                }
                finally
                {
                    //switch state back
                    if (_debugger != null)
                    {
                        _debugger.State = prevState;
                    }
                }
            }
            // Reached when the runspace is null or unavailable, or when the command threw.
            return null;
        }

        /// <summary>
        /// Chooses which debugger class GetDebugger builds.
        /// </summary>
        enum RunMode
        {
            CommandInput,
            Debug,
            WithoutDebug,
            Selection
        }

        /// <summary>
        /// All stepping and run-to-cursor modes map to Debug, so they share a PSEditorDebuggerP
        /// instance. An unlisted mode throws.
        /// </summary>
        private RunMode ScriptMode2RunMode(RunScriptMode mode)
        {
            switch (mode)
            {
                case RunScriptMode.Run:
                    return RunMode.WithoutDebug;
                case RunScriptMode.RunDebug:
                case RunScriptMode.StepInto:
                case RunScriptMode.RunToCursor:
                case RunScriptMode.StepOut:
                case RunScriptMode.StepOver:
                    return RunMode.Debug;
                case RunScriptMode.ExecuteSelection:
                    return RunMode.Selection;
                case RunScriptMode.ExecuteCommandLine:
                    return RunMode.CommandInput;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// GetDebugger returns the running debugger unchanged while State is not Idle. During a
        /// suspension, step and run commands therefore act on the debugger that is already running,
        /// and the mode only picks the action.
        /// </summary>
        public void Execute(ScriptProvider sp, RunScriptMode mode)
        {
            IScriptDebugger dbg = GetDebugger(ScriptMode2RunMode(mode), sp);
            switch (mode)
            {
                case RunScriptMode.Run:
                    dbg.Run();
                    break;

                case RunScriptMode.RunDebug:
                    dbg.Resume();
                    SetBreakPossibility(dbg);
                    dbg.Run();
                    break;

                case RunScriptMode.StepInto:
                    // The initial breakpoint is set only when nothing is running. While the script
                    // is suspended, stepping continues from the current stop.
                    if (State == ShellExecutingState.Idle)
                    {
                        dbg.SetInitialPSBreakPoint();
                    }
                    SetBreakPossibility(dbg);
                    dbg.DoStepInto();
                    break;

                case RunScriptMode.ExecuteSelection:
                    dbg.RunCommand(sp);
                    break;

                case RunScriptMode.RunToCursor:
                    // Places a breakpoint at the caret of the current editor control, so
                    // CurrentPSControl must be set for this mode.
                    dbg.SetPSBreakPoint(_psControl, _psControl.ActualFileName,
                                            _psControl.Caret.DisplayDocumentPosition.Line,
                                            _psControl.Caret.DisplayDocumentPosition.Character);
                    dbg.Resume();
                
                    SetBreakPossibility(dbg);
                    dbg.RunToCursor(_psControl);
                    break;
                case RunScriptMode.ExecuteCommandLine:
                    // A command typed while a script runs or is suspended leaves the break setup
                    // of that run alone.
                    if (State == ShellExecutingState.Idle)
                    {
                        SetBreakPossibility(dbg);
                    }
                    dbg.RunCommand(sp);
                    break;
                case RunScriptMode.StepOut:
                    SetBreakPossibility(dbg);
                    dbg.DoStepOut();
                    break;
                case RunScriptMode.StepOver:
                    SetBreakPossibility(dbg);
                    dbg.DoStepOver();
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Arms the initial breakpoint used by break operations only when the user setting
        /// UseBreaking is on.
        /// </summary>
        private void SetBreakPossibility(IScriptDebugger debugger)
        {
            if (_debuggerUserSettings.UseBreaking)
            {
                debugger.SetInitialPSBreakPointForBreakOperation();
            }
        }

        /// <summary>
        /// Idle when there is no debugger. DisposePreviousDebugger clears the debugger after
        /// completion or failure, which returns State to Idle.
        /// </summary>
        public ShellExecutingState State
        {
            get
            {
                if (_debugger == null)
                    return ShellExecutingState.Idle;
                else
                    return _debugger.State;
            }
        }

        /// <summary>
        /// Does nothing when no debugger exists.
        /// </summary>
        public void StopDebug()
        {
            if (_debugger != null)
                _debugger.Stop();
        }
        /// <summary>
        /// Suspends the current debugger. Does nothing when none exists.
        /// </summary>
        public void BreakDebug()
        {
            if (_debugger != null)
            {
                _debugger.Suspend();
            }
        }


        private IDebuggerUserSettings _debuggerUserSettings;

        /// <summary>
        /// Has three outcomes: an empty dictionary when there is no usable shell, null while a
        /// script runs or the context is missing, and the context's variables when State is Idle or
        /// Suspended. Callers must handle null.
        /// </summary>
        public IDictionary<string, PSVariable> PSVariables
        {
            get
            {
                if (Shell == null || Shell.IsDisposed)
                {
                    return new Dictionary<string, PSVariable>();
                }
                else
                {
                    IPSExecutionContext context = Shell.PSExecutionContext;
                    if (context != null && (State == ShellExecutingState.Idle || State == ShellExecutingState.Suspended))
                    {
                        return context.AllVariables;
                    }
                    else
                    {
                        return null;
                    }
                }
            }
        }
        /// <summary>
        /// Follows the same three-way rule as PSVariables, but for variables at the given scope.
        /// </summary>
        public IDictionary<string, PSVariable> GetPSVariablesAtScope(string scope)
        {
            if (Shell == null || Shell.IsDisposed)
            {
                return new Dictionary<string, PSVariable>();
            }
            else
            {
                IPSExecutionContext context = Shell.PSExecutionContext;
                if (context != null && (State == ShellExecutingState.Idle || State == ShellExecutingState.Suspended))
                {
                    return context.GetPSVariablesAtScope(scope);
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Compares a variable with the snapshot taken at shell creation. Once a name is found
        /// modified it is added to _startedModifiedVariables and stays reported. For example, $x
        /// starts at 1: setting it to 2 marks it, and setting it back to 1 still returns true.
        /// Names missing from the snapshot always count as modified.
        /// </summary>
        private bool IsVariableModified(KeyValuePair<string, PSObject> var)
        {
            //Special variable "_" sometimes is returned so
            //we're checking if variable exist in starting variables dictionary
            if (!_startedVariables.Keys.Contains(var.Key)
                || _startedModifiedVariables.Contains(var.Key))
            {
                return true;
            }

            var variable = _startedVariables[var.Key];
            // The snapshot held no value, so the variable counts as modified only if it now has a
            // gettable, non-null Value.
            if (variable == null)
            {
                var valueProperty = var.Value.Properties["Value"];
                bool hasValue = valueProperty != null
                                && valueProperty.IsGettable
                                && valueProperty.Value != null;
                if (hasValue)
                {
                    _startedModifiedVariables.Add(var.Key);
                }
                return hasValue;
            }
            else
            {
                var valueProperty = var.Value.Properties["Value"];
                var value = valueProperty != null
                            && valueProperty.IsGettable
                            && valueProperty.Value != null
                                ? PSObject.AsPSObject(valueProperty.Value)
                                : null;
                // If the current value is null while the snapshot held a value, Equals(null) is
                // false, so the variable counts as modified.
                bool isModified = !variable.Equals(value);
                if (isModified)
                {
                    _startedModifiedVariables.Add(var.Key);
                }
                return isModified;
            }
        }
        /// <summary>
        /// Builds a new sorted map on each read, with keys prefixed by "$", e.g. "x" becomes "$x".
        /// Variables whose Value cannot be read map to null. Only variables that IsVariableModified
        /// reports are included.
        /// </summary>
        public SortedDictionary<string, PSObject> AutoVariables
        {
            get
            {
                using (Logger.StaticLastCreatedLogger.LogScope())
                {
                    var autoVariables = new SortedDictionary<string, PSObject>();
                    if (Shell != null && !Shell.IsDisposed)
                    {
                        IPSExecutionContext context = Shell.PSExecutionContext;
                        IDictionary<string, PSObject> allVariablesEx = context.AllVariablesEx;
                        foreach (var var in allVariablesEx)
                        {
                            if (IsVariableModified(var))
                            {
                                var valueProperty = var.Value.Properties["Value"];
                                object value;
                                if (valueProperty != null
                                    && valueProperty.IsGettable
                                    && (value = valueProperty.Value) != null)
                                {
                                    // The keys come from one dictionary, so each name is added
                                    // once and Add does not meet a duplicate.
                                    autoVariables.Add("$" + var.Key, PSObject.AsPSObject(value));
                                }
                                else
                                {
                                    autoVariables.Add("$" + var.Key, null);
                                }
                            }
                        }
                    }
                    return autoVariables;
                }
            }
        }

        /// <summary>
        /// Static, so every manager sees the same host held by ScriptDebuggerBase.
        /// </summary>
        public static MonadHost PSHost
        {
            get
            {
                return ScriptDebuggerBase.PSHost;
            }
        }

        /// <summary>
        /// Static, so the callback applies to debuggers of every manager.
        /// </summary>
        public static void SetMainHostCallBack(EventHandler<HostCallbackParameter> callBack)
        {
            ScriptDebuggerBase.MainHostCallBack = callBack;
        }

        /// <summary>
        /// Clears the init scripts on every call, so a reused shell does not run profiles again. A
        /// new shell is made only when State is Idle and either no shell exists or
        /// DebugInNewRunspace is on for a mode other than selection or command line. Otherwise the
        /// current shell is returned as it is.
        /// </summary>
        public IShellPart GetCurrentMonadShell(
        RunScriptMode mode,
        GetExternalSnapinsDelegate externalSnapins)
        {
            _InitializationScripts.Clear();
            if (State == ShellExecutingState.Idle)
            {
                if (Shell == null || (_debuggerUserSettings.DebugInNewRunspace && mode != RunScriptMode.ExecuteSelection && mode != RunScriptMode.ExecuteCommandLine))
                {
                    CreateMonadShell(_debuggerUserSettings.STAMode);
                    IEnumerable<string> exceptionFiles;
                    // The externalSnapins delegate is called only when a new shell is created.
                    var initScripts = PSSyntaxEditorRunspaceInitializer.GetInitScripts(_debuggerUserSettings.LoadProfiles, externalSnapins(), 
                        out exceptionFiles);
                    _InitializationScripts.AddScript(initScripts, exceptionFiles);
                }
            }
            return Shell;
        }

        /// <summary>
        /// Only when State is Idle: builds a fresh shell and its init scripts, then runs an empty
        /// command line so those scripts run at once. When busy, it does nothing.
        /// </summary>
        public void ResetRunspace(GetExternalSnapinsDelegate externalSnapins)
        {
            if (State == ShellExecutingState.Idle)
            {
                CreateMonadShell(_debuggerUserSettings.STAMode);
                _InitializationScripts.Clear();
                IEnumerable<string> exceptionFiles;
                var initScripts = PSSyntaxEditorRunspaceInitializer.GetInitScripts(_debuggerUserSettings.LoadProfiles, externalSnapins(), out exceptionFiles);
                _InitializationScripts.AddScript(initScripts, exceptionFiles);

                //To load the functions from the remote shell.
                Execute(new ScriptProvider() { Script = string.Empty }, RunScriptMode.ExecuteCommandLine);
            }
        }





        public PSSyntaxEditorControl CurrentPSControl
        {
            get { return _psControl; }
            set { _psControl = value; }
        }

        /// <summary>
        /// When idle the action runs directly with false. Otherwise it is handed to the current
        /// debugger, which decides the flag and the timing.
        /// </summary>
        public void ExecuteAction(System.Action<bool> act)
        {
            if (this.State == ShellExecutingState.Idle)
                act(false);
            else
            {
                this._debugger.ExecuteActionInSuspendState(act);
            }
        }


        /// <summary>
        /// A type test: true only for a PSEditorDebuggerP that is not also a PSEditorDebuggerI.
        /// </summary>
        public bool DebugEnabled
        {
            get { return _debugger is Debugger.PSEditorDebuggerP && !(_debugger is PSEditorDebuggerI); }
        }

        /// <summary>
        /// Setting Shell to null disposes the shell through the setter and raises PropertyChanged
        /// and AvailabilityChanged(false). This happens before _isDisposed is set, so those
        /// notifications still go out.
        /// </summary>
        public void Dispose()
        {
            foreach (IScriptDebugger dbg in _runspaceInitializers)
            {
                ((ScriptDebuggerBase)dbg).Dispose();
            }
            if (_debugger != null)
                ((ScriptDebuggerBase)_debugger).Dispose();
            Shell = null;
            this._isDisposed = true;
        }


        #region IDisposable Members

        public bool IsDisposed
        {
            get { return _isDisposed; }
        }

        #endregion

        private void DisposePreviousDebugger()
        {
            if (State == ShellExecutingState.Idle)
            {
                if (_debugger != null)
                {
                    ((ScriptDebuggerBase)_debugger).Dispose();  //workaround because the debugger stay in a suspended state!!
                    _debugger = null;
                }
            }
        }

        /// <summary>
        /// While a script runs or is suspended, returns the current debugger and ignores mode and
        /// sp. When idle, it disposes the old debugger, creates one for the mode and wires it up.
        /// Command-input debuggers get the provider at once and no control binding. Other modes
        /// bind to the current control, if any, and clear its syntax error marks.
        /// </summary>
        private IScriptDebugger GetDebugger(RunMode mode, ScriptProvider sp)
        {
            using (Logger.LogScope())
            {
                try
                {
                    if (State == ShellExecutingState.Idle)
                    {
                        DisposePreviousDebugger();

                        switch (mode)
                        {
                            case RunMode.Selection:
                                _debugger = new Debugger.PSEditorDebuggerS(Shell, _psControl, this.Logger, this.BreakpointManager);
                                break;
                            case RunMode.CommandInput:
                                _debugger = new PSEditorDebuggerI(Shell, this.Logger, this.BreakpointManager);
                                _debugger.ScriptProvider = sp;
                                break;
                            case RunMode.Debug:
                                _debugger = new PSEditorDebuggerP(Shell, _psControl, this.Logger, this.BreakpointManager);
                                break;
                            case RunMode.WithoutDebug:
                                _debugger = new PSEditorDebuggerW(Shell, this.Logger, this.BreakpointManager);
                                break;
                        }

                        // Every new debugger gets its own subscriptions here, before Execute
                        // starts it, so no early event is lost.
                        BindDebuggerToManager(_debugger);

                        if (mode != RunMode.CommandInput)
                        {
                            if (_psControl != null)
                            {
                                BindDebuggerToControl(_psControl, _debugger);
                                _psControl.ClearSyntaxErrorIndicator();
                            }
                            _debugger.ScriptProvider = sp;
                        }
                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }

                return _debugger;
            }
        }

        /// <summary>
        /// RedirectEventHandler captures each event's delegate as it is at bind time, so handlers
        /// added to those events later are not reached by this debugger. ScriptFailed and
        /// ScriptCompleted go through methods that read the event when raised, so late subscribers
        /// still get those.
        /// </summary>
        private void BindDebuggerToManager(IScriptDebugger debugger)
        {
            debugger.ScriptStarted += RedirectEventHandler(ScriptStarted);
            debugger.ScriptSuspended += RedirectEventHandler(ScriptSuspended);
            debugger.ScriptResumed += RedirectEventHandler(ScriptResumed);
            debugger.HostCallBack += RedirectEventHandler(HostCallBack);
            debugger.NestedStarted += RedirectEventHandler(NestedStarted);
            debugger.NestedCompleted += RedirectEventHandler(NestedCompleted);
            debugger.NestedFailed += RedirectEventHandler(NestedFailed);
            debugger.ScriptFailed += debugger_ScriptFailed;
            debugger.ScriptCompleted += debugger_ScriptCompleted;

            debugger.SwitchTabForDebugger += debugger_SwitchTabForDebugger;

            // Shares the manager's init script list, so scripts gathered for a new shell run with
            // this debugger.
            debugger.PreRunScripts = _InitializationScripts;
        }
        /// <summary>
        /// Removing the handlers first keeps repeated binding of the same control from adding
        /// duplicates, since removing an absent handler does nothing. The debugger must be
        /// non-null.
        /// </summary>
        private void BindDebuggerToControl(PSSyntaxEditorControl psControl, IScriptDebugger debugger)
        {
            if (psControl != null)
            {
                debugger.ScriptStarted -= psControl.Debugger_ScriptStarted;
                debugger.ScriptSuspended -= psControl.Debugger_ScriptSuspended;
                debugger.ScriptResumed -= psControl.Debugger_ScriptResumed;
                debugger.ScriptFailed -= psControl.Debugger_ScriptFailed;
                debugger.ScriptCompleted -= psControl.Debugger_ScriptCompleted;

                debugger.ScriptStarted += psControl.Debugger_ScriptStarted;
                debugger.ScriptSuspended += psControl.Debugger_ScriptSuspended;
                debugger.ScriptResumed += psControl.Debugger_ScriptResumed;
                debugger.ScriptFailed += psControl.Debugger_ScriptFailed;
                debugger.ScriptCompleted += psControl.Debugger_ScriptCompleted;
            }
        }
        /// <summary>
        /// Binds to the current debugger, so a debugger must already exist.
        /// </summary>
        public void BindDebuggerToControl(PSSyntaxEditorControl psControl)
        {
            BindDebuggerToControl(psControl, _debugger);
        }

        /// <summary>
        /// Setting Shell to null first disposes the old shell and unhooks it. The snapshot is taken
        /// while Shell is still null, so _startedVariables resolves to the local dictionary. When
        /// the new shell is then assigned and Availability is false, OnAvailabilityChanged fills
        /// the remote snapshot.
        /// </summary>
        private void CreateMonadShell(bool enableSTAMode)
        {
            Shell = null;
            // Note: this shell will be disposed when we create new, or through the form disposal
            var newShell = new AuxiliaryMonadShell(ScriptDebuggerBase.PSHost);
            ((IHostPart)newShell).Initialize(_settings);
            newShell.SetApartmentStateAndOpen(enableSTAMode);

            newShell.IsIgnoreExecutionPolicy = _debuggerUserSettings.IsIgnoreSignature;

            RunspaceCreated(this, new TypedEventArgs<Runspace>(newShell.Runspace));

            _startedVariablesLocal = new Dictionary<string, PSObject>();
            _startedModifiedVariablesLocal = new List<string>();
            _startedVariablesRemote = new Dictionary<string, PSObject>();
            _startedModifiedVariablesRemote = new List<string>();
            InitVariables(newShell);

            Shell = newShell;
        }

        /// <summary>
        /// Doubled braces are literal braces for string.Format, and {0} becomes the quoted path
        /// list. The first line removes loaded modules whose path is not listed, and the second
        /// imports listed paths that are not loaded. Errors are silenced.
        /// </summary>
        private static readonly string _strFormatSetModule =
            @"Get-Module | Where-Object {{ @({0}) -notcontains $_.Path }} | Remove-Module -ErrorAction SilentlyContinue
                                                           @({0}) | Where-Object {{ @(Get-Module | %{{$_.Path}} ) -notcontains $_ }} | Import-Module -ErrorAction SilentlyContinue";
        public string GetSetModulesScript(ICollection<SnapinInfo> externalSnapins)
        {
            return GetModulesScript(externalSnapins, _strFormatSetModule);
        }

        /// <summary>
        /// Only Module snapins count. Quotes are doubled for PowerShell single-quoted strings, e.g.
        /// C:\it's.psm1 becomes 'C:\it''s.psm1'. With no modules the list is empty, so "@()
        /// -notcontains" is true for every loaded module and all are removed.
        /// </summary>
        private string GetModulesScript(ICollection<SnapinInfo> externalSnapins, string strGeneralFormat)
        {
            List<string> _ModulesToImport = new List<string>();
            foreach (var si in externalSnapins.Where(x => x.Type == SnapinType.Module))
            {
                _ModulesToImport.Add("'" + si.ModulePath.Replace("'", "''") + "'"); //work for binary and filebased module 
            }
            return string.Format(strGeneralFormat, string.Join(",", _ModulesToImport.ToArray()));
        }

        /// <summary>
        /// Writes into whichever snapshot _startedVariables selects at call time, local or remote,
        /// according to Shell and Availability. Does nothing for a null shell. Variables with a
        /// readable non-null Value are wrapped as PSObject, and the rest are stored as null.
        /// </summary>
        private void InitVariables(IShellPart ms)
        {
            if (ms == null) return;

            IPSExecutionContext context = ms.PSExecutionContext;
            foreach (var variable in context.AllVariablesEx)
            {
                if (variable.Value.Properties["Value"] != null
                    && variable.Value.Properties["Value"].IsGettable
                    && variable.Value.Properties["Value"].Value != null)
                {
                    _startedVariables.Add(variable.Key, PSObject.AsPSObject(variable.Value.Properties["Value"].Value));
                }
                else
                {
                    _startedVariables.Add(variable.Key, null);
                }
            }
        }

        /// <summary>
        /// Separate snapshots are kept for the local runspace and for the period when the shell
        /// reports Availability false.
        /// </summary>
        private Dictionary<string, PSObject> _startedVariablesLocal;
        private Dictionary<string, PSObject> _startedVariablesRemote;
        /// <summary>
        /// Picks remote when a shell exists and Availability is false. Otherwise it picks local,
        /// including when there is no shell.
        /// </summary>
        private IDictionary<string, PSObject> _startedVariables
        {
            get
            {
                if (Shell != null && !this.Availability)
                {
                    return _startedVariablesRemote;
                }
                else
                {
                    return _startedVariablesLocal;
                }
            }
        }
        private List<string> _startedModifiedVariablesLocal;
        private List<string> _startedModifiedVariablesRemote;
        private IList<string> _startedModifiedVariables
        {
            get
            {
                if (Shell != null && !this.Availability)
                {
                    return _startedModifiedVariablesRemote;
                }
                else
                {
                    return _startedModifiedVariablesLocal;
                }
            }
        }

        /// <summary>
        /// Forwards completion, then drops the debugger if State is Idle. Exceptions are logged
        /// rather than thrown back into the debugger that raised the event.
        /// </summary>
        private void debugger_ScriptCompleted(object sender, EventArgs e)
        {
            using (Logger.StaticLastCreatedLogger.LogScope())
            {
                try
                {
                    RedirectEventHandler(this.ScriptCompleted)(sender, e);
                    DisposePreviousDebugger();
                }
                catch (Exception ex)
                {
                    Logger.StaticLogError(ex);
                }
            }
        }

        /// <summary>
        /// Failures carried as SEControlPipelineStateInfoEventArgs are neither forwarded nor
        /// allowed to dispose the debugger.
        /// </summary>
        private void debugger_ScriptFailed(object sender, PipelineStateInfoEventArgs e)
        {
            if (!(e is SEControlPipelineStateInfoEventArgs))
            {
                RedirectEventHandler(this.ScriptFailed)(sender, e);
                DisposePreviousDebugger();
            }
        }

        /// <summary>
        /// Eventhandler is invoked if in time his execution the
        /// object is not disposed and eh is not null
        /// </summary>
        private bool CanInvoked(object obj)
        {
            return (!IsDisposed) && (obj != null);
        }

        /// <summary>
        /// The check runs when the event fires, so a manager disposed after binding forwards
        /// nothing. eh is the delegate captured at bind time.
        /// </summary>
        private EventHandler RedirectEventHandler(EventHandler eh)
        {
            return (s, e) =>
            {
                if (CanInvoked(eh))
                    eh(s, e);
            };
        }

        private EventHandler<T> RedirectEventHandler<T>(EventHandler<T> eh)
                    where T : EventArgs
        {
            return (s, e) =>
            {
                if (CanInvoked(eh))
                    eh(s, e);
            };
        }

        /// <summary>
        /// Returns null when the manager is disposed or nobody handles tab switching.
        /// </summary>
        private PSSyntaxEditorControl debugger_SwitchTabForDebugger(SelectFileArgs e)
        {
            if (!CanInvoked(SwitchTabForDebugger))
                return null;
            return this.SwitchTabForDebugger(e);
        }


        /// <summary>
        /// Raises the <see cref="PropertyChanged"/> event with the provided arguments.
        /// </summary>
        /// <param name="e">The <see cref="PropertyChangedEventArgs"/> instance containing the event data.</param>
        protected virtual void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            //code to unsubscribe from Runspace events previous / subscribe to new current one
            if (string.Equals(e.PropertyName, "Shell"))
            {
                var vce = e as ValueChangedEventArgs<IShellPart>;
                if (vce != null && vce.PreviousValue != null)
                {
                    vce.PreviousValue.Runspace_BreakpointUpdated -= OnRunspace_BreakpointUpdated;
                    vce.PreviousValue.Runspace_DebuggerStop -= OnRunspace_DebuggerStop;
                    vce.PreviousValue.Debugger_AvailabilityChanged -= OnAvailabilityChanged;
                }
                if (vce != null && vce.CurrentValue != null)
                {
                    vce.CurrentValue.Runspace_BreakpointUpdated += OnRunspace_BreakpointUpdated;
                    vce.CurrentValue.Runspace_DebuggerStop += OnRunspace_DebuggerStop;
                    vce.CurrentValue.Debugger_AvailabilityChanged += OnAvailabilityChanged;
                }
            }
            PropertyChanged(this, e);
            if (string.Equals(e.PropertyName, "Shell"))
            {
                OnAvailabilityChanged(this, new TypedEventArgs<bool>(this.Availability));
            }
        }

        protected virtual void OnRunspace_BreakpointUpdated(object s, BreakpointUpdatedEventArgs e)
        {
            Runspace_BreakpointUpdated(s, e);
        }
        protected virtual void OnRunspace_DebuggerStop(object s, DebuggerStopEventArgs e)
        {
            Runspace_DebuggerStop(s, e);
        }
        /// <summary>
        /// When availability turns false, the remote snapshot is rebuilt from the current shell,
        /// because _startedVariables then selects remote. When it turns true, the local snapshot is
        /// kept.
        /// </summary>
        protected virtual void OnAvailabilityChanged(object s, TypedEventArgs<bool> e)
        {
            if (!e.Value)
            {
                _startedVariablesRemote = new Dictionary<string, PSObject>();
                _startedModifiedVariablesRemote = new List<string>();
                this.InitVariables(Shell);
            }
            AvailabilityChanged(this, e);
        }

        /// <summary>
        /// False when no shell exists. Otherwise it is what the shell reports.
        /// </summary>
        public bool Availability
        {
            get
            {
                if (Shell == null)
                    return false;
                else
                {
                    return Shell.Debugger_Availability;
                }
            }
        }

        private BreakpointManager _BreakpointManager;
        public BreakpointManager BreakpointManager { get { return _BreakpointManager; } }

        /// <summary>
        /// Use this method to indicate that an indicator was added in the document.
        /// </summary>        
        public void PSSyntaxEditorControl_DocumentIndicatorAdded(object sender, ActiproSoftware.SyntaxEditor.Indicator indicator)
        {
            PSSyntaxEditorControl psControl = sender as PSSyntaxEditorControl;
        }
        /// <summary>
        /// Use this method to indicate that an indicator was removed from the document.
        /// </summary>        
        public void PSSyntaxEditorControl_DocumentIndicatorRemoved(object sender, ActiproSoftware.SyntaxEditor.Indicator indicator)
        {
            PSSyntaxEditorControl psControl = sender as PSSyntaxEditorControl;
        }
        /// <summary>
        /// Use this method to indicate that an indicator was resized in the document.
        /// </summary>        
        public void PSSyntaxEditorControl_DocumentIndicatorResized(object sender, ActiproSoftware.SyntaxEditor.Indicator indicator)
        {
            PSSyntaxEditorControl psControl = sender as PSSyntaxEditorControl;
        }

        /// <summary>
        /// Manage breakpoints for loading file
        /// </summary>         
        public void PSSyntaxEditorControl_LoadingFile(object sender, LoadFileEventArgs e)
        {
        }
        /// <summary>
        /// Manage breakpoints for loaded file
        /// </summary>         
        public void PSSyntaxEditorControl_LoadedFile(object sender, LoadFileEventArgs e)
        {
            // Ignored unless the sender is a PSSyntaxEditorControl and the arguments are present.
            PSSyntaxEditorControl psControl = sender as PSSyntaxEditorControl;
            if (psControl != null && e != null)
            {
                this.BreakpointManager.PSSyntaxEditorControl_LoadedFile(psControl, e.Filename);
            }
        }
        /// <summary>
        /// Manage breakpoints for saving file
        /// </summary>         
        public void PSSyntaxEditorControl_SavingFile(object sender, SaveFileEventArgs e)
        {
        }
        /// <summary>
        /// Manage breakpoints for saved file
        /// </summary>         
        public void PSSyntaxEditorControl_SavedFile(object sender, SaveFileEventArgs e)
        {
            // A missing old name, as on the first save of an untitled document, falls back to the
            // control's TempFileName. For example, a temporary tmp1.ps1 saved as a.ps1 calls
            // FileNameChanged(a.ps1, tmp1.ps1) and then SavedFile(a.ps1, tmp1.ps1). SavedFile is
            // always called.
            PSSyntaxEditorControl psControl = sender as PSSyntaxEditorControl;
            if (psControl != null && e != null)
            {
                string OldfileName = e.OldFilename;
                if (String.IsNullOrEmpty(OldfileName))
                {
                    OldfileName = psControl.TempFileName;
                }
                if (e.NewFilename != OldfileName)
                {
                    BreakpointManager.PSSyntaxEditorControl_FileNameChanged(psControl, e.NewFilename, OldfileName);
                }
                this.BreakpointManager.PSSyntaxEditorControl_SavedFile(psControl, e.NewFilename, OldfileName);
            }
        }
        /// <summary>
        /// For Tests
        /// </summary>
        public void UpdateBreakponitsOnSaveFile(PSSyntaxEditorControl psControl)
        {
            // Passes an empty old name, so no rename is reported.
            BreakpointManager.PSSyntaxEditorControl_SavedFile(psControl, psControl.ActualFileName, string.Empty);
        }

        public void PSSyntaxEditorControl_ToggleBreakpoint(PSSyntaxEditorControl psControl, int offset, bool simpleAlgorithm)
        {
            BreakpointManager.ToggleBreakpoint(psControl, offset, simpleAlgorithm);
        }
        /// <summary>
        /// Passes a null control, so only the file name identifies the breakpoints.
        /// </summary>
        public void RemoveAllBreakpointsForFile(string filename)
        {
            this.RemoveAllBreakpointsForFile(null, filename);
        }
        public void RemoveAllBreakpointsForFile(PSSyntaxEditorControl psControl, string filename)
        {
            BreakpointManager.RemoveAllBreakpointsForFile(psControl, filename);
        }
    }
}
