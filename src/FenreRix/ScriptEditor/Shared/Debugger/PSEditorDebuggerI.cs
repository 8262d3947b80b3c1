/*
 * Runs the script provider's plain script text instead of the main script with parameters, and
 * hands its base a null editor control. It merges the first command's errors into its output and
 * sends everything to out-default.
 */
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using FenreRix.Engine.Shell.Host;

namespace FenreRix.ScriptEditor.Shared.Debugger
{
    class PSEditorDebuggerI: PSEditorDebuggerP
    {
        public PSEditorDebuggerI(IMonadHostRunspace shell, Logger logger, BreakpointManager breakpointManager)
            :base(shell, null, logger, breakpointManager)
        {
        }

        /// <summary>
        /// Create Pipeline for target run by adding file content to reference (for position calculation).
        /// </summary>
        /// <returns></returns>
        protected override Pipeline CreatePipeLine()
        {
            Pipeline pipeline = CurrentRunspace.CreatePipeline(ScriptProvider.Script, true);
            // Errors join the output stream so that out-default shows them interleaved with the
            // normal results.
            pipeline.Commands[0].MergeMyResults(PipelineResultTypes.Error, PipelineResultTypes.Output);
            pipeline.Commands.Add("out-default");
            return pipeline;
        }
    }
}
