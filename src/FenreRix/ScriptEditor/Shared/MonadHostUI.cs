/*
 * Host user interface for the script editor; each constructor creates a MonadHostRowUI with the
 * same callback, using either the default buffer size or the given one. Debug lines that echo the
 * editor's own catch-all breakpoint command are dropped. ReadLine is answered through a one-field
 * Prompt.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Host;
using System.Text.RegularExpressions;

using FenreRix.Engine.Shell.Host;

namespace FenreRix.ScriptEditor.Shared
{
    /// <summary>
    /// MonadHostUserInterface is the host-interface to the UI.
    /// All functionality that will manipulate the UI is called from one of its APIs.
    /// Currently we have stubbed out only the Write and Prompt functionality.
    /// </summary>
    internal class MonadHostUI : MonadHostUIBase
    {
        #region Editor
        private PSSyntaxEditorControl _editor;
        public PSSyntaxEditorControl Editor
        { get { return _editor; } set { _editor = value; } }
        #endregion

        #region CurrentScript
        private string _strCurrentScript;
        public string CurrentScript { set { _strCurrentScript = value; } }
        #endregion

        /// <summary>
        /// Matches the debug echo of a Set-PSBreakpoint command with a wildcard command and an
        /// action that breaks when DebuggerSettings.BreakExecuting is true; IsMatch finds it
        /// anywhere in the line.
        /// </summary>
        private string _internalDebugStringMatch = @"\s*1\+ Microsoft\.PowerShell\.Utility\\Set-PSBreakpoint -Command '\*' -Action { if <<<<  \(\[FenreRix.ScriptEditor.DebuggerSettings\]::BreakExecuting -eq \$true\) \{ break; \} \};";

        public MonadHostUI(MonadHostCallback callback) : base(callback, new MonadHostRowUI(callback))
        {
        }

        public MonadHostUI(MonadHostCallback callback, Size outputBufferSize) : base(callback, new MonadHostRowUI(callback, outputBufferSize))
        {
        }

        public override void WriteDebugLine(string value)
        {
            if (!Regex.IsMatch(value, _internalDebugStringMatch))
            {
                _InternalWriteLine(HostWriteTypeEnum.Debug, value);
            }
        }

        public override string ReadLine()
        {
            // Stays null if Prompt returns null, has no entry for the field, or holds a null
            // value; otherwise the value's ToString is returned.
            string result = null; ;
            // The resource string names the single field and is also the key looked up in the
            // answer.
            string prompt = Properties.Resources.Value;
            Collection<FieldDescription> descriptions = new Collection<FieldDescription>();
            descriptions.Add(new FieldDescription(prompt));
            Dictionary<string, PSObject> input = Prompt(string.Empty, string.Empty, descriptions);
            if (input != null && input.ContainsKey(prompt))
            {
                PSObject response = input[prompt];
                result = response == null ? null : response.ToString();
            }
            return result;
        }
    }
}
