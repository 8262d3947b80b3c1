using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using ActiproSoftware.UIStudio.Bar;
using ActiproSoftware.UIStudio.Bar.Ribbon;

namespace FenreRix.SDK
{
    /// <summary>
    /// This class represents commands (shortcuts) in toolbars and menus.
    /// </summary>
    public class BarItem : BoundObjectBase<BarCommandLink>
    {
        /// <summary>
        /// The wrapper is cached in the link's Tag, so every later lookup for the same link returns
        /// the same BarItem instance; a null link gives null.
        /// </summary>
        internal static BarItem GetMenuItem(BarCommandLink barCmdLink)
        {
            BarItem cmd = null;
            if (barCmdLink != null)
            {
                cmd = barCmdLink.Tag as BarItem;
                if (cmd == null)
                {
                    // Popup links are wrapped as BarMenu so their child links are exposed as
                    // Items.
                    var popupLink = barCmdLink as BarPopupButtonLink;
                    if (popupLink != null)
                    {
                        cmd = new BarMenu(popupLink);
                    }
                    if (cmd == null)
                        cmd = new BarItem(barCmdLink);
                }
            }
            return cmd;
        }

        internal BarItem(BarCommandLink barCommandLink)
            : base(barCommandLink)
        {
            if (barCommandLink == null)
                throw new ArgumentNullException("barCommandLink");
            // Storing itself in Tag is what lets GetMenuItem reuse this instance; it overwrites
            // any earlier Tag value.
            OriginalObject.Tag = this;
        }
        #region Public properties
        /// <summary>
        /// Text (caption) of the button. If not set explicitly, return the text of the underlying Command or Menu.
        /// </summary>
        public string Text
        {
            // Both getters fall back to the command's value when the link has none of its own: an
            // empty Text or a null Image.
            get { return string.IsNullOrEmpty(OriginalObject.Text) ? OriginalObject.CommandCore.Text : OriginalObject.Text; }
            set
            {
                SDK.Invoke(() => OriginalObject.Text = value);
            }
        }
        /// <summary>
        /// An icon of the button. Inherits the value from the Command if not set explicitly.
        /// </summary>
        public Image Image
        {
            get { return OriginalObject.Image ?? OriginalObject.CommandCore.Image; }
            set
            {
                SDK.Invoke(() => OriginalObject.Image = value);
            }
        }
        /// <summary>
        /// Determines how the toolbar buttons are displayed (e.g. icon, text or both).
        /// </summary>
        public BarCommandLinkDisplayStyle DisplayStyle
        {
            get { return OriginalObject.DisplayStyle; }
            set
            {
                SDK.Invoke(() => OriginalObject.DisplayStyle = value);
            }
        }
        /// <summary>
        /// True, if the command is the first one in the group.
        /// </summary>
        public bool FirstInGroup
        {
            get { return OriginalObject.BeginAGroup; }
            set
            {
                SDK.Invoke(() => OriginalObject.BeginAGroup = value);
            }
        }
        /// <summary>
        /// Command wrapped by the current button.
        /// </summary>
        public Command Command
        { 
            // Each read goes back to CommandCore, so it follows whatever command the link
            // currently points to.
            [System.Diagnostics.DebuggerStepThrough]
            get { return FenreRix.SDK.Command.GetCommand(OriginalObject.CommandCore); } 
        }
        /// <summary>
        /// If set to false, the button is hidden from the toolbar. Note that you also can retrieve the
        /// Command wrapped by the button and set its Visible property (button.Command.Visible).
        /// </summary>
        public bool Visible
        {
            get { return OriginalObject.Visible; }
            set { SDK.Invoke(() => OriginalObject.Visible = value); }
        }
        #endregion

        public override string ToString()
        {
            return Command.ToString();
        }
    }

    /// <summary>
    /// Represents a context or main menu.
    /// </summary>
    public class BarMenu : BarItem
    {
        private readonly BarItemList _items;

        internal BarMenu(BarPopupButtonLink barPopupLink)
            : base(barPopupLink)
        {
            // The item list wraps the popup's live CommandLinks collection, so changes show up in
            // the menu.
            _items = new BarItemList(barPopupLink.CommandLinks);
        }
        /// <summary>
        /// A collection of interactive items (commands, sub-menus and separators) associated with the menu.
        /// </summary>
        public BarItemList Items
        {
            [System.Diagnostics.DebuggerStepThrough]
            get { return _items; }
        }
    }

    /// <summary>
    /// Represents a group of buttons or a menu in the context menu, main menu or toolbar.
    /// </summary>
    public class BarItemList : ProxyList<BarItem, BarCommandLink, Command>
    {
        /// <summary>
        /// Items are looked up by their command's full name, and a Command is added by asking its
        /// BarCommand to create a new link.
        /// </summary>
        internal BarItemList(BarCommandLinkCollection linkCollection)
            : base(linkCollection,
            BarItem.GetMenuItem,
            o => o.CommandCore.FullName, 
            cmd => cmd.OriginalObject.CreateCommandLink())
        {}

        /// <summary>
        /// Locates and returns a command by its full name (category and command name).
        /// </summary>
        public new BarItem this[string commandFullName]
        {
            get { return base[commandFullName]; }
        }

        /// <summary>
        /// Locates and returns a command by its index in the collection.
        /// </summary>
        public new BarItem this[int index]
        {
            get { return base[index]; }
        }
        /// <summary>
        /// Appends the command to the toolbar/menu.
        /// </summary>
        /// <param name="command">The command to be appended.</param>
        public void Add(Command command)
        {
            base.Add(command);
        }
        /// <summary>
        /// Removes all commands from the toolbar/menu.
        /// </summary>
        public void Clear()
        {
            base.Clear();
        }
        /// <summary>
        /// Checks whether the given item (button or menu) exists in the toolbar or menu.
        /// </summary>
        public bool Contains(BarItem item)
        {
            return base.Contains(item);
        }
        /// <summary>
        /// Copies all the items of the collections to the given array, starting from the specified index.
        /// </summary>
        public void CopyTo(BarItem[] array, int arrayIndex)
        {
            base.CopyTo(array, arrayIndex);
        }
        /// <summary>
        /// Returns the index of the given menu item.
        /// </summary>
        public int IndexOf(BarItem item)
        {
            return base.IndexOf(item);
        }
        /// <summary>
        /// Inserts the command into the specified position.
        /// </summary>
        public void Insert(int index, Command command)
        {
            base.Insert(index, command);
        }
        /// <summary>
        /// Removes given menu item from the toolbar/menu.
        /// </summary>
        public bool Remove(BarItem item)
        {
            return base.Remove(item);
        }
        /// <summary>
        /// Removes the menu item with the given index from the toolbar/menu.
        /// </summary>
        public void RemoveAt(int index)
        {
            base.RemoveAt(index);
        }
    }
    
}
