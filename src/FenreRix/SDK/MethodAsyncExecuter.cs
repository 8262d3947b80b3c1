/*
 * Runs an action on a thread-pool thread inside a newly created default runspace, while the
 * calling thread pumps Windows Forms messages every 100 ms until a volatile flag is set, then
 * rethrows any captured exception with its original stack trace.
 */
using System;
using System.Management.Automation.Runspaces;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using FenreRix.Engine.Shell;

namespace FenreRix.SDK {
    internal class MethodAsyncExecuter
    {
        private readonly MethodInvoker _action;
        private volatile bool _finished;
        /// <summary>
        /// What the action threw, thrown again on the waiting thread.
        /// </summary>
        private ExceptionDispatchInfo _error;
        public MethodAsyncExecuter(MethodInvoker action)
        {
            _finished = false;
            _action = action;
        }

        private void BeginExecute()
        {
            MonadShell.CreateDefaultRunspace(false);
            using (Runspace.DefaultRunspace)
            {
                try
                {
                    _action();
                }
                catch (Exception ex)
                {
                    _error = ExceptionDispatchInfo.Capture(ex);
                }
                // Reached whether or not the action threw, and after _error is stored, so the
                // waiting thread never misses an error.
                EndExecute();
            }
        }

        private void EndExecute()
        {
            _finished = true;
        }

        internal void Execute()
        {
            // Each instance runs once; calling again after completion throws.
            if (_finished) { throw new InvalidOperationException(); }
            ThreadPool.QueueUserWorkItem(s => BeginExecute());
            while (!_finished)
            {
                Application.DoEvents();
                Thread.Sleep(100);
            }
            if (_error != null) { _error.Throw(); }
        }
    }
}
