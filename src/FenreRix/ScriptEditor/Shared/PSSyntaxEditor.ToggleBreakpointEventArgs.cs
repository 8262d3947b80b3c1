/*
 * Event data asking for a breakpoint to be toggled in the given editor at an offset, with a flag
 * to choose the simpler algorithm.
 */
using System;
using ActiproSoftware.SyntaxEditor;


namespace FenreRix.ScriptEditor.Shared
{
    public class ToggleBreakpointEventArgs : EventArgs
    {
        /// <summary>
        /// The fields are protected so derived classes can change them, while outside code can only
        /// read them through the properties.
        /// </summary>
        protected PSSyntaxEditorControl m_editor;
        protected int m_offset;
        protected bool m_simpleAlgorithm;

        public ToggleBreakpointEventArgs(PSSyntaxEditorControl editor, int offset, bool simpleAlgorithm)
        {
            m_editor = editor;
            m_offset = offset;
            m_simpleAlgorithm = simpleAlgorithm;
        }

        public PSSyntaxEditorControl Editor => m_editor;

        public int Offset => m_offset;

        public bool SimpleAlgorithm => m_simpleAlgorithm;
    }
}
