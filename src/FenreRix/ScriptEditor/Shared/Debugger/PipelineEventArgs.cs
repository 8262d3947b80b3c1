/*
 * Carries the result of a PowerShell pipeline run to event handlers: an error's message, source
 * and stack trace, its position, the script file and whether execution should stop. The
 * constructors chain, so each longer overload first sets everything the shorter one does and then
 * adds its own fields. The string setters turn null into empty, so handlers can read every string
 * without a null check.
 */
using System;
using System.Management.Automation.Runspaces;

namespace FenreRix.ScriptEditor.Shared.Debugger
{
    public class PipelineStateInfoEventArgs : EventArgs
    {
        private string _message = string.Empty;
        private string _source = string.Empty;
        private string _stackTrace = string.Empty;
        /// <summary>
        /// A value of -1 means no position is known; it stays -1 unless a constructor with line and
        /// offset arguments is used.
        /// </summary>
        private int _lineNumber = -1;
        private int _offsetInLine = -1;
        /// <summary>
        /// Defaults to true; only the overloads that take stopExecutionError can clear it.
        /// </summary>
        private bool _stopExecutionError = true;

        private string _scriptFileName = string.Empty;

        internal PipelineStateInfoEventArgs(string message, string source)
        {
            Message = message;
            Source = source;
        }

        /// <summary>
        /// Message and source are set first by the two-argument constructor, then the position is
        /// stored.
        /// </summary>
        internal PipelineStateInfoEventArgs(string message, string source, int lineNumber, int offsetInLine)
            : this(message, source)
        {
            _lineNumber = lineNumber;
            _offsetInLine = offsetInLine;
        }

        internal PipelineStateInfoEventArgs(string message, string source, int lineNumber, int offsetInLine, bool stopExecutionError)
            : this(message, source, lineNumber, offsetInLine)
        {
            _stopExecutionError = stopExecutionError;
        }

        /// <summary>
        /// The file name goes through its setter, so a null name is stored as empty.
        /// </summary>
        internal PipelineStateInfoEventArgs(string message, string source, int lineNumber, int offsetInLine, bool stopExecutionError, string scriptFileName)
            : this(message, source, lineNumber, offsetInLine, stopExecutionError)
        {
            ScriptFileName = scriptFileName;
        }

        /// <summary>
        /// If Reason is null, nothing is copied, so the strings stay empty, both positions stay -1
        /// and the stop flag stays true.
        /// </summary>
        internal PipelineStateInfoEventArgs(PipelineStateInfo pipelineStateInfo)
        {
            if (pipelineStateInfo.Reason != null)
            {
                Message = pipelineStateInfo.Reason.Message;
                Source = pipelineStateInfo.Reason.Source;
                StackTrace = pipelineStateInfo.Reason.StackTrace;
            }
        }

        public string ScriptFileName
        {
            get { return _scriptFileName; }
            // Both null and "" are stored as empty, so a caller cannot tell which one was passed.
            private set { _scriptFileName = string.IsNullOrEmpty(value) ? string.Empty : value; }
        }

        public bool StopExecutionError
        {
            get { return _stopExecutionError; }
        }

        public int LineNumber
        {
            get { return _lineNumber; }
        }

        public int OffsetInLine
        {
            get { return _offsetInLine; }
        }

        public string Message
        {
            get { return _message; }
            private set { _message = string.IsNullOrEmpty(value) ? string.Empty : value; }
        }

        public string Source
        {
            get { return _source; }
            private set { _source = string.IsNullOrEmpty(value) ? string.Empty : value; }
        }

        public string StackTrace
        {
            get { return _stackTrace; }
            private set { _stackTrace = string.IsNullOrEmpty(value) ? string.Empty : value; }
        }

        /// <summary>
        /// Empty parts still produce their line breaks, so a message "X" with no source or stack
        /// trace gives "X" followed by two blank lines.
        /// </summary>
        public override string ToString()
        {
            return Message + Environment.NewLine + Source + Environment.NewLine + StackTrace;
        }
    }

    /// <summary>
    /// Makes the five-argument constructor public; the other overloads stay internal to the
    /// assembly.
    /// </summary>
    public class SEControlPipelineStateInfoEventArgs : PipelineStateInfoEventArgs
    {
        public SEControlPipelineStateInfoEventArgs(string message, string source, int lineNumber, int offsetInLine, bool stopExecutionError)
            : base(message, source, lineNumber, offsetInLine, stopExecutionError)
        {
        }
    }
}
