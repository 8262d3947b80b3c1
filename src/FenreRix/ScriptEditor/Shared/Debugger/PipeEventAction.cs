/*
 * The value raised through PipeEvent by PipeExecutor and PipelineProcessor. It carries the event
 * kind and, for errors and failures, the exception; error records also supply their
 * InvocationInfo. PipeAction starts at Continue and is the only settable member.
 */
using System;
using System.Management.Automation;

namespace FenreRix.ScriptEditor.Shared.Debugger
{
    class PipeEventAction
    {
        #region Fields(4)

        private PipeAction _pipeAction = PipeAction.Continue;
        private PipeEventType _pipeEventType;
	    private Exception _exception;
	    private InvocationInfo _info;

	    #endregion Fields 

        #region Constructors(3)

	    public PipeEventAction(PipeEventType pipeEventType)
        {
            _pipeEventType = pipeEventType;
            
            _exception = null;
        }

        /// <summary>
        /// Constructors chain, each adding one field on top of the shorter one.
        /// </summary>
        public PipeEventAction(PipeEventType pipeEventType, Exception e):
            this(pipeEventType)
        {
            _exception = e;
        }

        public PipeEventAction(PipeEventType pipeEventType, Exception e, InvocationInfo info):
            this(pipeEventType, e)
        {
            _info = info;
        }

        #endregion Constructors 

	    #region Properties(4)

	    internal PipeEventType PipeEventType
	    {
	        get { return _pipeEventType; }
	    }

        internal PipeAction PipeAction
        {
            get { return _pipeAction; }
            set { _pipeAction = value; }
        }

        internal Exception Exception
        {
            get { return _exception; }
        }

        internal InvocationInfo InvocationInfo
        {
            get { return _info; }
        }

	    #endregion Properties
    }
}
