using System;
using System.Windows.Forms;
using ActiproSoftware.UIStudio.Dock;

namespace FenreRix.SDK
{
    /// <summary>
    /// Represents the base class of the windows in the environment including tool and document windows.
    /// </summary>
    public abstract class Window<OriginalWindowClass> where OriginalWindowClass : TabbedMdiWindow
    {
        /// <summary>
        /// Gets the original window associated with this instance.
        /// </summary>
        protected internal OriginalWindowClass OriginalWindow { get; private set; }

        /// <summary>
        /// Wraps the window and keeps this wrapper in its Tag, so the window gets one wrapper.
        /// </summary>
        protected Window(OriginalWindowClass orgWin)
        {
            OriginalWindow = orgWin;
            orgWin.Tag = this;
        }

        /// <summary>
        /// Parts this wrapper from its window, which is no longer valid for it; returns the window.
        /// </summary>
        protected OriginalWindowClass Detach()
        {
            OriginalWindowClass orgWin = OriginalWindow;
            orgWin.Tag = null;
            OriginalWindow = null;
            return orgWin;
        }

        /// <summary>
        /// Checks whether the window this window object wraps is still valid and can be used to perform actions.
        /// </summary>
        protected void CheckWindowValid()
        {
            // OriginalWindow is null once the wrapped window is no longer valid, so every action
            // checks first.
            if (OriginalWindow == null)
            {
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Closes a Window instance.
        /// </summary>
        protected void Close()
        {
            CheckWindowValid();
            // Closing is marshalled to the UI thread because it changes docking controls.
            SDK.Invoke(OriginalWindow.Close);
        }

        protected
        delegate object CreateInvoker(ScriptEditor sdkRootObject);

        delegate object Invoker();
    }
}
