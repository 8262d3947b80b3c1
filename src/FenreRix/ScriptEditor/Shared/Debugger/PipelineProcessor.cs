/*
 * Runs each pipeline on a new background thread named PipelineProcessor, which uses the caller's
 * UI culture. The worker locks the pipeline's runspace, polls every 100 ms until the runspace has
 * no running pipeline, then hands the pipeline to a new PipeExecutor and forwards its events
 * through PipeEvent. Stop, CreateNestedPipeline and ExecutePipeline go to the most recent
 * executor, and do nothing or return null before one exists.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Threading;

namespace FenreRix.ScriptEditor.Shared.Debugger
{
	class PipelineProcessor : IReportPipeEvents, IPipelineProcessor, ILogging, IPipeEvents
	{
        #region Fields(3)

	    private Logger _logger;
        private PipeExecutor _pipeExec;
		private Thread _worker;

	    #endregion Fields 

        #region Constructors(1)

	    internal PipelineProcessor(Logger logger)
	    {
	        _logger = logger;
	    }

        #endregion Constructors 

	    #region Properties(1)

	    public Logger Logger
	    {
	        get { return _logger; }
	    }

	    #endregion Properties

	    #region Methods(8)

        // Private Methods (6) 

		private void DoPipeline(object pipe)
		{
            // Locking on the runspace serializes pipelines started for the same runspace by this
            // processor. (Its Version is one object shared by every runspace.)
            lock (((Pipeline)pipe).Runspace)
            {
                // Waits for any pipeline already running in the runspace, such as one started
                // elsewhere, to finish.
                WaitRunspaceRelease(((Pipeline)pipe).Runspace);

			    try
			    {
				    _pipeExec = new PipeExecutor((Pipeline) pipe, _logger);
				    _pipeExec.PipeEvent += _pipeExec_PipeEvent;
				    _pipeExec.Start();
			    }
			    catch (ThreadAbortException)
			    {
				    // ignore this exception, may occur if program is terminated
			    }		
                catch (Exception ex)
                {
                    // Any other exception becomes a Failed event; ThreadAbortException is
                    // swallowed.
                    ReportPipeEvent(new PipeEventAction(PipeEventType.Failed, ex));
                }

	        }
		}

		private void _pipeExec_PipeEvent(PipeEventAction e)
		{
			ReportPipeEvent(e);
		}

        static void WaitRunspaceRelease(Runspace rs)
        {
            while (DoConcurrentCheck(rs))
            {
                Thread.Sleep(100);
            }
        }

        static bool DoConcurrentCheck(Runspace rs)
        {
            return (GetCurrentlyRunningPipeline(rs) != null);
        }

        static Pipeline GetCurrentlyRunningPipeline(Runspace rs)
        {
            InternalBinder binder = new InternalBinder(rs);
            // The runspace's GetCurrentlyRunningPipeline method is called by name through
            // InternalBinder; null means the runspace is free.
            return (Pipeline)binder.InvokeMethod(new InvokeMethodParameter("GetCurrentlyRunningPipeline"));
        }

        public void Start(Pipeline pipe)
		{
			// Start returns at once; the outcome is known only from PipeEvent. Each call replaces
			// _worker, and its worker later replaces _pipeExec.
			_worker = new Thread(DoPipeline);
			_worker.Name = "PipelineProcessor";
			_worker.CurrentUICulture = Thread.CurrentThread.CurrentUICulture;
			_worker.Start(pipe);
		}

        public void Stop()
        {
            if (_pipeExec != null)
                _pipeExec.Stop();
        }

        public Pipeline CreateNestedPipeline(string nestedCommandText)
        {
            return _pipeExec != null ? _pipeExec.CreateNestedPipeline(nestedCommandText) : null;
        }

        public ICollection<PSObject> ExecutePipeline(Pipeline pipeline)
        {
            return _pipeExec != null ? _pipeExec.ExecutePipeline(pipeline) : null;
        }

        #endregion Methods

        #region Events(2)
        
        public event PipeEvent PipeEvent;

        public event PipeEvent NestedPipeEvent;

        #endregion Events

	    public void ReportPipeEvent(PipeEventAction e)
	    {
	        if (PipeEvent != null)
	            PipeEvent(e);
	    }
	}
}
