/*
 * Extends MonadShell so that, while a long task runs, it processes pending Windows Forms messages.
 * The public constructor takes a host callback, and the protected one lets subclasses supply a
 * host along with the format-command flag.
 */
using System.Management.Automation.Host;
using System.Windows.Forms;
using FenreRix.Engine.Shell;
using FenreRix.Engine.Shell.Host;
using FenreRix.Interfaces;
using FenreRix.ScriptEditor.Commands;

namespace FenreRix.ScriptEditor.Shared
{
    public class MonadShellWithCallbackSupport : MonadShell
    {
        public MonadShellWithCallbackSupport(MonadHostCallback callback)
            : base(callback)
        {
        }

        protected MonadShellWithCallbackSupport(MonadHostBase pHost, bool bFormatCommand)
            : base(pHost, bFormatCommand)
        {
        }

        protected override void ProcessLongTaskEvents()
        {
            // Application.DoEvents handles pending window messages on the calling thread, so UI
            // events such as clicks can run inside this call before the task finishes.
            Application.DoEvents();
        }
    }
}
