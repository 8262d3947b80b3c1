// Stand-in for the commercial bar controls (the bar manager), written from the project's callers.
using System.Collections.ObjectModel;
using System.Windows.Forms;

namespace ActiproSoftware.UIStudio.Bar
{
    /// <summary>
    /// The menu bar, toolbars and commands of one form. A host attaches it with
    /// <c>new BarManager(form)</c>: the menu bar and the toolbars in DockableToolBars are shown in a
    /// panel at the top of the form, and the keyboard shortcuts of the commands in Commands click
    /// them while the form has focus. Put commands in Commands, their links
    /// (<c>command.CreateCommandLink()</c>) in MenuBar.CommandLinks, in a popup command's
    /// DefaultCommandLinks or in a toolbar's CommandLinks.
    /// </summary>
    public class BarManager
    {
        private readonly Panel _panel = new Panel();
        private Keys _chord;

        public BarManager(Form form)
        {
            Commands = new BarCommandCollection(this);
            DockableToolBars = new BarManagerDockableToolBarCollection(_panel);
            MenuBar = new MenuBar();
            _panel.Dock = DockStyle.Top;
            form.Controls.Add(_panel);
            _panel.SendToBack();
            form.MainMenuStrip = (MenuStrip)MenuBar.Strip;
            DockableToolBars.Add(MenuBar);
            form.KeyPreview = true;
            form.KeyDown += OnKeyDown;
        }

        public BarCommandCollection Commands { get; private set; }

        public MenuBar MenuBar { get; private set; }

        public BarManagerDockableToolBarCollection DockableToolBars { get; private set; }

        /// <summary>
        /// A key that starts a chord is kept until the next key; a visible and enabled button
        /// command whose shortcut matches is clicked, and the key goes no further.
        /// </summary>
        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            Keys code = e.KeyCode;
            if (code == Keys.ControlKey || code == Keys.ShiftKey || code == Keys.Menu)
                return;
            Keys chord = _chord;
            _chord = Keys.None;
            foreach (BarCommand command in Commands)
            {
                foreach (BarKeyboardShortcut shortcut in command.KeyboardShortcuts)
                {
                    BarButtonCommand button = command as BarButtonCommand;
                    if (chord == Keys.None && shortcut.ChordKey == e.KeyData)
                        _chord = e.KeyData;
                    else if (shortcut.ChordKey != chord || shortcut.Key != e.KeyData || button == null || !command.Enabled || !command.Visible)
                        continue;
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    if (_chord == Keys.None)
                        button.PerformClick();
                    return;
                }
            }
        }
    }

    /// <summary>
    /// The commands of a bar manager; each added command knows its manager.
    /// </summary>
    public class BarCommandCollection : Collection<BarCommand>
    {
        private readonly BarManager _manager;

        internal BarCommandCollection(BarManager manager)
        {
            _manager = manager;
        }

        protected override void InsertItem(int index, BarCommand item)
        {
            item.BarManager = _manager;
            base.InsertItem(index, item);
        }

        protected override void SetItem(int index, BarCommand item)
        {
            item.BarManager = _manager;
            base.SetItem(index, item);
        }
    }

    /// <summary>
    /// The menu bar and toolbars of a bar manager, each on a row of its own in the order added;
    /// the panel that holds them is as high as the active ones.
    /// </summary>
    public class BarManagerDockableToolBarCollection : Collection<DockableToolBar>
    {
        private readonly Panel _panel;

        internal BarManagerDockableToolBarCollection(Panel panel)
        {
            _panel = panel;
        }

        protected override void InsertItem(int index, DockableToolBar item)
        {
            base.InsertItem(index, item);
            ToolStrip strip = item.Strip;
            strip.Dock = DockStyle.Top;
            strip.Visible = item.Active;
            _panel.Controls.Add(strip);
            strip.BringToFront();
            strip.SizeChanged += Fit;
            strip.VisibleChanged += Fit;
            Fit(null, null);
        }

        protected override void RemoveItem(int index)
        {
            ToolStrip strip = this[index].Strip;
            strip.SizeChanged -= Fit;
            strip.VisibleChanged -= Fit;
            _panel.Controls.Remove(strip);
            base.RemoveItem(index);
            Fit(null, null);
        }

        private void Fit(object sender, System.EventArgs e)
        {
            int height = 0;
            foreach (DockableToolBar bar in this)
                if (bar.Active)
                    height += bar.Strip.Height;
            _panel.Height = height;
        }
    }
}
