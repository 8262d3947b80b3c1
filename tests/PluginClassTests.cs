using System.Linq;
using FenreRix.VersionInfo;
using FenreRix.VIClient.Plugin;
using VMware.VIClient.Plugins;
using Xunit;

namespace FenreRix.Tests
{
    public class PluginClassTests
    {
        [Fact]
        public void LoadAddsTheSeparatorTheConsoleAndTheEditorToThePluginsMenu()
        {
            var app = new VIApp();
            app.Menus[TypeStrings.MainMenus.Plugins] = new Menu(TypeStrings.MainMenus.Plugins);

            new PluginClass().Load(app);

            Assert.Equal(new[]
            {
                "-",
                string.Format(Version.AdminConsoleWindowTitle, Version.ProductName),
                string.Format(Version.ScriptEditorWindowTitle, Version.ProductName),
            }, app.Menus[TypeStrings.MainMenus.Plugins].Items.Select(m => m.Text));
        }
    }
}
