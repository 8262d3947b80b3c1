using System;
using System.Collections.Generic;
using System.Management.Automation.Runspaces;
using FenreRix.Engine.Shell;
using FenreRix.Engine.Shell.Host;

namespace FenreRix.ScriptEditor.Shared.Debugger
{
    /// <summary>
    /// Interface declaration for script debugger
    /// </summary>
    internal interface IScriptDebugger: ILogging
    {
        /// <summary>
        /// Raised when a tab is selected for debugger
        /// </summary>
        event Func<SelectFileArgs, PSSyntaxEditorControl> SwitchTabForDebugger;


        /// <summary>
        /// Raised when script execution is started
        /// </summary>
        event EventHandler ScriptStarted;
        /// <summary>
        /// Raised when script execution is completed
        /// </summary>
        event EventHandler ScriptCompleted;

        /// <summary>
        /// Raised when a nested pipeline is started
        /// </summary>
        event EventHandler NestedStarted;
        /// <summary>
        /// Raised when a nested pipeline is completed
        /// </summary>
        event EventHandler NestedCompleted;

        /// <summary>
        /// Raised when script execution is failed
        /// </summary>
        event EventHandler<PipelineStateInfoEventArgs> ScriptFailed;
        /// <summary>
        /// Raised when nested pipeline execution is failed
        /// </summary>
        event EventHandler<PipelineStateInfoEventArgs> NestedFailed;

        /// <summary>
        /// Raised when script execution is suspended
        /// </summary>
        event EventHandler<TypedEventArgs<SEPosition>> ScriptSuspended;
        /// <summary>
        /// Raised when script execution is resumed
        /// </summary>
        event EventHandler<TypedEventArgs<SEPosition>> ScriptResumed;

        /// <summary>
        /// <see cref="ISEHost"/> specific operations
        /// </summary>
        event EventHandler<HostCallbackParameter> HostCallBack;

        /// <summary>
        /// Run the script
        /// </summary>
        void Run();

        /// <summary>
        /// Run the associated <see cref="FenreRix.Engine.Shell.ExecutionProvider"/>.
        /// </summary>
        /// <param name="sp">The source of script and related details.</param>
        void RunCommand(ScriptProvider sp);
        /// <summary>
        /// Set a powershell specific breakpoint
        /// </summary>
        /// <param name="line">0-based disposition</param>
        void SetPSBreakPoint(PSSyntaxEditorControl psControl, string filename, int line, int column);

        /// <summary>
        /// Sets breakpoints from initialBP bookmark
        /// </summary>
        void SetInitialPSBreakPoint();

        /// <summary>
        /// Sets breakpoints from initialBP bookmark when user press Break(ctrl-c) during execution, 
        /// for the first time execution should start in suspend mode to set following scripts lineBPs
        /// </summary>
        void SetInitialPSBreakPointForBreakOperation();

        /// <summary>
        /// Stop script execution
        /// </summary>
        void Stop();
        /// <summary>
        /// Resume suspended script execution
        /// </summary>
        void Resume();
        /// <summary>
        /// Suspend script execution
        /// </summary>
        void Suspend();

        /// <summary>
        /// Run till specified control position
        /// </summary>
        void RunToCursor(PSSyntaxEditorControl ps);

        /// <summary>
        /// Run next statement in a new state
        /// </summary>
        void DoStepInto();
        /// <summary>
        /// Run the current statement till all nested functions completes
        /// </summary>
        void DoStepOut();

        /// <summary>
        /// Run till current statement is finished execution
        /// </summary>
        void DoStepOver();

        /// <summary>
        /// Runs the given action in suspend state, one of the operations a shell offers alongside
        /// stepping and breakpoints. The action takes a bool argument, and its value is set by the
        /// implementing shell, not by the caller, so callers should read it rather than assume it.
        /// </summary>
        void ExecuteActionInSuspendState(Action<bool> act);
        /// <summary>
        /// The <see cref="Runspace"/> associated with this instance
        /// </summary>
        Runspace CurrentRunspace { get; }

        /// <summary>
        /// State of this instance
        /// </summary>
        ShellExecutingState State { get; set; }
        /// <summary>
        /// Script provider associated with this instance
        /// </summary>
        ScriptProvider ScriptProvider { get; set; }
        /// <summary>
        /// Script loaders, which can provides additional functionalities for the script
        /// </summary>
        PreRunScripts PreRunScripts { get; set; }
        
    }

    /// <summary>
    /// Actions related to pipeline events
    /// </summary>
    internal enum PipeAction
    {
        /// <summary>
        /// Stop current execution
        /// </summary>
        Stop = 0,
        /// <summary>
        /// Continue current execution
        /// </summary>
        Continue = 1
    }
    /// <summary>
    /// Delegate handler to handle pipeline event actions
    /// </summary>
    /// <param name="e"><see cref="PipeEventAction"/></param>
    internal delegate void PipeEvent(PipeEventAction e);

    /// <summary>
    /// Type of pipeline events
    /// </summary>
    internal enum PipeEventType
    {
        /// <summary>
        /// Pipeline execution is started
        /// </summary>
        Started = 0,
        /// <summary>
        /// Pipeline execution is stopping
        /// </summary>
        Stopping = 1,
        /// <summary>
        /// Pipeline execution is stopped
        /// </summary>
        Stopped = 2,
        /// <summary>
        /// Pipeline execution is completed
        /// </summary>
        Completed = 3,
        /// <summary>
        /// Pipeline execution is failed with some error
        /// </summary>
        Failed = 4,
        /// <summary>
        /// Pipeline execution has an error message
        /// </summary>
        Error = 5,
        /// <summary>
        /// Pipeline execution is cancelled
        /// </summary>
        Canceled = 6
    }
    /// <summary>
    /// Script execution modes
    /// </summary>
    public enum RunScriptMode
    {
        /// <summary>
        /// Default
        /// </summary>
        None,
        /// <summary>
        /// Normal execution of script
        /// </summary>
        Run,
        /// <summary>
        /// Script in debug mode
        /// </summary>
        RunDebug,
        /// <summary>
        /// Run the script till selected position
        /// </summary>
        RunToCursor,
        /// <summary>
        /// Execute only the selected range
        /// </summary>
        ExecuteSelection,
        /// <summary>
        /// Run the next statement in a new state
        /// </summary>
        StepInto,
        /// <summary>
        /// Run till all nested functions completion
        /// </summary>
        StepOut,
        /// <summary>
        /// Run till current statement is finished execution
        /// </summary>
        StepOver,
        /// <summary>
        /// Execute script from CommandLine section
        /// </summary>
        ExecuteCommandLine
    }

    /// <summary>
    /// How the runspace to be managed
    /// </summary>
    public enum RunspaceManageMode
    {
        /// <summary>
        /// If <see cref="System.Management.Automation.Runspaces.Runspace"/> is null, it will use 
        /// <see cref="PowershellRunspaceHelper.PersistantPowerShellRunspace"/> or else it uses new <see cref="Runspace"/>
        /// </summary>
        UsePersistent,
        /// <summary>
        /// If <see cref="System.Management.Automation.Runspaces.Runspace"/> is null, or it will use new <see cref="Runspace"/>
        /// </summary>
        UseNew
    }

    /// <summary>
    /// Parameters needed to initialize <see cref="Runspace"/>
    /// </summary>
    public struct RunspaceInitializationParams
    {
        /// <summary>
        /// Runspace to use
        /// </summary>
        public Runspace rs;
        /// <summary>
        /// Set to true for loading profile
        /// </summary>
        public bool loadProfileEntry;
        /// <summary>
        /// Set to true for enabling Single-Threaded-Apartment mode
        /// </summary>
        public bool enableSTAMode;
        /// <summary>
        /// Extra snapins to be added to default <see cref="Runspace"/>
        /// </summary>
        public ICollection<string> externalSnapins;
    }
}
