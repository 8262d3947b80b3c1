// Stand-in for the commercial bar controls (command links), written from the project's callers.
using System;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Windows.Forms;

namespace ActiproSoftware.UIStudio.Bar
{
    public enum BarCommandLinkDisplayStyle
    {
        /// <summary>Image and text in menus; in toolbars the image alone when there is one.</summary>
        Default,
        Text,
        Image,
        ImageAndText
    }

    /// <summary>
    /// One place where a command shows, in a menu or a toolbar. Text and Image left unset show
    /// the command's own.
    /// </summary>
    public class BarCommandLink
    {
        private string _text;
        private Image _image;
        private BarCommandLinkDisplayStyle _displayStyle;
        private bool _beginAGroup;
        private bool _visible = true;
        private ToolStripMenuItem _item;

        public BarCommandLink(BarCommand command)
        {
            CommandCore = command;
        }

        public BarCommand CommandCore { get; private set; }

        public object Tag { get; set; }

        public string Text
        {
            get { return _text; }
            set { _text = value; Refresh(); }
        }

        public Image Image
        {
            get { return _image; }
            set { _image = value; Refresh(); }
        }

        public BarCommandLinkDisplayStyle DisplayStyle
        {
            get { return _displayStyle; }
            set { _displayStyle = value; Refresh(); }
        }

        /// <summary>
        /// A separator is shown before a link that begins a group, unless it comes first.
        /// </summary>
        public bool BeginAGroup
        {
            get { return _beginAGroup; }
            set
            {
                _beginAGroup = value;
                if (Owner != null)
                    Owner.Render();
            }
        }

        public bool Visible
        {
            get { return _visible; }
            set { _visible = value; Refresh(); }
        }

        internal BarCommandLinkCollection Owner { get; set; }

        /// <summary>
        /// The menu item that shows the link, made the first time the link is shown; it follows
        /// the command's changes from then on.
        /// </summary>
        internal ToolStripMenuItem Item
        {
            get
            {
                if (_item == null)
                {
                    _item = CreateItem();
                    CommandCore.Changed += (sender, e) => Refresh();
                    Refresh();
                }
                return _item;
            }
        }

        internal virtual ToolStripMenuItem CreateItem()
        {
            ToolStripMenuItem item = new ToolStripMenuItem();
            item.Click += (sender, e) =>
            {
                BarButtonCommand button = CommandCore as BarButtonCommand;
                if (button != null)
                    button.PerformClick();
            };
            return item;
        }

        internal void Refresh()
        {
            if (_item == null)
                return;
            BarCommand command = CommandCore;
            BarButtonCommand button = command as BarButtonCommand;
            Image image = _image ?? command.Image;
            bool inMenu = Owner == null || Owner.InMenu;
            _item.Text = string.IsNullOrEmpty(_text) ? command.Text : _text;
            _item.Image = image;
            switch (_displayStyle)
            {
                case BarCommandLinkDisplayStyle.Text:
                    _item.DisplayStyle = ToolStripItemDisplayStyle.Text;
                    break;
                case BarCommandLinkDisplayStyle.Image:
                    _item.DisplayStyle = ToolStripItemDisplayStyle.Image;
                    break;
                default:
                    _item.DisplayStyle = _displayStyle == BarCommandLinkDisplayStyle.Default && !inMenu && image != null
                        ? ToolStripItemDisplayStyle.Image : ToolStripItemDisplayStyle.ImageAndText;
                    break;
            }
            _item.Enabled = command.Enabled;
            _item.Available = _visible && command.Visible;
            _item.Checked = button != null && button.Checked;
            string keys = command.KeyboardShortcuts.Count > 0 ? command.KeyboardShortcuts[0].ToString() : null;
            _item.ShortcutKeyDisplayString = keys;
            _item.ToolTipText = keys == null ? _item.Text : _item.Text + " (" + keys + ")";
        }
    }

    /// <summary>
    /// A link that opens a menu: its CommandLinks are its command's DefaultCommandLinks, shown in
    /// whichever of the command's menus is opening.
    /// </summary>
    public class BarPopupButtonLink : BarCommandLink
    {
        public BarPopupButtonLink(BarPopupButtonCommand command)
            : base(command)
        {
        }

        public BarCommandLinkCollection CommandLinks
        {
            get { return ((BarPopupButtonCommand)CommandCore).DefaultCommandLinks; }
        }

        internal override ToolStripMenuItem CreateItem()
        {
            ToolStripMenuItem item = base.CreateItem();
            CommandLinks.RenderInto(item.DropDownItems);
            item.DropDownOpening += (sender, e) => CommandLinks.RenderInto(item.DropDownItems);
            return item;
        }
    }

    /// <summary>
    /// The links of a menu or a toolbar; every change is shown at once in the tool strip items
    /// the collection was last rendered into.
    /// </summary>
    public class BarCommandLinkCollection : Collection<BarCommandLink>
    {
        private ToolStripItemCollection _target;

        internal BarCommandLinkCollection(bool inMenu)
        {
            InMenu = inMenu;
        }

        internal bool InMenu { get; private set; }

        internal void RenderInto(ToolStripItemCollection target)
        {
            _target = target;
            Render();
        }

        internal void Render()
        {
            if (_target == null)
                return;
            _target.Clear();
            for (int i = 0; i < Count; i++)
            {
                if (i > 0 && this[i].BeginAGroup)
                    _target.Add(new ToolStripSeparator());
                _target.Add(this[i].Item);
                this[i].Refresh();
            }
        }

        protected override void InsertItem(int index, BarCommandLink item)
        {
            item.Owner = this;
            base.InsertItem(index, item);
            Render();
        }

        protected override void SetItem(int index, BarCommandLink item)
        {
            item.Owner = this;
            base.SetItem(index, item);
            Render();
        }

        protected override void RemoveItem(int index)
        {
            base.RemoveItem(index);
            Render();
        }

        protected override void ClearItems()
        {
            base.ClearItems();
            Render();
        }
    }
}
