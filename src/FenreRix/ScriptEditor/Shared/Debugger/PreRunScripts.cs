/*
 * Collects script lines to run before the main script, together with the files they come from.
 * AddScript appends both and skips a null file list; Clear empties both.
 */
using System.Collections.Generic;

namespace FenreRix.ScriptEditor.Shared.Debugger
{
    class PreRunScripts
    {
        internal PreRunScripts()
        {
            Scripts = new List<string>();
            ExceptionFiles = new List<string>();
        }

        internal List<string> Scripts { get; private set; }
        internal List<string> ExceptionFiles { get; private set; }

        internal void AddScript(IEnumerable<string> scripts, IEnumerable<string> exceptions)
        {
            Scripts.AddRange(scripts);
            if (exceptions != null)
                ExceptionFiles.AddRange(exceptions);
        }

        internal void Clear()
        {
            Scripts.Clear();
            ExceptionFiles.Clear();
        }
    }
}
