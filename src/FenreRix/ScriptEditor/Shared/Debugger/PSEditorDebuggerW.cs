/*
 * Runs a script without ever pausing. Every debugger stop resumes with Continue, and a suspend
 * request stops the whole pipeline instead. The pipeline is the main script with its parameters,
 * created only if that text passes the check, with output sent to out-default.
 */
using FenreRix.Engine.Shell;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using FenreRix.Engine.Shell.Host;

namespace FenreRix.ScriptEditor.Shared.Debugger
{
	class PSEditorDebuggerW : ScriptDebuggerBase
	{
        #region Constructors(1)

        public PSEditorDebuggerW(IMonadHostRunspace shell, Logger logger, BreakpointManager breakpointManager)
            :base(shell, logger, breakpointManager)
	    {
	    }

        #endregion Constructors 

	    #region Methods(3)

        // Protected Methods (3) 

        /// <summary>
        /// Create Pipeline for target run by adding file content to reference (for position calculation).
        /// </summary>
        /// <returns></returns>
        protected override Pipeline CreatePipeLine()
        {
            string strCodeWithParams = ScriptProvider.GetMainScriptWithParam();
            // A failed check yields null, so nothing runs.
            if (!CheckScript(strCodeWithParams))
                return null;

            var pipeline = CurrentRunspace.CreatePipeline(strCodeWithParams, true);
            pipeline.Commands.Add("out-default");
            return pipeline;
        }

        protected override DebuggerResumeAction ProcessDebug(SEPosition param)
        {
            return DebuggerResumeAction.Continue;
        }

        protected override void Suspend(bool bInternal)
		{
			// Since this debugger cannot pause, suspending stops the run.
			Stop();
		}

        #endregion Methods
    }
}
