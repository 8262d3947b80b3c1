using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.ComponentModel;
using System.Windows.Forms;

using ActiproSoftware.SyntaxEditor;
using FenreRix.Engine.Shell;
using FenreRix.Engine.Shell.Host;
using FenreRix.Interfaces;
using FenreRix.UI.Controls.Base;
using FenreRix.ScriptEditor.Shared.Properties;
using FenreRix.ScriptEditor.Shared.Debugger;
using FenreRix.Engine;

namespace FenreRix.ScriptEditor.Shared
{
    /// <summary>
    /// Manager of all debugger related operations
    /// </summary>
    public interface IDebuggerManager :
        FenreRix.PSLanguage.IVariablesProvider, 
        INotifyPropertyChanged, 
        IDisposable
    {
        /// <summary>
        /// This event raised when active script is started
        /// </summary>
        event EventHandler ScriptStarted;

        /// <summary>
        /// This event raised when active script is completed
        /// </summary>
        event EventHandler ScriptCompleted;

        /// <summary>
        /// This event raised when nested script is started
        /// </summary>
        event EventHandler NestedStarted;

        /// <summary>
        /// This event raised when nested script is completed
        /// </summary>
        event EventHandler NestedCompleted;

        /// <summary>
        /// This event raised when active script is failed
        /// </summary>
        event EventHandler<PipelineStateInfoEventArgs>     ScriptFailed;

        /// <summary>
        /// This event raised when nested script is failed
        /// </summary>
        event EventHandler<PipelineStateInfoEventArgs>     NestedFailed;

        /// <summary>
        /// This event raised when active script is suspended by break
        /// </summary>
        event EventHandler<TypedEventArgs<SEPosition>> ScriptSuspended;

        /// <summary>
        /// This event raised when any snippet script is ended  running
        /// some time after ScriptCompleted, NestedCompleted or ScriptFailed
        /// event is raised.
        /// </summary>
        event EventHandler<TypedEventArgs<SEPosition>> ScriptResumed;

        event EventHandler<HostCallbackParameter> HostCallBack;

        /// <summary>
        /// The event's type returns a value. With several subscribers, the raiser receives only the
        /// last handler's result.
        /// </summary>
        event Func< SelectFileArgs, PSSyntaxEditorControl > SwitchTabForDebugger;

        /// <summary>
        /// Handle to switch tab... action and deligates on it event BreakpointUpdated
        /// </summary>
        event EventHandler<BreakpointUpdatedEventArgs> Runspace_BreakpointUpdated;
        
        /// <summary>
        /// Handle to switch tab... action and deligates on it event DebuggerStop
        /// </summary>
        event EventHandler<DebuggerStopEventArgs> Runspace_DebuggerStop;

        /// <summary>
        /// Hanlde to get if editor is available for input - used for debugger
        /// </summary>
        event EventHandler<TypedEventArgs<bool>> AvailabilityChanged;

        /// <summary>
        /// Handle runspace created
        /// </summary>
        event EventHandler<TypedEventArgs<Runspace>> RunspaceCreated;

        /// <summary>
        /// Set - function to convert path to PSControl
        /// </summary>
        Func<SelectFileArgs, PSSyntaxEditorControl> GetControlFromFileFunc { set; }

        /// <summary>
        /// Shell instance
        /// </summary>
        IShellPart Shell { get; }

        /// <summary>
        /// Current state of Script (None, Running or Suspended)
        /// </summary>
        ShellExecutingState State { get; }

        #region Methods

        /// <summary>
        /// Add some script text at the begining
        /// </summary>
        /// <param name="Name">PipeId of the script</param>
        /// <param name="scriptText">Text of the script</param>
        void AddInitializationEntry(string Name, string scriptText);

        /// <summary>
        /// Return command line prompt
        /// </summary>
        /// <param name="rs">Runspace instance</param>
        /// <param name="bSuccess">Boolean variable that return true if operation is ok; false - otherwise</param>
        /// <returns>Prompt text</returns>
        string GetPrompt(Runspace rs, out bool bSuccess);

        /// <summary>
        /// Key routine for executing script\command in the debugger mode or not
        /// </summary>
        /// <param name="sp">SP provider that contain script source</param>
        /// <param name="mode">Display Results in Grid or Text box</param>
        void Execute(ScriptProvider sp, RunScriptMode mode);

        /// <summary>
        /// Execute command for executor(shell) instance
        /// </summary>
        /// <param name="command">Command to execute</param>
        void ExecuteConsoleCommand(string command);

        /// <summary>
        /// Execute the command on the specified Runspace instance
        /// </summary>
        /// <param name="rs">Runspace to use</param>
        /// <param name="command">Command to execute</param>
        /// <param name="enableConsoleOutput"></param>
        /// <param name="addToHistory">Boolean variable that identifies that this command must rembember in the history</param>
        /// <param name="bSuccess">Boolean variable that return true if operation is ok; false - otherwise</param>
        /// <returns></returns>
        Collection<PSObject> ExecuteCommand(Runspace rs, string command, bool enableConsoleOutput, bool addToHistory, out bool bSuccess);

        /// <summary>
        /// Reset Runspace with new instance
        /// </summary>
        void ResetRunspace(GetExternalSnapinsDelegate externalSnapins);
        

        #endregion

        #region Properties

        /// <summary>
        /// Auto variables of the current Runspace
        /// </summary>
        SortedDictionary<string, PSObject> AutoVariables { get; }

        /// <summary>
        /// Get and set current PSText
        /// </summary>
        PSSyntaxEditorControl CurrentPSControl { get; set; }

        /// <summary>
        /// Return true if currest mode is debugmode; false otherwise
        /// </summary>
        bool DebugEnabled { get; }

        /// <summary>
        /// Get if manager is disposed (permanently)
        /// </summary>
        bool IsDisposed { get; }

        /// <summary>
        /// Execute action synchroniously 
        /// </summary>
        void ExecuteAction(Action<bool> act);

        /// <summary>
        /// Bool property that indicate if edtitor is available 
        /// </summary>
        bool Availability { get; }

        #endregion

        #region Public methods (not interface)

        /// <summary>
        /// Get current Shell
        /// </summary>
        /// <param name="mode">Mode, in which the script will be executed</param>
        /// <param name="externalSnapins">Snapins that have to be added to the runspace except the 'core' ones</param>
        /// <returns></returns>
        IShellPart GetCurrentMonadShell(RunScriptMode mode, GetExternalSnapinsDelegate externalSnapins);

        /// <summary>
        /// Break script execution
        /// </summary>
        void StopDebug();

        /// <summary>
        /// Stop script execution in nested pipe or debugger and break - debugger mode
        /// </summary>
        void BreakDebug();

        /// <summary>
        /// Bind PSSyntaxEditorControl implemented related events
        /// </summary>
        /// <param name="psControl">Control to bind</param>
        void BindDebuggerToControl(PSSyntaxEditorControl psControl);

        /// <summary>
        /// Get script for set module for not-reset runspace
        /// </summary>
        /// <param name="externalSnapins">Snapins that have to be added to the runspace except the 'core' ones</param>
        /// <returns>Set-Module script</returns>
        string GetSetModulesScript(ICollection<SnapinInfo> externalSnapins);

        #region Handlers for debugger related events
        /// <summary>
        /// Handle to new style toggle breakpoint event of PSSyntaxEditorControl
        /// </summary>
        /// <param name="psControl">Control that rise event</param>
        /// <param name="offset">Offset of word under caret</param>
        /// <param name="simpleAlgorithm">Simple algorithm left/right not valuable</param>
        void PSSyntaxEditorControl_ToggleBreakpoint(PSSyntaxEditorControl psControl, int offset, bool simpleAlgorithm);

        /// <summary>
        /// Call anytime when we do any change... 
        /// </summary>
        void UpdateBreakponitsOnSaveFile(PSSyntaxEditorControl psControl);

        /// <summary>
        /// Remove all breakpoints for file "filename"
        /// </summary>
        /// <param name="filename"></param>
        void RemoveAllBreakpointsForFile(string filename);

        /// <summary>
        /// Remove all breakpoints for filename from the specified PSControl
        /// </summary>
        /// <param name="psControl">Control to use</param>
        /// <param name="filename">Filename to match</param>
        void RemoveAllBreakpointsForFile(PSSyntaxEditorControl psControl, string filename);


        // DocumentEvents:

        ///<summary>Occurs after an indicator is added</summary>
        ///<param name="sender" type="object">The event sender.</param>
        ///<param name="indicator" type="ActiproSoftware.SyntaxEditor.Indicator">The indicator that was added.</param>
        void PSSyntaxEditorControl_DocumentIndicatorAdded(object sender, Indicator indicator);

        ///<summary>Occurs after an indicator is removed</summary>
        ///<param name="sender" type="object">The event sender.</param>
        ///<param name="indicator" type="ActiproSoftware.SyntaxEditor.Indicator">The indicator that was removed.</param>
        void PSSyntaxEditorControl_DocumentIndicatorRemoved(object sender, Indicator indicator);

        ///<summary>Occurs after an indicator has been resized</summary>
        ///<param name="sender" type="object">The event sender.</param>
        /// <param name="indicator">The indicator that has been resized.</param>
        void PSSyntaxEditorControl_DocumentIndicatorResized(object sender, Indicator indicator);

        /// <summary>
        /// Add propper breakpoint and set align it with any changes in the current document
        /// </summary>
        /// <param name="sender">Active document to move breakpoint</param>
        /// <param name="e">Contains arguments for operation</param>
        void PSSyntaxEditorControl_LoadingFile(object sender, LoadFileEventArgs e);

        /// <summary>
        /// Clear Debugger's contents after load file (should be nothing)
        /// </summary>
        /// <param name="sender">Active document to move breakpoint</param>
        /// <param name="e">Contains arguments for operation</param>
        void PSSyntaxEditorControl_LoadedFile(object sender, LoadFileEventArgs e);

        /// <summary>
        /// Before file saving need to update debugger
        /// </summary>
        /// <param name="sender">Document to be saved</param>
        /// <param name="e">Filename to save</param>
        void PSSyntaxEditorControl_SavingFile(object sender, SaveFileEventArgs e);

        /// <summary>
        /// After saving file - update breapoints set
        /// </summary>
        /// <param name="sender">Document tis saved</param>
        /// <param name="e">Filename is save to</param>
        void PSSyntaxEditorControl_SavedFile(object sender, SaveFileEventArgs e);
        #endregion

        #endregion
    }
}

namespace FenreRix.ScriptEditor.Shared.Debugger
{
    /// <summary>
    /// Directly execute action on the Runspace.
    /// </summary>
    internal interface IPipeExecutor : IPipeEvents, ILogging
    {
        /// <summary>
        /// Unlike IPipelineProcessor.Start, no pipeline is passed in.
        /// </summary>
        void Start();
        void Stop();

        /// <summary>
        /// Create nested pipeline - for internal use only (for the listening form)
        /// </summary>
        /// <param name="scriptNested"></param>
        /// <returns></returns>
        Pipeline CreateNestedPipeline(string scriptNested);

        /// <summary>
        /// Returns the pipeline's output objects.
        /// </summary>
        ICollection<PSObject> ExecutePipeline(Pipeline pipeline);
    }

    /// <summary>
    /// Execute action on the runspace.
    /// Uses asyncronious Pipeline operations.
    /// </summary>
    internal interface IPipelineProcessor : IPipeEvents, ILogging
    {
        /// <summary>
        /// The caller supplies the pipeline to run.
        /// </summary>
        void Start(Pipeline pipe);
        void Stop();

        /// <summary>
        /// Create nested pipeline - for internal use only (for the listening form)
        /// </summary>
        /// <param name="scriptNested"></param>
        /// <returns></returns>
        Pipeline CreateNestedPipeline(string scriptNested);

        /// <summary>
        /// Apart from Start, these are the same members as IPipeExecutor, and both add PipeEvent
        /// and Logger through their base interfaces.
        /// </summary>
        ICollection<PSObject> ExecutePipeline(Pipeline pipeline);
    }

    /// <summary>
    /// Routine must be called, when we need to raise Debugger PipeEvents
    /// </summary>
    internal interface IReportPipeEvents
    {
        void ReportPipeEvent(PipeEventAction e);
    }
}
