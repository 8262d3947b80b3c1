// Stand-in for the commercial bar controls (toolbars and the menu bar), written from the project's callers.
using System.Windows.Forms;

namespace ActiproSoftware.UIStudio.Bar
{
    /// <summary>
    /// The stand-in docks every toolbar at the top of the form, whatever its creation style.
    /// </summary>
    public enum DockableToolBarCreationStyle
    {
        FloatingWindow,
        AdditionalTab
    }

    /// <summary>
    /// A toolbar: its command links shown in a tool strip while it is Active.
    /// </summary>
    public class DockableToolBar
    {
        private bool _active = true;

        public DockableToolBar(string key)
            : this(key, new ToolStrip(), false)
        {
        }

        internal DockableToolBar(string key, ToolStrip strip, bool inMenu)
        {
            Key = key;
            Strip = strip;
            CommandLinks = new BarCommandLinkCollection(inMenu);
            CommandLinks.RenderInto(strip.Items);
        }

        public string Key { get; set; }

        public string Text { get; set; }

        public DockableToolBarCreationStyle CreationStyle { get; set; }

        public bool Active
        {
            get { return _active; }
            set { _active = value; Strip.Visible = value; }
        }

        public BarCommandLinkCollection CommandLinks { get; private set; }

        internal ToolStrip Strip { get; private set; }
    }

    /// <summary>
    /// The form's main menu; its command links are the top-level menus.
    /// </summary>
    public class MenuBar : DockableToolBar
    {
        internal MenuBar()
            : base("MenuBar", new MenuStrip(), true)
        {
        }
    }
}
