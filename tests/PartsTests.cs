/*
 * Tests for the details-page settings. For each test, the constructor points the config-home
 * variable at a fresh temporary folder and builds a settings manager whose home page is the
 * fallback page. The tests then drive WebBrowserSettings, the power-pack export, the difference
 * report, the file-object factory and the encoder against files written there. Helpers build
 * navigation IDs by type name or by node guid, write page files outside the Html folder, and read
 * a binding's text, or the fallback's text with "default: " in front. Dispose removes the whole
 * folder, so nothing one test writes reaches another.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using FenreRix;
using FenreRix.Configuration.Configuration;
using FenreRix.Engine;
using FenreRix.Parts;
using FenreRix.ScriptEditor.Shared;
using Xunit;
using IContainer = FenreRix.IContainer;

namespace ScriptEditor.Tests
{
    /// <summary>
    /// The details-page part: page bindings, power-pack export and import, the difference
    /// report, file encodings and quoted-printable text. Each test gets its own empty user data
    /// folder, as in SettingsTests.
    /// </summary>
    [Collection("user data folder")]
    public class PartsTests : IDisposable
    {
        private const string ProcessType = "System.Diagnostics.Process";
        /// <summary>
        /// A new guid per instance, and xUnit makes one instance per test, so each test works in
        /// its own folder; Dispose deletes it.
        /// </summary>
        private readonly string m_Home = Path.Combine(Path.GetTempPath(), "se-tests-" + Guid.NewGuid().ToString("N"));
        private readonly XMLSettingsManager m_Manager;

        /// <summary>
        /// The settings manager the part is initialized with; its home page is the page shown
        /// when none is bound.
        /// </summary>
        public PartsTests()
        {
            // Set before any settings object is made, so the folders they derive from this
            // process-wide variable lie under m_Home; the shared collection keeps such tests from
            // running at the same time.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", m_Home);
            Directory.CreateDirectory(ProductFolder.UserDataFolder);
            m_Manager = new XMLSettingsManager();
            // The empty config file is written before Load, so Load reads a file that exists
            // rather than whatever the folder held.
            XMLSettingsManager.CreateEmptyConfigFile(m_Manager.UserPath, false);
            m_Manager.Load();
            // The home container's value is a page file path; every lookup with no binding is
            // expected to fall back to this page, which PageFor reports as "default: <p>home</p>".
            m_Manager.GetContainer(SettingsManager.ID_HOME, "Home", m_Manager.Configuration).Value = Page("home.html", "<p>home</p>");
        }

        /// <summary>
        /// Initialize hands over the manager that holds the home page; without it, unbound lookups
        /// in these tests would have no fallback to read.
        /// </summary>
        private WebBrowserSettings Pages(string folder)
        {
            WebBrowserSettings pages = WebBrowserSettings.CreateFrom(folder);
            pages.Initialize(m_Manager);
            return pages;
        }

        public void Dispose()
        {
            Directory.Delete(m_Home, true);
        }

        /// <summary>
        /// Writes directly under m_Home, not into the Html folder, so that adding a binding has to
        /// bring the page into the settings' own folder; UTF-8 without a byte order mark unless a
        /// test asks for another encoding.
        /// </summary>
        private string Page(string name, string content, Encoding encoding = null)
        {
            string file = Path.Combine(m_Home, name);
            File.WriteAllText(file, content, encoding ?? new UTF8Encoding(false));
            return file;
        }

        /// <summary>
        /// The third argument, null, is left out of every lookup these tests make.
        /// </summary>
        private static NavigationID ByType(string type)
        {
            return new NavigationID(type, TypeOfBinding.ByType, null);
        }

        private static NavigationID ByNode(Guid id)
        {
            return new NavigationID(id.ToString(), TypeOfBinding.ByGuid, null);
        }

        /// <summary>
        /// The bound page's text, or "default: " and the default page's.
        /// </summary>
        private static string PageFor(WebBrowserSettings settings, NavigationID nav)
        {
            IFileObject fo;
            // The out value is read on both branches: a failed lookup still yields the default
            // page's object, which is what lets an unbound type show the home text.
            return settings.TryGetPageObject(nav, out fo) ? fo.FileContent : "default: " + fo.FileContent;
        }

        [Fact]
        public void PagesBoundToANodeAndToATypeAreSavedAndReadBack()
        {
            Guid node = Guid.NewGuid();
            // The first instance saves and a second one reads from the same folder, so the asserts
            // see only what went through Settings.xml.
            WebBrowserSettings settings = Pages(ProductFolder.UserDataFolder);
            settings.AddNewOrEdit(ByNode(node), Page("node.html", "<p>node</p>"));
            settings.AddNewOrEdit(ByType(ProcessType), Page("process.html", "<p>process</p>"));
            settings.Save();

            WebBrowserSettings read = Pages(ProductFolder.UserDataFolder);

            Assert.True(File.Exists(Path.Combine(ProductFolder.UserDataFolder, "Html", "Settings.xml")));
            Assert.Equal("<p>node</p>", PageFor(read, ByNode(node)));
            Assert.Equal("<p>process</p>", PageFor(read, ByType(ProcessType)));
            Assert.Equal("default: <p>home</p>", PageFor(read, ByType("System.String")));
            // Only the type binding is listed; the node binding bound in the same run is expected
            // not to appear among the types.
            Assert.Equal(new[] { ProcessType }, read.GetAllTypes());
        }

        [Fact]
        public void ANewUserGetsThePageBesideTheProgramForAnUnboundType()
        {
            // A folder with no settings yet, set up through InitSettings rather than the home-page
            // constructor, so the fallback is expected to be Welcome.html beside the program.
            string folder = Path.Combine(m_Home, "new user");
            XMLSettingsManager manager = new XMLSettingsManager(folder);
            SettingsManager.InitSettings(manager, message => false);
            WebBrowserSettings settings = WebBrowserSettings.CreateFrom(folder);
            settings.Initialize(manager);

            Assert.Equal("default: " + File.ReadAllText(Path.Combine(ProductFolder.ExecuteFolder, "Welcome.html")), PageFor(settings, ByType(ProcessType)));
        }

        [Fact]
        public void TheSamePageBoundTwiceIsKeptOnce()
        {
            WebBrowserSettings settings = Pages(ProductFolder.UserDataFolder);
            // a.html and b.html hold the same text, so the second add is expected to return the
            // very object of the first, and c.html a separate file.
            IFileObject first = settings.AddNewOrEdit(ByType(ProcessType), Page("a.html", "<p>same</p>"));
            IFileObject second = settings.AddNewOrEdit(ByType("System.String"), Page("b.html", "<p>same</p>"));
            IFileObject other = settings.AddNewOrEdit(ByType("System.Int32"), Page("c.html", "<p>diff</p>"));

            Assert.Same(first, second);
            Assert.NotEqual(first.FilePath, other.FilePath);
            // Three bindings but two distinct texts: 2 files in Html, because identical content is
            // stored once.
            Assert.Equal(2, Directory.GetFiles(Path.Combine(ProductFolder.UserDataFolder, "Html"), "*.html").Length);
        }

        [Fact]
        public void AClearedPageIsDeletedOnceNoBindingUsesIt()
        {
            Guid node = Guid.NewGuid();
            WebBrowserSettings settings = Pages(ProductFolder.UserDataFolder);
            settings.AddNewOrEdit(ByType(ProcessType), Page("p.html", "<p>shared</p>"));
            // Both bindings point at one stored page because their text matches; the returned
            // object is kept to check its file later.
            IFileObject page = settings.AddNewOrEdit(ByNode(node), Page("n.html", "<p>shared</p>"));

            // Delete only queues the change; the binding is gone after ExecuteAndClearActions,
            // while the file stays because the node binding still uses it.
            settings.Delete(ByType(ProcessType));
            settings.ExecuteAndClearActions();
            Assert.Equal("default: <p>home</p>", PageFor(settings, ByType(ProcessType)));
            Assert.Equal("<p>shared</p>", PageFor(settings, ByNode(node)));

            settings.Delete(ByNode(node));
            // Save alone must leave the file: the file is removed only when the queued actions
            // run, after the last binding using it is gone.
            settings.Save();
            Assert.True(File.Exists(page.FilePath));
            settings.ExecuteAndClearActions();
            Assert.False(File.Exists(page.FilePath));
            // A fresh instance reads the saved state, so a count of 0 shows the deletion was
            // persisted, not only held in memory.
            Assert.Equal(0, Pages(ProductFolder.UserDataFolder).Count);
        }

        /// <summary>
        /// The part as the settings manager sees it when a power pack is saved: an extension
        /// with data for the pack.
        /// </summary>
        private class PagesExtension : IPowerPackManagementExtension, IXMLPowerPackDataProvider, IContainsPowerPackManagementExtensions
        {
            /// <summary>
            /// The export that supplies and takes the pack data; this class only forwards to it.
            /// </summary>
            private readonly IXMLPowerPackDataProvider m_Export;
            public PagesExtension(IXMLPowerPackDataProvider export) { m_Export = export; }
            /// <summary>
            /// The part's ID keys this extension's data in the pack, which the import below looks
            /// up by the same ID.
            /// </summary>
            public Guid ID { get; set; } = SettingsManager.ID_WEBBROWSER_PART;
            public void RemovePowerPack(Guid ppID) { }
            public XElement GetDataForPowerPack(Guid id) { return m_Export.GetDataForPowerPack(id); }
            public void LoadDataFromPowerPack(XElement data, Guid id) { m_Export.LoadDataFromPowerPack(data, id); }
            /// <summary>
            /// Returns itself, so a manager walking the extensions finds this object as the only
            /// one.
            /// </summary>
            public IEnumerable<IPowerPackManagementExtension> Extenstions { get { return new[] { this }; } }
        }

        [Fact]
        public void PagesChosenForAPowerPackAreImportedIntoAnEmptyFolder()
        {
            Guid packId = Guid.NewGuid(), node = Guid.NewGuid();
            WebBrowserSettings settings = Pages(ProductFolder.UserDataFolder);
            // Saved with a byte order mark and a non-ASCII letter, so the import's text and its
            // encoding check below both depend on encoding surviving the round trip.
            settings.AddNewOrEdit(ByType(ProcessType), Page("p.html", "<p>Prozess \u00fc</p>", new UTF8Encoding(true)));
            settings.AddNewOrEdit(ByNode(node), Page("n.html", "<p>not in the pack</p>"));
            WebBrowserAdvanceExport export = new WebBrowserAdvanceExport(settings, SettingsManager.ID_WEBBROWSER_PART);
            export.Initialize(packId);
            export.BeginEdit();
            // The node's check is ended with EndEdit(true) and the type's with EndEdit(false); the
            // test expects only the type's page in the pack, and the node page, "not in the pack",
            // absent after import.
            export.GetRootNodeByNode(node).Checked = true;
            export.EndEdit(true);
            export.BeginEdit();
            export.GetRootNodeByType(ProcessType).Checked = true;
            export.EndEdit(false);
            // Commits the checked choices for this pack ID before the manager saves; the save
            // reads the pack's data through PagesExtension.
            export.CommitChanges(packId);
            string file = Path.Combine(m_Home, "pack.xml");
            m_Manager.SavePowerPack(file, new ContainerItem<string>("Pack") { ID = packId }, new PagesExtension(export));

            string empty = Path.Combine(m_Home, "empty");
            IContainer pack = m_Manager.LoadFromPowerPack<ContainerItem<string>>(file);
            // Of the loaded pack's extension data, the single entry with the part's ID is the one
            // this part wrote.
            XElement data = ((IExtensionContainer)pack).ExtensionsData.Single(x => x.Key == SettingsManager.ID_WEBBROWSER_PART).Value;
            // The import goes through a new export bound to settings of the still-empty folder, so
            // every page found there afterwards came from the pack.
            new PagesExtension(new WebBrowserAdvanceExport(WebBrowserSettings.CreateFrom(empty), SettingsManager.ID_WEBBROWSER_PART)).LoadDataFromPowerPack(data, pack.ID);

            WebBrowserSettings imported = WebBrowserSettings.CreateFrom(empty);
            IFileObject page;
            Assert.True(imported.TryGetPageObject(ByType(ProcessType), out page));
            Assert.Equal("<p>Prozess \u00fc</p>", page.FileContent);
            Assert.Equal(Encoding.UTF8.CodePage, page.Encoding.CodePage);
            // The imported binding records the ID of the pack it came from.
            Assert.Equal(new[] { packId }, imported.GetNavigationIDFromSettings(ByType(ProcessType)).PowerPackIDs);
            Assert.Equal(1, imported.Count);
        }

        [Fact]
        public void DifferenceReportNamesChangedNewAndDeletedPages()
        {
            Guid node = Guid.NewGuid(), packId = Guid.NewGuid();
            string first = Path.Combine(m_Home, "first"), second = Path.Combine(m_Home, "second");
            // Two separate folders, each with its own Settings.xml; neither is initialized with a
            // manager, since the report gets the manager as an argument.
            WebBrowserSettings one = WebBrowserSettings.CreateFrom(first), two = WebBrowserSettings.CreateFrom(second);
            one.AddNewOrEdit(ByType(ProcessType), Page("p1.html", "<p>old</p>"));
            two.AddNewOrEdit(ByType(ProcessType), Page("p2.html", "<p>new</p>"));
            one.AddNewOrEdit(ByNode(node), Page("n.html", "<p>node</p>"));
            two.AddNewOrEdit(ByNode(node), Page("n.html", "<p>node</p>"));
            // Same node page text in both, but only the second carries the pack ID, so the only
            // difference for the node is its pack list.
            two.AddPowerPackID(ByNode(node), packId);
            one.AddNewOrEdit(ByType("System.String"), Page("s.html", "<p>string</p>"));
            two.AddNewOrEdit(ByType("System.Int32"), Page("i.html", "<p>int</p>"));
            one.Save();
            two.Save();
            // Builds the navigation tree Root/Hosts/Services with the Services container's ID set
            // to the node's guid, so the report can show a path for the node binding.
            IContainer tree = m_Manager.GetContainer(SettingsManager.ID_NAVIGATIONPART, "Navigation", m_Manager.Configuration);
            IContainer folder = m_Manager.GetContainer(Guid.NewGuid(), "Hosts", m_Manager.GetContainer(SettingsManager.ID_TREE_ROOT_NAME, "Root", tree));
            m_Manager.GetContainer(node, "Services", folder);

            // Both sides are reread from their saved folders, not taken from the instances above.
            XElement report = WebBrowserSettings.GetDifference(m_Manager, WebBrowserSettings.CreateFrom(first), m_Manager, WebBrowserSettings.CreateFrom(second));

            // Items are keyed by the GuidOrType attribute of each item's first XMLContainer: a
            // type name for type bindings, the guid text for the node.
            Dictionary<string, XElement> items = report.Elements("Item").ToDictionary(x => (string)x.Descendants("XMLContainer").First().Attribute("GuidOrType"));
            Assert.Equal(4, items.Count);
            // Process type: text "<p>old</p>" against "<p>new</p>" gives _FileContent; String,
            // only in the first folder, gives _Deleted; Int32, only in the second, gives _New.
            Assert.Equal("_FileContent", (string)items[ProcessType].Attribute("Changed"));
            Assert.Equal("_PowerPacks", (string)items[node.ToString()].Attribute("Changed"));
            // The path starts below the root container: the root's own name is not part of it.
            Assert.Equal("/Hosts/Services", (string)items[node.ToString()].Element("Item1").Element("XMLContainer").Attribute("Path"));
            Assert.Equal("_Deleted", (string)items["System.String"].Attribute("Changed"));
            Assert.Equal("_New", (string)items["System.Int32"].Attribute("Changed"));
            Assert.Equal("Details pages", (string)report.Attribute("Name"));
        }

        [Fact]
        public void FileObjectReadsThePageWithItsEncoding()
        {
            IFileObjectFactory factory = new FileObjectFactory();
            // Pages written by name land in this folder, as the FilePath assert below expects.
            factory.Initialize(Path.Combine(m_Home, "Html"));
            IFileObject utf8 = factory.GetFileObject(Page("u8.html", "\u00e9t\u00e9", new UTF8Encoding(true)));
            IFileObject utf16 = factory.GetFileObject(Page("u16.html", "\u00e9t\u00e9", Encoding.BigEndianUnicode));
            IFileObject plain = factory.GetFileObject(Page("plain.html", "summer", Encoding.ASCII));
            IFileObject written = factory.GetFileObject("w.html", "\u00e9t\u00e9", Encoding.Unicode);

            // Reading FileContent twice gives the same text both times.
            Assert.Equal(new[] { "\u00e9t\u00e9", "\u00e9t\u00e9" }, new[] { utf8.FileContent, utf8.FileContent });
            Assert.Equal(Encoding.UTF8.CodePage, utf8.Encoding.CodePage);
            // Length counts the file's bytes: 3 for the byte order mark, then 2 for each é and 1
            // for t, so 3 + 2 + 1 + 2 = 8.
            Assert.Equal(8, utf8.Length);
            Assert.Equal("\u00e9t\u00e9", utf16.FileContent);
            Assert.Equal(Encoding.BigEndianUnicode.CodePage, utf16.Encoding.CodePage);
            // Only the text is checked for the ASCII file; no encoding is asserted.
            Assert.Equal("summer", plain.FileContent);
            Assert.Equal(Path.Combine(m_Home, "Html", "w.html"), written.FilePath);
            Assert.Equal(Encoding.Unicode.CodePage, written.Encoding.CodePage);
        }

        [Fact]
        public void ACopiedPageNeverReadIsDeleted()
        {
            IFileObjectFactory factory = new FileObjectFactory();
            factory.Initialize(Path.Combine(m_Home, "Html"));
            // A copy of the page is made in the factory's folder; Delete is called without
            // FileContent ever having been read.
            IFileObject copy = factory.CreateNewFileObject(Page("p.html", "<p>page</p>"));

            copy.Delete();

            Assert.False(File.Exists(copy.FilePath));
        }

        [Fact]
        public void AnExistingPageWithOtherTextIsLeftClosed()
        {
            IFileObjectFactory factory = new FileObjectFactory();
            factory.Initialize(Path.Combine(m_Home, "Html"));
            string existing = Path.Combine(m_Home, "Html", "p.html");
            // Writing here expects the Html folder to exist after Initialize, since nothing else
            // in this test creates it.
            File.WriteAllText(existing, "<p>old</p>");

            // The object is given text other than the file's; the external write that follows must
            // succeed while the object exists.
            IFileObject written = factory.GetFileObject("p.html", "<p>new</p>", Encoding.UTF8);
            File.WriteAllText(existing, "<p>edited</p>");

            // The object keeps the text it was given and does not reread the file, while the disk
            // holds the external edit.
            Assert.Equal("<p>new</p>", written.FileContent);
            Assert.Equal("<p>edited</p>", File.ReadAllText(existing));
        }

        [Fact]
        public void QuotedPrintableEscapesAndBreaksLongLines()
        {
            QPEncoder encoder = new QPEncoder();

            // Worked example: '=' becomes =3D, é becomes two escaped bytes, a tab inside a line is
            // kept, a space before the line break becomes =20, and the final tab becomes =09.
            Assert.Equal("a=3Db =C3=A9 tab\tend=20\r\nlast=09", encoder.Encode("a=b \u00e9 tab\tend \r\nlast\t"));
            string encoded = encoder.Encode(new string('x', 80));
            // 80 characters: 74 are kept, then a soft break "=" plus CRLF, then the other 6 (74 +
            // 6 = 80).
            Assert.Equal(new string('x', 74) + "=\r\n" + new string('x', 6), encoded);
        }
    }
}
