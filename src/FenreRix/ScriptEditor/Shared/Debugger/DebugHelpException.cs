using System.Management.Automation;

namespace FenreRix.ScriptEditor.Shared.Debugger
{
    /// <summary>
    /// Generic exception to store any errors encounted while trying to parse debug metadata
    /// </summary>
    public class DebugHelpException : RuntimeException
    {
        /// <summary>
        /// Initializes a new instance of the DebugHelpException class
        /// </summary>
        public DebugHelpException()
            : base()
        {
        }
    }
}
