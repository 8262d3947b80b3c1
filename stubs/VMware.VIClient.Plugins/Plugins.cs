// Stand-in for VMware.VIClient.Plugins, the plug-in API of a VMware client (the host program is
// not rebuilt). Only the members the plug-in's PluginClass calls, plus what a host needs to play its part
// (fill the menus, create the WinForms items). Written from the callers.
using System.Collections.Generic;
using System.Net;

namespace VMware.VIClient.Plugins
{
    public delegate void PluginEvent(object sender);

    public interface Plugin
    {
        void Load(VIApp viApp);
        void Unload();
    }

    public class VIApp
    {
        public Dictionary<string, Menu> Menus { get; } = new Dictionary<string, Menu>();
        public string ServiceUrl { get; set; }
        public Cookie SessionCookie { get; set; }
    }

    public class Menu
    {
        public Menu(string text) { Text = text; }

        public string Text { get; }
        public List<Menu> Items { get; } = new List<Menu>();
        public System.Windows.Forms.MenuItem MenuItem { get; private set; }
        public event PluginEvent MenuItemCreated;

        public Menu Add(string text)
        {
            var item = new Menu(text);
            Items.Add(item);
            return item;
        }

        /// <summary>The host calls this once it has made the WinForms item for this entry.</summary>
        public void CreateMenuItem(System.Windows.Forms.MenuItem menuItem)
        {
            MenuItem = menuItem;
            MenuItemCreated?.Invoke(this);
        }
    }

    public static class TypeStrings
    {
        public static class MainMenus
        {
            public const string Plugins = "Plugins";
        }
    }
}
