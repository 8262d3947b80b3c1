/*
 * Runs and debugs one script at a time against a shared PowerShell host. Run builds a pipeline
 * through the subclass's CreatePipeLine, marks the debugger Executing and active, and hands the
 * pipeline to a PipelineProcessor, whose events OnPipeEvent turns into Script* events and failure
 * reports. At a stop, a subclass blocks on a manual-reset event (ResetWait, then Wait) until Step
 * or Stop sets it, with _stepMode and _pipeIsStopping telling it how to go on. Commands typed
 * during a stop run in a nested pipeline on a separate thread. Every write to the host goes to
 * MainHostCallBack and to the active debugger's HostCallBack.
 */
using System;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Threading;
using FenreRix.Engine.Shell;
using FenreRix.Engine.Shell.Host;

namespace FenreRix.ScriptEditor.Shared.Debugger
{
    /// <summary>
    /// The states of a run, as the debugger reports them.
    /// </summary>
    public enum ShellExecutingState
    {
        Idle,
        Executing,
        InternalExecuting,
        /// <summary>
        /// Reading State never yields InBreakPoint; it is reported as Suspended, and setting
        /// Suspended stores InBreakPoint.
        /// </summary>
        InBreakPoint,
        ExecutingInBreakPoint,
        Suspended,
        Queued,
        Break
    }

    /// <summary>
    /// Owns one run: builds the pipeline (CreatePipeLine), runs it on a PipelineProcessor,
    /// turns its events into Script* events, blocks the runspace at a stop until the user steps,
    /// continues or stops, and runs commands typed while stopped in a nested pipeline.
    /// Subclasses decide the pipeline and what a stop does (ProcessDebug).
    /// </summary>
    abstract class ScriptDebuggerBase : IScriptDebugger, IDisposable
    {
        /// <summary>
        /// Created on the first read of PSHost and then reused by every debugger.
        /// </summary>
        private static MonadHost s_Host;
        /// <summary>
        /// The debugger whose HostCallBack receives host writes; set by Run and cleared by Dispose
        /// only when it is still this instance.
        /// </summary>
        private static ScriptDebuggerBase s_Active;

        /// <summary>
        /// Receives everything the shared host writes, whichever debugger runs (or none).
        /// </summary>
        public static EventHandler<HostCallbackParameter> MainHostCallBack;

        protected IMonadHostRunspace _shell;
        protected ShellExecutingState _currentState = ShellExecutingState.Idle;
        /// <summary>
        /// Volatile because Stop can set it from a different thread than the one that checks it
        /// after being released from a stop.
        /// </summary>
        protected volatile bool _pipeIsStopping;
        /// <summary>
        /// Written by Step before it sets the wait, so a thread released from Wait reads the action
        /// just chosen.
        /// </summary>
        protected DebuggerResumeAction _stepMode = DebuggerResumeAction.Continue;

        /// <summary>
        /// Manual-reset, so once set it stays signaled until ResetWait; a Wait without a prior
        /// ResetWait returns at once.
        /// </summary>
        private readonly ManualResetEvent _wait = new ManualResetEvent(false);
        private PipelineProcessor _processor;

        public event Func<SelectFileArgs, PSSyntaxEditorControl> SwitchTabForDebugger;
        public event EventHandler ScriptStarted;
        public event EventHandler ScriptCompleted;
        public event EventHandler NestedStarted;
        public event EventHandler NestedCompleted;
        public event EventHandler<PipelineStateInfoEventArgs> ScriptFailed;
        public event EventHandler<PipelineStateInfoEventArgs> NestedFailed;
        public event EventHandler<TypedEventArgs<SEPosition>> ScriptSuspended;
        public event EventHandler<TypedEventArgs<SEPosition>> ScriptResumed;
        public event EventHandler<HostCallbackParameter> HostCallBack;

        protected ScriptDebuggerBase(IMonadHostRunspace shell, Logger logger, BreakpointManager breakpointManager)
        {
            _shell = shell;
            Logger = logger;
            BreakpointManager = breakpointManager;
        }

        /// <summary>
        /// The one host of every runspace the editor opens.
        /// </summary>
        public static MonadHost PSHost
        {
            // Built on first use with HostCallback, so everything the host writes passes through
            // that one static method.
            get { return s_Host ?? (s_Host = new MonadHost(HostCallback)); }
        }

        private static void HostCallback(HostCallbackParameter param)
        {
            // s_Active is read once, so both handlers get the same sender even if another debugger
            // becomes active meanwhile.
            ScriptDebuggerBase active = s_Active;
            EventHandler<HostCallbackParameter> main = MainHostCallBack;
            if (main != null)
            {
                main(active, param);
            }
            // With no active debugger, only MainHostCallBack sees the write.
            EventHandler<HostCallbackParameter> handler = active == null ? null : active.HostCallBack;
            if (handler != null)
            {
                handler(active, param);
            }
        }

        public Logger Logger { get; private set; }
        protected BreakpointManager BreakpointManager { get; private set; }
        public ScriptProvider ScriptProvider { get; set; }
        public PreRunScripts PreRunScripts { get; set; }

        public Runspace CurrentRunspace
        {
            get { return _shell.Runspace; }
        }

        /// <summary>
        /// A run stopped at a breakpoint reads as Suspended.
        /// </summary>
        public ShellExecutingState State
        {
            // For example, after State = Suspended the field holds InBreakPoint, IsSuspended is
            // true, and State reads back Suspended.
            get { return _currentState == ShellExecutingState.InBreakPoint ? ShellExecutingState.Suspended : _currentState; }
            set { _currentState = value == ShellExecutingState.Suspended ? ShellExecutingState.InBreakPoint : value; }
        }

        private bool IsSuspended
        {
            get { return _currentState == ShellExecutingState.InBreakPoint; }
        }

        protected abstract Pipeline CreatePipeLine();

        /// <summary>
        /// Called on the runspace's thread at a stop; returns how the run goes on.
        /// </summary>
        protected abstract DebuggerResumeAction ProcessDebug(SEPosition pos);

        protected virtual void AdjustPipelineScripts(Pipeline pipe)
        {
        }

        public void Run()
        {
            using (Logger.LogScope())
            {
                // Only one run at a time: while Executing, stopped or nested, a second Run does
                // nothing.
                if (_currentState != ShellExecutingState.Idle)
                {
                    return;
                }
                Pipeline pipe = CreatePipeLine();
                // A null pipeline means the subclass refused the run, for example after
                // CheckScript reported a syntax error, so the state stays Idle.
                if (pipe == null)
                {
                    return;
                }
                AdjustPipelineScripts(pipe);
                // The stop flag from an earlier run is cleared before the new run can test it.
                _pipeIsStopping = false;
                BreakpointManager.CheckAndSetPSBreakPoint(false);
                // State and s_Active are set before Start, so host output and pipeline events
                // produced as the run begins reach this debugger.
                _currentState = ShellExecutingState.Executing;
                s_Active = this;
                _processor = new PipelineProcessor(Logger);
                _processor.PipeEvent += OnPipeEvent;
                _processor.Start(pipe);
            }
        }

        /// <summary>
        /// From idle, runs the provider's script; while stopped, runs it in a nested pipeline
        /// (output and errors to the host) and stays stopped.
        /// </summary>
        public void RunCommand(ScriptProvider sp)
        {
            if (IsSuspended)
            {
                // Invoke blocks, so the nested pipeline runs on its own background thread; a
                // background thread does not keep the process alive.
                Thread nested = new Thread(() => RunNested(sp.Script)) { IsBackground = true, Name = "NestedPipeline" };
                nested.Start();
            }
            else
            {
                ScriptProvider = sp;
                Run();
            }
        }

        private void RunNested(string script)
        {
            // ExecutingInBreakPoint makes IsSuspended false, so Step and Stop's release of the
            // wait do nothing until the nested command ends.
            _currentState = ShellExecutingState.ExecutingInBreakPoint;
            Raise(NestedStarted);
            try
            {
                using (Pipeline pipe = CurrentRunspace.CreateNestedPipeline(script, true))
                {
                    // Errors are merged into output so out-default writes both to the host.
                    pipe.Commands[0].MergeMyResults(PipelineResultTypes.Error, PipelineResultTypes.Output);
                    pipe.Commands.Add("out-default");
                    pipe.Invoke();
                }
                // Success and failure both return to InBreakPoint, so the run stays stopped and
                // can be stepped again.
                _currentState = ShellExecutingState.InBreakPoint;
                Raise(NestedCompleted);
            }
            catch (Exception ex)
            {
                _currentState = ShellExecutingState.InBreakPoint;
                EventHandler<PipelineStateInfoEventArgs> failed = NestedFailed;
                if (failed != null)
                {
                    failed(this, new PipelineStateInfoEventArgs(ex.Message, ex.Source));
                }
            }
        }

        private void OnPipeEvent(PipeEventAction e)
        {
            switch (e.PipeEventType)
            {
                case PipeEventType.Started:
                    Raise(ScriptStarted);
                    break;
                // Completed, stopped and cancelled runs end the same way; Finish runs first so
                // ScriptCompleted handlers already see Idle.
                case PipeEventType.Completed:
                case PipeEventType.Stopped:
                case PipeEventType.Canceled:
                    Finish();
                    Raise(ScriptCompleted);
                    break;
                case PipeEventType.Failed:
                    // A failure ends the run and is reported as stopping it, which carries the
                    // script name.
                    Finish();
                    ReportFailure(e.Exception, e.InvocationInfo, true);
                    break;
                // A non-terminating error leaves the run going: it is written to the host's error
                // line and reported without stopping execution. An Error event without an
                // exception is ignored.
                case PipeEventType.Error:
                    if (e.Exception != null)
                    {
                        InvocationInfo info = e.InvocationInfo;
                        ((MonadHostUI)PSHost.UI).WriteErrorLine(info == null || string.IsNullOrEmpty(info.PositionMessage)
                            ? e.Exception.Message : e.Exception.Message + Environment.NewLine + info.PositionMessage);
                        ReportFailure(e.Exception, info, false);
                    }
                    break;
            }
        }

        /// <summary>
        /// Idle only once the run's internal breakpoints are removed, so that nothing started on
        /// Idle meets the commands that remove them.
        /// </summary>
        private void Finish()
        {
            // Clearing BreakExecuting keeps a break request from the finished run out of the next
            // one.
            DebuggerSettings.BreakExecuting = false;
            try
            {
                BreakpointManager.ClearTempPSBreakPoint(false);
            }
            catch (Exception ex)
            {
                // A failure to remove the temporary breakpoints is only logged, so the state still
                // becomes Idle.
                Logger.LogError(ex);
            }
            _currentState = ShellExecutingState.Idle;
        }

        /// <summary>
        /// A failure that stops the run goes to ScriptFailed as it is; one that does not is sent
        /// as SEControlPipelineStateInfoEventArgs (for the editor's error mark only).
        /// </summary>
        private void ReportFailure(Exception ex, InvocationInfo info, bool stopExecutionError)
        {
            EventHandler<PipelineStateInfoEventArgs> failed = ScriptFailed;
            if (failed == null)
            {
                // With no subscriber, nothing is worked out or sent.
                return;
            }
            if (info == null)
            {
                // Without invocation info from the event, the position comes from the exception's
                // ErrorRecord, if it has one.
                IContainsErrorRecord record = ex as IContainsErrorRecord;
                info = record != null && record.ErrorRecord != null ? record.ErrorRecord.InvocationInfo : null;
            }
            string message = ex == null ? string.Empty : ex.Message;
            string source = ex == null ? string.Empty : ex.Source;
            // With no position, line and offset are -1; for example, a parse exception without an
            // ErrorRecord gives -1, -1 and no script name.
            int line = info == null ? -1 : info.ScriptLineNumber;
            int offset = info == null ? -1 : info.OffsetInLine;
            failed(this, stopExecutionError
                ? new PipelineStateInfoEventArgs(message, source, line, offset, true, info == null ? null : info.ScriptName)
                : new SEControlPipelineStateInfoEventArgs(message, source, line, offset, false));
        }

        private void Raise(EventHandler handler)
        {
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Parses the script; a syntax error is reported through ScriptFailed and gives false.
        /// </summary>
        protected bool CheckScript(string script)
        {
            // Callers of this overload treat a syntax error as stopping execution.
            return CheckScript(script, true);
        }

        protected bool CheckScript(string script, bool stopExecutionError)
        {
            try
            {
                // Any exception from the preprocessor counts as a syntax error and is reported
                // instead of thrown.
                PSSyntaxEditorScriptPreprocessor.CheckScript(script);
                return true;
            }
            catch (Exception ex)
            {
                ReportFailure(ex, null, stopExecutionError);
                return false;
            }
        }

        protected void ResetWait()
        {
            // Subclasses call this before Wait, because the event stays set after the previous
            // release.
            _wait.Reset();
        }

        protected void Wait()
        {
            // Blocks the calling thread until Step or Stop sets the event; there is no timeout.
            _wait.WaitOne();
        }

        protected void ReportScriptSuspended(TypedEventArgs<SEPosition> args)
        {
            EventHandler<TypedEventArgs<SEPosition>> handler = ScriptSuspended;
            if (handler != null)
            {
                handler(this, args);
            }
        }

        protected void ReportScriptResumed(TypedEventArgs<SEPosition> args)
        {
            EventHandler<TypedEventArgs<SEPosition>> handler = ScriptResumed;
            if (handler != null)
            {
                handler(this, args);
            }
        }

        protected virtual PSSyntaxEditorControl SwitchTab(SelectFileArgs args)
        {
            Func<SelectFileArgs, PSSyntaxEditorControl> handler = SwitchTabForDebugger;
            // With no handler, no tab is chosen and null is returned.
            return handler == null ? null : handler(args);
        }

        public void SetPSBreakPoint(PSSyntaxEditorControl psControl, string filename, int line, int column)
        {
            BreakpointManager.SetPSBreakPoint(psControl, filename, line, column);
        }

        public virtual void SetInitialPSBreakPoint()
        {
        }

        public void SetInitialPSBreakPointForBreakOperation()
        {
            // The script name is null when no provider is set.
            BreakpointManager.SetInitialPSBreakPointForBreakOperation(ScriptProvider == null ? null : ScriptProvider.ScriptName);
        }

        public void Stop()
        {
            // The flag is set before the release, so the thread waking from Wait already sees the
            // stop.
            _pipeIsStopping = true;
            if (IsSuspended)
            {
                // A stopped run is blocked on the wait, so releasing it lets the waiting code act
                // on _pipeIsStopping. A running pipeline is stopped through the processor instead;
                // when idle, only the flag changes.
                _wait.Set();
            }
            else if (_processor != null)
            {
                _processor.Stop();
            }
        }

        public void Resume()
        {
            Resume(false);
        }

        /// <summary>
        /// Resuming is a step with Continue, so it does nothing unless the run is stopped.
        /// </summary>
        protected virtual void Resume(bool bInternal)
        {
            Step(DebuggerResumeAction.Continue);
        }

        public void Suspend()
        {
            Suspend(false);
        }

        /// <summary>
        /// Asks the running script to break at its next command (through the break breakpoint).
        /// </summary>
        protected virtual void Suspend(bool bInternal)
        {
            // Only a running script takes the request; when idle or stopped, nothing happens.
            if (_currentState == ShellExecutingState.Executing)
            {
                DebuggerSettings.BreakExecutingForUser = true;
            }
        }

        /// <summary>
        /// While stopped, drops the internal breakpoints that served this stop (first step, run to
        /// cursor, break), sets those queued meanwhile, goes on with the action and gives true.
        /// </summary>
        private bool Step(DebuggerResumeAction action)
        {
            // False tells the step commands that there is no stop to go on from, so they start a
            // new run instead.
            if (!IsSuspended)
            {
                return false;
            }
            // Removing the temporary breakpoints before setting the queued ones keeps the new
            // breakpoints from being removed along with the temporary ones.
            BreakpointManager.ClearTempPSBreakPoint(true);
            BreakpointManager.CheckAndSetPSBreakPoint(true);
            DebuggerSettings.BreakExecuting = false;
            _stepMode = action;
            // Set comes last, so the released thread sees the new breakpoints and step action.
            _wait.Set();
            return true;
        }

        public void RunToCursor(PSSyntaxEditorControl ps)
        {
            // The control is not used; this only starts a run, and only from Idle.
            Run();
        }

        public void DoStepInto()
        {
            // Not stopped: a step starts the script, as Run would from Idle.
            if (!Step(DebuggerResumeAction.StepInto))
            {
                Run();
            }
        }

        public void DoStepOut()
        {
            if (!Step(DebuggerResumeAction.StepOut))
            {
                Run();
            }
        }

        public void DoStepOver()
        {
            if (!Step(DebuggerResumeAction.StepOver))
            {
                Run();
            }
        }

        public void ExecuteActionInSuspendState(Action<bool> act)
        {
            // The action gets whether the run is stopped at a breakpoint right now.
            act(IsSuspended);
        }

        protected virtual void DetachDebug()
        {
        }

        protected virtual void Release()
        {
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool bDispose)
        {
            // An unfinished run is stopped first: a stopped run is released, a running pipeline is
            // stopped.
            if (_currentState != ShellExecutingState.Idle)
            {
                Stop();
            }
            // s_Active is cleared only when it is this debugger, so another active debugger keeps
            // receiving host writes.
            if (s_Active == this)
            {
                s_Active = null;
            }
            Release();
        }
    }

    /// <summary>
    /// Runs the selected text as it is: no stops, and a suspend request stops it.
    /// </summary>
    class PSEditorDebuggerS : ScriptDebuggerBase
    {
        public PSEditorDebuggerS(IMonadHostRunspace shell, PSSyntaxEditorControl control, Logger logger, BreakpointManager breakpointManager)
            : base(shell, logger, breakpointManager)
        {
        }

        protected override Pipeline CreatePipeLine()
        {
            // A syntax error is reported as stopping execution, and the null return makes Run
            // return without starting.
            if (!CheckScript(ScriptProvider.Script))
                return null;

            var pipeline = CurrentRunspace.CreatePipeline(ScriptProvider.Script, true);
            // out-default sends the results to the host.
            pipeline.Commands.Add("out-default");
            return pipeline;
        }

        protected override DebuggerResumeAction ProcessDebug(SEPosition pos)
        {
            // Every stop goes straight on, so this debugger never waits at a stop.
            return DebuggerResumeAction.Continue;
        }

        protected override void Suspend(bool bInternal)
        {
            // Here a suspend request ends the run, since this debugger has no stopped state to go
            // into.
            Stop();
        }
    }
}
