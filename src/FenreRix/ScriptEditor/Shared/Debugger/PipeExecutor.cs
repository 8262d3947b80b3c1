/*
 * Runs one pipeline and blocks the caller until it ends. Start invokes the pipeline
 * asynchronously, then waits on a ManualResetEvent that ReportPipeEvent sets on Stopped,
 * Completed, Failed or Canceled. State changes and error records become PipeEventAction values
 * raised through PipeEvent, and RunspaceExtension.Nested is true while the pipeline runs. While
 * paused at a breakpoint, CreateNestedPipeline and ExecutePipeline run commands on the same
 * runspace through _nestedPipe, which Stop targets in preference to the main pipeline.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Threading;
using FenreRix.Engine.Shell;

namespace FenreRix.ScriptEditor.Shared.Debugger
{
	class PipeExecutor : IPipeExecutor, ILogging, IReportPipeEvents, IPipeEvents
	{
        #region Fields(4)

		private Pipeline _pipe;
		/// <summary>
		/// Set by CreateNestedPipeline or ExecutePipeline and cleared when execution finishes.
		/// </summary>
		private Pipeline _nestedPipe;
		/// <summary>
		/// Released by a terminal pipe event so that Start can return.
		/// </summary>
		private ManualResetEvent _wait;
	    private Logger _logger;

	    #endregion Fields 

        #region Constructors(1)

        public PipeExecutor(Pipeline pipe, Logger logger)
		{
			// Handlers are attached before Start invokes the pipeline, so no early state change is
			// missed.
			pipe.Error.DataReady += Error_DataReady;
			pipe.StateChanged += pipe_StateChanged;
			_pipe = pipe;
		    _logger = logger;
			_wait = new ManualResetEvent(false);
		}

        #endregion Constructors 

	    #region Properties(1)

	    public Logger Logger
	    {
	        get { return _logger; }
	    }

	    #endregion Properties

	    #region Methods(6)

        // Private Methods (4) 

		private void pipe_StateChanged(object sender, PipelineStateEventArgs e)
		{
		    using (Logger.LogScope())
		    {
		        try
		        {
                    switch (e.PipelineStateInfo.State)
                    {
                        case PipelineState.Running:
                            // Nested is set while running and cleared on each end state. Stopping
                            // leaves it unchanged.
                            RunspaceExtension.Nested = true;
                            ReportPipeEvent(new PipeEventAction(PipeEventType.Started));
                            break;
                        case PipelineState.Stopping:
                            ReportPipeEvent(new PipeEventAction(PipeEventType.Stopping));
                            break;
                        case PipelineState.Completed:
                            RunspaceExtension.Nested = false;
                            ReportPipeEvent(new PipeEventAction(PipeEventType.Completed));
                            break;
                        case PipelineState.Stopped:
                            RunspaceExtension.Nested = false;
                            ReportPipeEvent(new PipeEventAction(PipeEventType.Stopped));
                            break;
                        case PipelineState.Failed:
                            RunspaceExtension.Nested = false;

                                // The failure reason is checked in order. A
                                // PipelineStoppedException reports Stopped. An inner
                                // PromptingException reports Canceled. Otherwise the reason is
                                // reported as Failed.
                                if (_pipe.PipelineStateInfo.Reason is PipelineStoppedException)
                                {
                                    ReportPipeEvent(new PipeEventAction(PipeEventType.Stopped));
                                }
                                else if (_pipe.PipelineStateInfo.Reason.InnerException is System.Management.Automation.Host.PromptingException)
                                {
                                    ReportPipeEvent(new PipeEventAction(PipeEventType.Canceled));
                                }
                                else
                                {
                                    var runtimeException = _pipe.PipelineStateInfo.Reason as RuntimeException;
                                    if (runtimeException != null)
                                    {
                                        ReportPipeEvent(new PipeEventAction(PipeEventType.Failed, runtimeException));
                                    }
                                    else if (_pipe.PipelineStateInfo.Reason != null)
                                    {
                                        ReportPipeEvent(new PipeEventAction(PipeEventType.Failed, _pipe.PipelineStateInfo.Reason));
                                    }
                                }

                            break;
                    }
		        }
		        catch (Exception ex)
		        {
		            Logger.LogError(ex);
		        }
		    }
		}

		private void Error_DataReady(object sender, EventArgs e)
		{
            using (Logger.LogScope())
            {
                // The sender is the pipeline's error reader. Once it is at end of pipeline,
                // nothing is read.
                PipelineReader<Object> res = (PipelineReader<Object>)sender;

                if (res.EndOfPipeline)
                    return;

                // Each notification reads a single object.
                PSObject data = (PSObject)res.Read();

                // Returned a real exception, so handle it
                if (data != null)
                {
                    data.AsMonadObject();

                    // Only objects with an InvocationInfo property are reported. They carry the
                    // exception and invocation info when the Exception property holds an
                    // Exception; otherwise the Error event is bare.
                    if (data.Properties["InvocationInfo"] != null)
                    {
                        if (data.Properties["Exception"].Value is Exception)
                        {
                            var exception = (Exception)data.Properties["Exception"].Value;

                            var info = (InvocationInfo)data.Properties["InvocationInfo"].Value;

                            ReportPipeEvent(new PipeEventAction(PipeEventType.Error, exception, info));
                        }
                        else
                        {
                            ReportPipeEvent(new PipeEventAction(PipeEventType.Error));
                        }
                    }
                }
            }
		}
		
        public void ReportPipeEvent(PipeEventAction e)
        {
            // Terminal kinds release Start's wait before subscribers run. Started, Stopping and
            // Error do not release it.
            switch (e.PipeEventType)
            {
                case PipeEventType.Stopped:
                case PipeEventType.Completed:
                case PipeEventType.Failed:
                case PipeEventType.Canceled:
                    _wait.Set();
                    break;
            }
            if (PipeEvent != null)
                PipeEvent(e);
        }

		public void Start()
		{
            using (Logger.LogScope())
            {
                try
                {
                    // Resetting first keeps a signal left from an earlier run from ending the wait
                    // at once. Closing input keeps the pipeline from waiting for input.
                    _wait.Reset();
                    _pipe.Input.Close();
                    _pipe.InvokeAsync();
                    // Blocks the calling thread, the PipelineProcessor worker, until a terminal
                    // event arrives.
                    _wait.WaitOne();
                }
                catch (Exception ex)
                {
                    // If invoking throws, the pipeline is asked to stop and a Failed event is
                    // raised, which also releases the wait.
                    _pipe.StopAsync();
                    ReportPipeEvent(new PipeEventAction(PipeEventType.Failed, ex));
                }
            }
		}

        public void Stop()
        {
            using (Logger.LogScope())
            {
                // While a nested pipeline runs, such as a command at a breakpoint, only that
                // pipeline is stopped and the main one stays paused. The field is read once, as
                // ExecutePipeline clears it on another thread.
                Pipeline nestedPipe = _nestedPipe;
                if (nestedPipe == null)
                    _pipe.StopAsync();
                else
                    nestedPipe.StopAsync();
            }
        }

        public Pipeline CreateNestedPipeline(string scriptNested)
        {
            using (Logger.LogScope())
            {
                // The nested pipeline runs on the main pipeline's runspace and is stored at once,
                // so Stop reaches it even before ExecutePipeline runs it.
                _nestedPipe = _pipe.Runspace.CreateNestedPipeline(scriptNested, true);
                _nestedPipe.Commands[0].MergeMyResults(PipelineResultTypes.Error, PipelineResultTypes.Output);
                _nestedPipe.Commands.Add("out-default");
                return _nestedPipe;
            }
        }

        public ICollection<PSObject> ExecutePipeline(Pipeline pipeline)
        {
            using (Logger.LogScope())
            {
                ICollection<PSObject> retCollection = null;
                _nestedPipe = pipeline;
                try
                {
                    // Invoke blocks until the nested command ends. Its exceptions are raised as
                    // Error events, which never release the main wait.
                    retCollection = _nestedPipe.Invoke();
                }
                catch (Exception ex)
                {
                    ReportPipeEvent(new PipeEventAction(PipeEventType.Error, ex));
                }
                finally
                {
                    // Whatever pipeline was passed in is disposed here and the field cleared, so
                    // Stop falls back to the main pipeline.
                    _nestedPipe.Dispose();
                    _nestedPipe = null;
                }
                return retCollection;
            }
		}

	    #endregion Methods 

        #region Events(1)

        public event PipeEvent PipeEvent;
        #endregion Events

        public void Dispose()
        {
            // Only a pipeline still in the Running state is asked to stop.
            if (_pipe != null && _pipe.PipelineStateInfo.State == PipelineState.Running)
                _pipe.StopAsync();
        }
    }
}
