// Stands in for the admin console that hosts the details-page part, which is not in the
// tree. It plays the console's part and no more: it gives the part a settings manager, binds a
// page to a result type, reads the binding back with a new instance, asks for the page of a type
// no page is bound to, exports the page into a power pack and imports the pack into an empty
// folder. The part's view (WPF) is not shown.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using FenreRix;
using FenreRix.Configuration.Configuration;
using FenreRix.Parts;
using FenreRix.ScriptEditor.Shared;

namespace PartsHostExample
{
    /// <summary>
    /// The part as the console hands it to the settings manager when a power pack is saved.
    /// </summary>
    internal class PagesExtension : IPowerPackManagementExtension, IXMLPowerPackDataProvider, IContainsPowerPackManagementExtensions
    {
        private readonly IXMLPowerPackDataProvider m_Export;

        public PagesExtension(WebBrowserSettings pages)
        {
            m_Export = new WebBrowserAdvanceExport(pages, SettingsManager.ID_WEBBROWSER_PART);
        }

        public Guid ID { get; set; } = SettingsManager.ID_WEBBROWSER_PART;
        public void RemovePowerPack(Guid ppID) { }
        public XElement GetDataForPowerPack(Guid id) { return m_Export.GetDataForPowerPack(id); }
        public void LoadDataFromPowerPack(XElement data, Guid id) { m_Export.LoadDataFromPowerPack(data, id); }
        public IEnumerable<IPowerPackManagementExtension> Extenstions { get { return new[] { this }; } }
    }

    internal static class Program
    {
        private const string ResultType = "System.Diagnostics.Process";

        /// <summary>
        /// Works in the folder given, else in a new temporary one; under Mono the user data
        /// folder follows XDG_CONFIG_HOME, which is pointed there.
        /// </summary>
        private static int Main(string[] args)
        {
            string folder = args.Length > 0 ? Path.GetFullPath(args[0]) : Path.Combine(Path.GetTempPath(), "parts-host-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
            XMLSettingsManager manager = new XMLSettingsManager();
            SettingsManager.InitSettings(manager, message => false);
            NavigationID byType = new NavigationID(ResultType, TypeOfBinding.ByType, null);

            string page = Path.Combine(folder, "process.html");
            File.WriteAllText(page, "<html><body>Processes: the details page</body></html>");
            WebBrowserSettings pages = WebBrowserSettings.CreateFrom(ProductFolder.UserDataFolder);
            pages.Initialize(manager);
            pages.AddNewOrEdit(byType, page);
            pages.Save();
            Console.WriteLine("Bound {0} to {1}", page, ResultType);

            string bound = PageFor(ProductFolder.UserDataFolder, manager, byType);
            Console.WriteLine("A new instance gives for {0}: {1}", ResultType, bound);
            Console.WriteLine("An unbound type (System.String) gets: {0}", PageFor(ProductFolder.UserDataFolder, manager, new NavigationID("System.String", TypeOfBinding.ByType, null)));

            Guid packId = Guid.NewGuid();
            WebBrowserAdvanceExport export = new WebBrowserAdvanceExport(pages, SettingsManager.ID_WEBBROWSER_PART);
            export.Initialize(packId);
            export.BeginEdit();
            foreach (string type in export.GetAllUsedTypes())
            {
                export.GetRootNodeByType(type).Checked = true;
            }
            export.EndEdit(false);
            export.CommitChanges(packId);
            string packFile = Path.Combine(folder, "pages.powerpack.xml");
            manager.SavePowerPack(packFile, new ContainerItem<string>("Process pages") { ID = packId }, new PagesExtension(pages));
            Console.WriteLine("Exported the pages into {0}", packFile);

            string empty = Path.Combine(folder, "imported");
            IContainer pack = manager.LoadFromPowerPack<ContainerItem<string>>(packFile);
            foreach (KeyValuePair<Guid, XElement> data in ((IExtensionContainer)pack).ExtensionsData.Where(x => x.Key == SettingsManager.ID_WEBBROWSER_PART))
            {
                new PagesExtension(WebBrowserSettings.CreateFrom(empty)).LoadDataFromPowerPack(data.Value, pack.ID);
            }
            string imported = PageFor(empty, manager, byType);
            Console.WriteLine("Imported into {0}, it gives for {1}: {2}", empty, ResultType, imported);

            bool ok = bound == File.ReadAllText(page) && imported == bound;
            Console.WriteLine(ok ? "OK" : "FAILED");
            return ok ? 0 : 1;
        }

        /// <summary>
        /// The page a new instance of the part's settings in the folder gives; when none is bound,
        /// the default page's file and text.
        /// </summary>
        private static string PageFor(string folder, SettingsManager manager, NavigationID nav)
        {
            WebBrowserSettings pages = WebBrowserSettings.CreateFrom(folder);
            pages.Initialize(manager);
            IFileObject fo;
            return pages.TryGetPageObject(nav, out fo) ? fo.FileContent : "the default page " + fo.FilePath + ": " + fo.FileContent;
        }
    }
}
