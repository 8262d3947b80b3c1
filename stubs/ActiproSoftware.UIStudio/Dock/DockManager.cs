// Stand-in for the commercial docking controls (the dock manager), written from the project's callers.
using System;
using System.Collections.ObjectModel;
using System.Windows.Forms;

namespace ActiproSoftware.UIStudio.Dock
{
    /// <summary>
    /// The document and tool windows of one form. A host attaches it with
    /// <c>new DockManager(form)</c>, before or after its BarManager: it fills the rest of the form,
    /// documents as tabs above and tool windows as tabs in a pane below, shown while any tool
    /// window is open. Windows are made with <c>new DocumentWindow(dockManager, key, text)</c> and
    /// <c>new ToolWindow(dockManager, key, text)</c>, their content is put in their Controls, and
    /// Activate shows them.
    /// </summary>
    public class DockManager
    {
        private readonly SplitContainer _split = new SplitContainer();
        private DocumentWindow _activeDocumentWindow;

        public DockManager(Control host)
        {
            DocumentTabs = new TabControl();
            ToolTabs = new TabControl();
            DocumentWindows = new DocumentWindowCollection();
            ToolWindows = new ToolWindowCollection();
            DocumentTabs.Dock = DockStyle.Fill;
            ToolTabs.Dock = DockStyle.Fill;
            _split.Dock = DockStyle.Fill;
            _split.Orientation = Orientation.Horizontal;
            _split.Panel1.Controls.Add(DocumentTabs);
            _split.Panel2.Controls.Add(ToolTabs);
            host.Controls.Add(_split);
            _split.BringToFront();
            _split.SplitterDistance = _split.Height * 2 / 3;
            UpdateTabs();
            DocumentTabs.SelectedIndexChanged += (sender, e) => UpdateTabs();
        }

        public DocumentWindowCollection DocumentWindows { get; private set; }

        public ToolWindowCollection ToolWindows { get; private set; }

        /// <summary>
        /// The document window of the selected tab, or null when none is open.
        /// </summary>
        public DocumentWindow ActiveDocumentWindow
        {
            get { return DocumentTabs.SelectedTab == null ? null : (DocumentWindow)DocumentTabs.SelectedTab.Controls[0]; }
        }

        /// <summary>
        /// Raised when another document tab is selected, with that document window (or null).
        /// </summary>
        public event TabbedMdiWindowEventHandler ActiveDocumentWindowChanged;

        /// <summary>
        /// Raised when a document window is closed or a tool window hidden.
        /// </summary>
        public event TabbedMdiWindowEventHandler WindowClosed;

        internal TabControl DocumentTabs { get; private set; }

        internal TabControl ToolTabs { get; private set; }

        /// <summary>
        /// Shows the tool pane while it has tabs, and tells of a change of the selected document
        /// tab, whether the user or the code made it.
        /// </summary>
        internal void UpdateTabs()
        {
            _split.Panel2Collapsed = ToolTabs.TabPages.Count == 0;
            DocumentWindow active = ActiveDocumentWindow;
            if (active == _activeDocumentWindow)
                return;
            _activeDocumentWindow = active;
            if (ActiveDocumentWindowChanged != null)
                ActiveDocumentWindowChanged(this, new TabbedMdiWindowEventArgs(active));
        }

        internal void OnWindowClosed(TabbedMdiWindow window)
        {
            if (WindowClosed != null)
                WindowClosed(this, new TabbedMdiWindowEventArgs(window));
        }
    }

    public class DocumentWindowCollection : Collection<DocumentWindow>
    {
    }

    public class ToolWindowCollection : Collection<ToolWindow>
    {
    }

    public delegate void TabbedMdiWindowEventHandler(object sender, TabbedMdiWindowEventArgs e);

    public class TabbedMdiWindowEventArgs : EventArgs
    {
        public TabbedMdiWindowEventArgs(TabbedMdiWindow window)
        {
            TabbedMdiWindow = window;
        }

        public TabbedMdiWindow TabbedMdiWindow { get; private set; }
    }
}
