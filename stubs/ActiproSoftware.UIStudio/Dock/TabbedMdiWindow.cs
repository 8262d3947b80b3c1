// Stand-in for the commercial docking controls (document and tool windows), written from the project's callers.
using System.Windows.Forms;

namespace ActiproSoftware.UIStudio.Dock
{
    /// <summary>
    /// A window shown as a tab of its dock manager once it is activated; its content goes in its
    /// Controls. It is Active while its tab is shown.
    /// </summary>
    public class TabbedMdiWindow : UserControl
    {
        private readonly TabPage _page = new TabPage();
        private readonly TabControl _tabs;

        internal TabbedMdiWindow(DockManager dockManager, TabControl tabs, string key, string text)
        {
            DockManager = dockManager;
            _tabs = tabs;
            Key = key;
            Text = text;
            Dock = DockStyle.Fill;
            _page.Controls.Add(this);
        }

        public string Key { get; set; }

        public bool Active
        {
            get { return _page.Parent != null; }
        }

        internal DockManager DockManager { get; private set; }

        public void Activate()
        {
            Activate(true);
        }

        /// <summary>
        /// Shows the window's tab, selects it and, when asked, gives the window the focus.
        /// </summary>
        public void Activate(bool focus)
        {
            if (_page.Parent == null)
                _tabs.TabPages.Add(_page);
            _tabs.SelectedTab = _page;
            DockManager.UpdateTabs();
            if (focus)
                Select();
        }

        /// <summary>
        /// Hides the window's tab and raises the dock manager's WindowClosed.
        /// </summary>
        public virtual void Close()
        {
            RemoveTab();
            DockManager.OnWindowClosed(this);
        }

        protected override void OnTextChanged(System.EventArgs e)
        {
            base.OnTextChanged(e);
            _page.Text = Text;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                RemoveTab();
            base.Dispose(disposing);
        }

        private void RemoveTab()
        {
            // Mono's tab control keeps the index of a removed selected last tab and fails to paint.
            if (_tabs.SelectedTab == _page && _tabs.TabCount > 1)
                _tabs.SelectedIndex = _tabs.SelectedIndex == 0 ? 1 : _tabs.SelectedIndex - 1;
            _tabs.TabPages.Remove(_page);
            DockManager.UpdateTabs();
        }
    }

    /// <summary>
    /// A document, shown as a tab above the tool windows; closing it disposes it.
    /// </summary>
    public class DocumentWindow : TabbedMdiWindow
    {
        public DocumentWindow(DockManager dockManager, string key, string text)
            : base(dockManager, dockManager.DocumentTabs, key, text)
        {
            dockManager.DocumentWindows.Add(this);
        }

        public override void Close()
        {
            base.Close();
            Dispose();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                DockManager.DocumentWindows.Remove(this);
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// A tool window, shown as a tab in the pane below the documents; closing it only hides it,
    /// and Activate shows it again.
    /// </summary>
    public class ToolWindow : TabbedMdiWindow
    {
        public ToolWindow(DockManager dockManager, string key, string text)
            : base(dockManager, dockManager.ToolTabs, key, text)
        {
            dockManager.ToolWindows.Add(this);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                DockManager.ToolWindows.Remove(this);
            base.Dispose(disposing);
        }
    }
}
