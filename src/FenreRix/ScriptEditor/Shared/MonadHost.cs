using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Host;
using FenreRix.Engine.Shell.Host;

namespace FenreRix.ScriptEditor.Shared
{
    /// <summary>
    /// MonadHost is the host-interface for the Monad engine.
    /// It contains all the properties the monad-engine wants to know about its host.
    /// </summary>
    public class MonadHost : MonadHostBase, IHostSupportsInteractiveSession
    {
        #region private member variables

        /// <summary>
        /// Returned by Name unless the hostName constructor replaces it.
        /// </summary>
        string _ScriptEditorHostName = "PowerGUIScriptEditorHost";

        #endregion

        #region constructors

        public MonadHost(MonadHostCallback callback)
            : base(callback, new MonadHostUI(callback))
        {
        }

        public MonadHost(MonadHostCallback callback, string hostName)
            : base(callback, new MonadHostUI(callback))
        {
            _ScriptEditorHostName = hostName;
        }

        /// <summary>
        /// Passes the buffer size through to the raw UI. The other constructors get the 70 x 40
        /// default from MonadHostRowUI.
        /// </summary>
        public MonadHost(MonadHostCallback callback, Size outputBufferSize)
            : base(callback, new MonadHostUI(callback, outputBufferSize))
        {
        }

        #endregion

        #region Overriden methods

        /// <summary>
        /// Overriden method causes the debugger to not get into an infinite loop.
        /// </summary>
        public override void EnterNestedPrompt()
        {
        }

        /// <summary>
        /// Keeps the debugger from getting an infinite loop closing the debugging session.
        /// </summary>
        public override void ExitNestedPrompt()
        {
        }
        #endregion

        #region public properties
        /// <summary>
        /// The name of the host.  we provide a custom name.
        /// </summary>
        public override string Name
        {
            get { return _ScriptEditorHostName; }
        }

        /// <summary>
        /// Can be set from outside but read only inside this class.
        /// </summary>
        public IDebuggerManager DebuggerManager { private get; set; }
        #endregion

        public void SetOutput(Input_Output_Window window)
        {
            // Takes effect only when RawUI is a MonadHostRowUI. Otherwise the window is silently
            // ignored.
            MonadHostRowUI userInterface = this.UI.RawUI as MonadHostRowUI;
            if (userInterface != null)
            {
                userInterface.OutputWindow = window;
            }
        }

        /// <summary>
        /// Explicit interface members forward push, pop and state to the base class implementation.
        /// </summary>
        void IHostSupportsInteractiveSession.PushRunspace(System.Management.Automation.Runspaces.Runspace runspace)
        {
            base.PushRunspace(runspace);
        }

        void IHostSupportsInteractiveSession.PopRunspace()
        {
            base.PopRunspace();
        }

        bool IHostSupportsInteractiveSession.IsRunspacePushed
        {
            get
            {
                return base.IsRunspacePushed;
            }
        }
    }
}
