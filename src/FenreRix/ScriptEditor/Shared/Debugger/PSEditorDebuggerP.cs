/*
 * Connects runspace DebuggerStop events to the script editor. Each stop is first classified by
 * BreakPointAnalizer. Internal stops are ignored. A real breakpoint brings the script's tab
 * forward and blocks in ProcessDebug until the user resumes. A skipped breakpoint steps into, and
 * any other stop reuses the previous user answer. Whatever is decided is written back to the event
 * args as the resume action. The handler is subscribed in the constructor and removed by
 * DetachDebug, which Dispose calls. Pre-run scripts are inserted ahead of the main command before
 * it runs.
 */
using System;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Windows.Forms;
using ActiproSoftware.SyntaxEditor;
using FenreRix.Engine.Shell.Host;

namespace FenreRix.ScriptEditor.Shared.Debugger
{
	class PSEditorDebuggerP : ScriptDebuggerBase
	{
        #region Fields(2)

	    /// <summary>
	    /// The editor showing the current stop; SwitchTab replaces it when the stop lands in
	    /// another file.
	    /// </summary>
	    private PSSyntaxEditorControl _control;
        /// <summary>
        /// Holds per-stop state, set from the event args and from the current editor, plus the
        /// resume action that is handed back to the runspace.
        /// </summary>
        private BreakPointAnalizer BreakPointAnalizer;

	    #endregion Fields 

        #region Constructors(1)

        public PSEditorDebuggerP(IMonadHostRunspace shell, PSSyntaxEditorControl control, Logger logger, BreakpointManager breakpointManager)
            :base(shell, logger, breakpointManager)
	    {
	        using (Logger.LogScope())
	        {
	            _control = control;
	            BreakPointAnalizer = new BreakPointAnalizer(_control, BreakpointManager);
	            // Stays subscribed until DetachDebug removes it, so every stop in the runspace
	            // reaches this instance until it is disposed.
	            _shell.Runspace_DebuggerStop += DebuggerStopDelegate;
	        }
	    }

        #endregion Constructors 

	    #region Methods(8to9)
        
        // Protected Methods (4to5) 

	    protected override void DetachDebug()
	    {
	        _shell.Runspace_DebuggerStop -= DebuggerStopDelegate;
	    }

	    protected override void Dispose(bool bDispose)
	    {
	        // The handler is detached before the base releases its resources, so no stop arrives
	        // during teardown.
	        DetachDebug();
            base.Dispose(bDispose);
	    }
        /// <summary>
        /// Handles DebuggerStop event of Runspace
        /// </summary>
        /// <param name="args">Event arguments</param>
        public void DebuggerStopDelegate(object sender, DebuggerStopEventArgs args)
        {
            using (Logger.LogScope())
            {
                try
                {
                    // Must run first, because every later analyzer query reads the state it builds
                    // from these args.
                    BreakPointAnalizer.Initialize(args);
                    // Internal stops leave args.ResumeAction as the runspace set it.
                    if (BreakPointAnalizer.IsInternalDebug())
                        return;

                    // With BreakExecutingForExecuteCommand set, no tab is switched and no position
                    // is reported. The thread still waits in ProcessDebug, then always continues,
                    // whatever step the user picked.
                    if (!DebuggerSettings.BreakExecutingForExecuteCommand)
                    {
                        // Switching tabs also re-points the analyzer at that editor, so the
                        // position taken below refers to the file that hit the stop.
                        SwitchTab(new SelectFileArgs(args.InvocationInfo.ScriptName, true));
                        if (BreakPointAnalizer.NeedSuspend())
                        {
                            // The old answer is dropped, the thread blocks until the user resumes,
                            // and the returned step mode may then be changed when the same line
                            // holds other breakpoints.
                            BreakPointAnalizer.ForgetUserAnswer();
                            BreakPointAnalizer.ResumeAction = ProcessDebug(BreakPointAnalizer.GetPosition());
                            BreakPointAnalizer.CorrectResumeIfLineContainsOtherBreakpoints();
                        }
                        else if (BreakPointAnalizer.IsSkipBreakPoint())
                            BreakPointAnalizer.ResumeAction = DebuggerResumeAction.StepInto;
                        else
                            BreakPointAnalizer.RestoreUserAnswer();
                        args.ResumeAction = BreakPointAnalizer.ResumeAction;
                    }
                    else
                    {
                        ProcessDebug(null);
                        args.ResumeAction = DebuggerResumeAction.Continue;
                    }
                }
                catch (ActionPreferenceStopException)
                {
                    var i = args.InvocationInfo;
                    args.ResumeAction = DebuggerResumeAction.Stop;
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex);
                }
            }
        }

	    protected override PSSyntaxEditorControl SwitchTab(SelectFileArgs args)
	    {
	        // The base returns null when it cannot select the file; the current editor and
	        // analyzer are then kept.
	        PSSyntaxEditorControl ctrl = base.SwitchTab(args);
	        if (ctrl != null) {
	            _control = ctrl;
                BreakPointAnalizer.Initialize(ctrl);
	        }
	        return ctrl;
	    }

        /// <summary>
        /// Create Pipeline for target run by adding file content to reference (for position calculation).
        /// </summary>
        /// <returns></returns>
        protected override Pipeline CreatePipeLine()
        {
            using (Logger.LogScope())
            {
                try
                {
                    // A failed check of the text with parameters means no pipeline is created. The
                    // bare script is also checked, with false, but that result does not block the
                    // run.
                    string strCodeWithParams = ScriptProvider.GetMainScriptWithParam();
                    if (!CheckScript(strCodeWithParams))
                        return null;

                    CheckScript(ScriptProvider.Script, false);

                    (PSHost.UI as MonadHostUI).CurrentScript = strCodeWithParams;

                    var pipeline = CurrentRunspace.CreatePipeline(strCodeWithParams, true);
                    pipeline.Commands.Add("out-default");
                    return pipeline;
                }
                catch (Exception ex)
                {
                    // Any exception is logged and ends in null, the same result as a failed check.
                    Logger.LogError(ex);
                }
                return null;
            }
        }
        
        protected override DebuggerResumeAction ProcessDebug(SEPosition pos)
        {
            using (Logger.LogScope())
            {
                try
                {
                    // A stop while a command is already executing at a breakpoint throws
                    // ArgumentOutOfRangeException. This falls to the general catch below, which
                    // logs it and returns the current _stepMode.
                    if (_currentState == ShellExecutingState.ExecutingInBreakPoint)
                        throw new ArgumentOutOfRangeException(); // close to RuntimeException to show error instead of exception :-)

                    // A stop already requested turns into ActionPreferenceStopException, which
                    // DebuggerStopDelegate maps to DebuggerResumeAction.Stop.
                    if (_pipeIsStopping)
                        throw new ActionPreferenceStopException();

                    // Step mode defaults to StepInto and the wait handle is reset before the state
                    // becomes InBreakPoint. Whatever _stepMode holds when Wait returns is the
                    // answer given to the runspace.
                    _stepMode = DebuggerResumeAction.StepInto;
                    ResetWait();
                    _currentState = ShellExecutingState.InBreakPoint;

                    TypedEventArgs<SEPosition> args = null;
                    if (!DebuggerSettings.BreakExecutingForExecuteCommand)
                    {
                        args = new TypedEventArgs<SEPosition>(pos);
                        ReportScriptSuspended(args);
                    }

                    // Blocks the thread that raised DebuggerStop until the base releases the wait.
                    Wait();

                    // Checked again because a stop can be requested while waiting.
                    if (_pipeIsStopping)
                        throw new ActionPreferenceStopException();

                    // Resumed is reported only when suspended was reported, so the two stay
                    // paired.
                    if (args != null)
                        ReportScriptResumed(args);

                    _currentState = ShellExecutingState.Executing;
                    return _stepMode;
                }
                catch (ActionPreferenceStopException e)
                {
                    // Stop and runtime exceptions are rethrown to the caller; any other exception
                    // is logged and the current step mode returned.
                    throw e;
                }
                catch (RuntimeException e)
                {
                    throw e;
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex);
                }
                return _stepMode;
            }
        }

		public override void SetInitialPSBreakPoint()
		{
            // Without an editor or document, no initial breakpoint is set.
            if (_control == null || _control.Document == null)
                return;

            // Set breakpoint at first line findable
			for (int i = 0; i < _control.Document.Lines.Count; i++)
            {
                if (PSSyntaxEditorScriptPreprocessor.IsLineBreakPointAllowed(_control.Document, i))
				{
                    BreakpointManager.SetInitialPSBreakPoint(_control, ScriptProvider.ScriptName, i + 1);
					break;
				}
			}
		}

        protected override void AdjustPipelineScripts(Pipeline pipe)
        {
            // Each pre-run script is inserted ahead of the main command as script text outside a
            // local scope, followed by an Out-Default that merges earlier unclaimed output and
            // errors. Scripts A and B before main M give A, Out-Default, B, Out-Default, M,
            // out-default.
            int index = 0;
            foreach (var strScript in PreRunScripts.Scripts)
            {
                pipe.Commands.Insert(index, new Command(strScript, true, false));
                pipe.Commands.Insert(index + 1, new Command("Out-Default", false));
                pipe.Commands[index + 1].MergeUnclaimedPreviousCommandResults = PipelineResultTypes.Output | PipelineResultTypes.Error;
                index += 2;
            }
            // Empty paths are dropped. The Where query is deferred, so the analyzer sees the
            // list's contents at the time it enumerates, not at this call.
            BreakPointAnalizer.ExceptionFilePaths = PreRunScripts.ExceptionFiles.Where(x => !string.IsNullOrEmpty(x));
        }

	    protected override void Resume(bool bInternal)
	    {
	        base.Resume(bInternal);
            // After the base resumes, the analyzer records a continue answer for stops that reuse
            // the previous one.
            BreakPointAnalizer.SetContinueUserAnswer();
	    }

        /// <summary>
        /// Nothing is released here.
        /// </summary>
        protected override void Release()
		{
		}
        #endregion Methods
    }
}
