/*
 * Work queue whose constructor enqueues creating the default shell runspace ahead of any caller's
 * task; Abort stops its worker.
 */
using FenreRix.Engine;
using FenreRix.Engine.Shell;

namespace FenreRix.ScriptEditor.Shared
{
    public class PropertiesQueue : ProducerConsumerQueue
    {
        public PropertiesQueue()
            : base()
        {
            this.EnqueueTask(delegate { MonadShell.CreateDefaultRunspace(false); });
        }

        public void Abort()
        {
            this.worker.Abort();
        }

    }
}
