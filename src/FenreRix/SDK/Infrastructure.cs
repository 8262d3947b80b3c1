/*
 * Holds the wrapper base for SDK objects and a helper that runs a delegate on a separate thread
 * while the calling thread keeps pumping window messages until that thread ends.
 */
using System;
using System.Management.Automation.Runspaces;
using System.Windows.Forms;
using FenreRix.Engine.Shell;
using FenreRix.ScriptEditor;
using System.Management.Automation;
using System.Threading;

namespace FenreRix.SDK
{
    /// <summary>
    /// Base class for SDK objects that wrap an original script editor object.
    /// </summary>
    /// <typeparam name="OriginalObj">Type of the wrapped object.</typeparam>
    public class BoundObjectBase<OriginalObj>
    {
        /// <summary>
        /// The wrapped original object.
        /// </summary>
        protected internal readonly OriginalObj OriginalObject;

        internal BoundObjectBase(OriginalObj obj)
        {
            OriginalObject = obj;
        }
    }

    internal class MethodSyncExecuter
    {
        private readonly MethodInvoker _action;

        public MethodSyncExecuter(MethodInvoker action)
        {
            _action = action;
        }

        void BeginExecute()
        {
            MonadShell.CreateDefaultRunspace(false);
            // Disposes the worker thread's default runspace once the action returns or throws.
            using (Runspace.DefaultRunspace)
            {
                _action();
            }
        }

        internal void Execute()
        {
            Thread thread = new Thread(BeginExecute);
            thread.SetApartmentState(MonadShell.DefaultApartmentState);
            thread.Start();
            // Blocks the caller, polling every 100 ms and calling Application.DoEvents so the UI
            // keeps handling messages. Execute can return up to about 100 ms after the action
            // finishes.
            while (thread.IsAlive)
            {
                Application.DoEvents();
                Thread.Sleep(100);
            }
        }
    }
}
