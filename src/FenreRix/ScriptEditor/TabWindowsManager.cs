/*
 * Tab selection and closing on the dock manager are re-raised as events that carry only what
 * callers need, and tabs handed to Add are activated and then announced. The events start with
 * empty delegates, so they can be raised without a null check.
 */
using System;
using ActiproSoftware.UIStudio.Dock;

namespace FenreRix.ScriptEditor
{
    /// <summary>
    /// The main window's dock manager as the SDK sees it, with its tab events.
    /// </summary>
    public class TabWindowsManager : ITabWindowsManager
    {
        private readonly DockManager _dockManager;

        public TabWindowsManager(DockManager dockManager)
        {
            _dockManager = dockManager;
            // Only the window is passed on, not the dock event's data.
            _dockManager.ActiveDocumentWindowChanged += (sender, e) => SelectedTabbedMdiWindowChangedEventHandler(e.TabbedMdiWindow);
            _dockManager.WindowClosed += (sender, e) => TabbedMdiWindowClosedEventHandler(e);
        }

        public event Action<TabbedMdiWindow> SelectedTabbedMdiWindowChangedEventHandler = delegate { };

        public event Action<TabbedMdiWindowEventArgs> TabbedMdiWindowClosedEventHandler = delegate { };

        public event Action<TabWindow> NewTabAddedEventHandler = delegate { };

        public DocumentWindowCollection DocumentWindows()
        {
            return _dockManager.DocumentWindows;
        }

        public ToolWindowCollection ToolWindows()
        {
            return _dockManager.ToolWindows;
        }

        public TabWindow ActiveDocumentWindow
        {
            // Null when no document is active or the active one is not a TabWindow.
            get { return _dockManager.ActiveDocumentWindow as TabWindow; }
        }

        /// <summary>
        /// Shows the new tab and tells of it.
        /// </summary>
        public void Add(TabWindow tab)
        {
            tab.Activate();
            // Raised after Activate, so handlers see the tab already activated.
            NewTabAddedEventHandler(tab);
        }
    }
}
