using System.Windows.Forms;
using System.Management.Automation.Runspaces;
using System.Management.Automation;

namespace FenreRix.ScriptEditor.Shared.Debugger
{
    /// <summary>
    /// Gives access to the logger
    /// </summary>
    internal interface ILogging
    {
        /// <summary>
        /// Both IPipeExecutor and IPipelineProcessor inherit this, so each exposes a Logger.
        /// </summary>
        Logger Logger { get; }
    }

    /// <summary>
    /// Some events rised to signal that part of script was executed
    /// </summary>
    internal interface IPipeEvents
    {
        /// <summary>
        /// Event signaling that chunk of external script executed
        /// </summary>
        event PipeEvent PipeEvent;
    }
}
