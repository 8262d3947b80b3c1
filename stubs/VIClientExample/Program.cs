// Plays the VMware client's part for the editor's plug-in (the client itself is not rebuilt): points the
// registry at the install folder, makes the client's app and Plugins menu, loads the plug-in,
// creates the WinForms item of each entry it added, and clicks the editor's item.
using System;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using FenreRix.VIClient.Plugin;
using VMware.VIClient.Plugins;
using Menu = VMware.VIClient.Plugins.Menu;

static class Program
{
    [STAThread]
    static void Main()
    {
        var plugin = new PluginClass();

        // The registry key and value the plug-in reads its install folder from, taken from its
        // own fields; the folder is this program's, which holds the editor (see the .csproj).
        string Field(string suffix) => (string)typeof(PluginClass)
            .GetFields(BindingFlags.NonPublic | BindingFlags.Instance)
            .Single(f => f.Name.EndsWith(suffix)).GetValue(plugin);
        Registry.SetValue(Field("InstallLocationKey"), Field("InstallLocationValue"), AppDomain.CurrentDomain.BaseDirectory);

        var app = new VIApp
        {
            ServiceUrl = "https://localhost:443/sdk",
            SessionCookie = new Cookie("session", "\"52f1c0de-example-session\""),
        };
        var plugins = app.Menus[TypeStrings.MainMenus.Plugins] = new Menu(TypeStrings.MainMenus.Plugins);
        plugin.Load(app);

        // Placed beside the editor's window, which opens at the top left.
        var form = new Form { Text = "VI client example", Menu = new MainMenu(), StartPosition = FormStartPosition.Manual, Left = 400 };
        var pluginsItem = form.Menu.MenuItems.Add(plugins.Text);
        foreach (var entry in plugins.Items)
            entry.CreateMenuItem(pluginsItem.MenuItems.Add(entry.Text));

        // The plug-in adds the separator, the console and the editor, in that order.
        // Clicked a second after the window shows, once it is drawn.
        var click = new Timer { Interval = 1000 };
        click.Tick += (s, e) => { click.Stop(); plugins.Items[2].MenuItem.PerformClick(); };
        form.Shown += (s, e) => click.Start();
        Application.Run(form);
    }
}
