/*
 * Tests for the host-application plugin: loading it adds three entries to the host's plugins menu,
 * and clicking the editor entry starts a copied executable from an install folder set through
 * reflection and returns within a time limit.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using FenreRix.VersionInfo;
using FenreRix.VIClient.Plugin;
using VMware.VIClient.Plugins;
using Xunit;
using Menu = VMware.VIClient.Plugins.Menu;
using Version = FenreRix.VersionInfo.Version;

namespace FenreRix.Tests
{
    public class PluginClassTests
    {
        [Fact]
        public void LoadAddsTheSeparatorTheConsoleAndTheEditorToThePluginsMenu()
        {
            var app = new VIApp();
            // The plugins menu must be registered before Load, since Load adds its items to this
            // entry.
            app.Menus[TypeStrings.MainMenus.Plugins] = new Menu(TypeStrings.MainMenus.Plugins);

            new PluginClass().Load(app);

            Assert.Equal(new[]
            {
                "-",
                string.Format(Version.AdminConsoleWindowTitle, Version.ProductName),
                string.Format(Version.ScriptEditorWindowTitle, Version.ProductName),
            }, app.Menus[TypeStrings.MainMenus.Plugins].Items.Select(m => m.Text));
        }

        [Fact]
        public void EditorsClickReturnsWhileTheStartedEditorShowsNoWindow()
        {
            // The install folder's editor fails at its start (an assembly with no entry point), so it
            // shows no window.
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "se-plugin-" + Guid.NewGuid().ToString("N"))).FullName;
            // The test's own assembly, copied under the editor's executable name; the name depends
            // on pointer size, where 4 bytes means a 32-bit process.
            File.Copy(GetType().Assembly.Location, Path.Combine(folder, (IntPtr.Size == 4 ? "ScriptEditor" : "ScriptEditor_x86") + ".exe"));
            var app = new VIApp { ServiceUrl = "https://localhost/sdk", SessionCookie = new Cookie("session", "1") };
            Menu plugins = app.Menus[TypeStrings.MainMenus.Plugins] = new Menu(TypeStrings.MainMenus.Plugins);
            var plugin = new PluginClass();
            plugin.Load(app);
            // Set after Load and through reflection, so the click starts the copy in the temporary
            // folder.
            typeof(PluginClass).GetField("powerGUIInstallLocation", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(plugin, folder);
            var editor = new MenuItem();
            // Index 2 is the editor: 0 is the separator and 1 is the console, in the order the
            // first test asserts.
            plugins.Items[2].CreateMenuItem(editor);

            // The click runs off the test thread, and a 20 s wait bounds it, so a click that
            // blocks fails the test rather than hanging it.
            Assert.True(Task.Run(() => editor.PerformClick()).Wait(20000));
            Directory.Delete(folder, true);
        }
    }
}
