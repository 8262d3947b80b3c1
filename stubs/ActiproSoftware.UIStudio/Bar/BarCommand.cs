// Stand-in for the commercial bar controls (commands), written from the project's callers.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ActiproSoftware.UIStudio.Bar
{
    /// <summary>
    /// A command shown through the links that point to it; a change of its state shows in
    /// every link.
    /// </summary>
    public class BarCommand
    {
        private string _text;
        private Image _image;
        private bool _enabled = true;
        private bool _visible = true;

        /// <summary>
        /// The image is taken from the list when one is given with an index of 0 or more.
        /// </summary>
        public BarCommand(string category, string name, ImageList imageList, int imageIndex)
        {
            Category = category;
            Name = name;
            KeyboardShortcuts = new BarKeyboardShortcutCollection(this);
            if (imageList != null && imageIndex >= 0)
                _image = imageList.Images[imageIndex];
        }

        public object Tag { get; set; }

        public string Category { get; private set; }

        public string Name { get; private set; }

        /// <summary>
        /// The category and the name, joined by a dot.
        /// </summary>
        public string FullName
        {
            get { return string.IsNullOrEmpty(Category) ? Name : Category + "." + Name; }
        }

        public string Text
        {
            get { return _text; }
            set { _text = value; OnChanged(); }
        }

        public Image Image
        {
            get { return _image; }
            set { _image = value; OnChanged(); }
        }

        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; OnChanged(); }
        }

        public bool Visible
        {
            get { return _visible; }
            set { _visible = value; OnChanged(); }
        }

        public BarKeyboardShortcutCollection KeyboardShortcuts { get; private set; }

        /// <summary>
        /// Set when the command is added to a bar manager's Commands.
        /// </summary>
        public BarManager BarManager { get; internal set; }

        public virtual BarCommandLink CreateCommandLink()
        {
            return new BarCommandLink(this);
        }

        /// <summary>
        /// Brings the command's image, tool tip and shortcut up to date in its links.
        /// </summary>
        public void Process(BarProcessEventArgs e)
        {
            OnChanged();
        }

        internal event EventHandler Changed;

        internal void OnChanged()
        {
            if (Changed != null)
                Changed(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// A command that does something when clicked, through a link or a keyboard shortcut.
    /// </summary>
    public class BarButtonCommand : BarCommand
    {
        private bool _checkable;
        private bool _checked;

        /// <summary>
        /// The full name is split at its first dot into category and name.
        /// </summary>
        public BarButtonCommand(string fullName)
            : this(fullName.Substring(0, Math.Max(fullName.IndexOf('.'), 0)),
                   fullName.Substring(fullName.IndexOf('.') + 1), null, -1)
        {
        }

        public BarButtonCommand(string category, string name, ImageList imageList, int imageIndex)
            : base(category, name, imageList, imageIndex)
        {
        }

        /// <summary>
        /// A field-like event: its handlers live in a private delegate field of this class.
        /// </summary>
        public event BarCommandLinkEventHandler Click;

        public bool Checkable
        {
            get { return _checkable; }
            set { _checkable = value; OnChanged(); }
        }

        public bool Checked
        {
            get { return _checked; }
            set { _checked = value; OnChanged(); }
        }

        public void RaiseClickEvent(BarCommandLinkEventArgs e)
        {
            OnClick(e);
        }

        protected virtual void OnClick(BarCommandLinkEventArgs e)
        {
            if (Click != null)
                Click(this, e);
        }

        /// <summary>
        /// A click from the user: a checkable command toggles before Click is raised.
        /// </summary>
        internal void PerformClick()
        {
            if (Checkable)
                Checked = !Checked;
            RaiseClickEvent(new BarCommandLinkEventArgs(BarManager, this));
        }
    }

    /// <summary>
    /// A command that opens a menu of the links in DefaultCommandLinks.
    /// </summary>
    public class BarPopupButtonCommand : BarCommand
    {
        public BarPopupButtonCommand(string category, string name, ImageList imageList, int imageIndex)
            : base(category, name, imageList, imageIndex)
        {
            DefaultCommandLinks = new BarCommandLinkCollection(true);
        }

        public BarCommandLinkCollection DefaultCommandLinks { get; private set; }

        public override BarCommandLink CreateCommandLink()
        {
            return new BarPopupButtonLink(this);
        }
    }

    public delegate void BarCommandLinkEventHandler(object sender, BarCommandLinkEventArgs e);

    public class BarCommandLinkEventArgs : EventArgs
    {
        public BarCommandLinkEventArgs(BarManager barManager, BarCommand command)
        {
            BarManager = barManager;
            Command = command;
        }

        public BarManager BarManager { get; private set; }

        public BarCommand Command { get; private set; }
    }

    [Flags]
    public enum BarProcessFlag
    {
        Image = 1,
        ToolTip = 2,
        KeyboardShortcut = 4
    }

    /// <summary>
    /// What BarCommand.Process brings up to date; the stand-in refreshes all of it in every link.
    /// </summary>
    public class BarProcessEventArgs : EventArgs
    {
        public BarProcessEventArgs(BarProcessFlag flags, BarCommandLink commandLink)
        {
            Flags = flags;
            CommandLink = commandLink;
        }

        public BarProcessFlag Flags { get; private set; }

        public BarCommandLink CommandLink { get; private set; }
    }
}
