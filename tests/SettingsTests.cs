/*
 * Tests settings storage, file redirection, lockdown, image caching and update checks against a
 * throwaway user data folder. Most tests build an XMLSettingsManager through LoadedSettings (which
 * writes an empty config file and loads it) or StartedSettings (the program's start path), then
 * change items, save, reload and assert on what comes back. The update tests plug a
 * LocalFileDownloader into the updaters, so manifests written by Manifest are served from disk and
 * each requested address can be checked. InstallPack sets up the installed power pack that those
 * checks compare against.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using FenreRix;
using FenreRix.Configuration.Configuration;
using FenreRix.Configuration.Utils;
using FenreRix.Configuration.XML;
using FenreRix.Engine.Shared;
using FenreRix.ScriptEditor.Shared;
using FenreRix.UI.Controls;
using FenreRix.UI.Controls.Base;
using Xunit;
using IContainer = FenreRix.IContainer;

namespace ScriptEditor.Tests
{
    /// <summary>
    /// Settings, lockdown and update checks. Each test gets its own empty user data folder
    /// (Mono reads the application data folder from XDG_CONFIG_HOME); the tests share that
    /// variable, so they run one at a time.
    /// </summary>
    [Collection("user data folder")]
    public class SettingsTests : IDisposable
    {
        /// <summary>
        /// A new GUID gives each test instance its own folder, and xUnit creates one instance per
        /// test.
        /// </summary>
        private readonly string m_Home = Path.Combine(Path.GetTempPath(), "se-tests-" + Guid.NewGuid().ToString("N"));

        public SettingsTests()
        {
            // This has to run before the user data folder is created below, because that folder's
            // path comes from this variable.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", m_Home);
            Directory.CreateDirectory(ProductFolder.UserDataFolder);
        }

        public void Dispose()
        {
            // The recursive delete removes every file the test wrote, including backups and
            // manifests.
            Directory.Delete(m_Home, true);
        }

        private static XMLSettingsManager LoadedSettings()
        {
            XMLSettingsManager settings = new XMLSettingsManager();
            // An empty config file is written at the user path first, so Load always finds a file
            // to read.
            XMLSettingsManager.CreateEmptyConfigFile(settings.UserPath, false);
            settings.Load();
            return settings;
        }

        /// <summary>
        /// The settings as the program's start makes and loads them; a load error is let through.
        /// </summary>
        private static XMLSettingsManager StartedSettings()
        {
            XMLSettingsManager settings = new XMLSettingsManager();
            // The callback returns false for any message it is given.
            SettingsManager.InitSettings(settings, message => false);
            return settings;
        }

        [Fact]
        public void SettingsAreSavedLoadedBackedUpAndRestored()
        {
            // Only the item ID is used to read the value back, so the part ID can be any GUID.
            Guid part = Guid.NewGuid(), item = Guid.NewGuid();
            XMLSettingsManager settings = LoadedSettings();
            settings.SetItem(settings.Configuration, part, item, "Colour", "blue");
            settings.Save();
            // The backup is taken while the value is "blue", so a later restore should bring back
            // "blue" rather than the saved "red".
            settings.BackUp();
            settings.SetItem(settings.Configuration, part, item, "Colour", "red");
            settings.Save();

            XMLSettingsManager reader = LoadedSettings();
            // A second manager reading the same file sees the last saved value and the item's
            // name.
            Assert.Equal("red", reader[item].Value);
            Assert.Equal("Colour", reader[item].Name);

            reader.Restore();
            reader.Load();
            Assert.Equal("blue", reader[item].Value);

            // The start path runs once while the user file still exists. The file is then deleted,
            // and a second start is expected to come back with the backed-up "blue".
            StartedSettings();
            File.Delete(settings.UserPath);
            Assert.Equal("blue", StartedSettings()[item].Value);
        }

        [Fact]
        public void SaveAsAndLoadFromKeepTheTreeAndItsScripts()
        {
            XMLSettingsManager settings = LoadedSettings();
            ContainerItem<string> root = new ContainerItem<string>("Export") { ID = Guid.NewGuid() };
            // The script contains a pipe, braces, a dollar sign and a greater-than test, so the
            // assertion below checks that it survives saving and loading unchanged.
            ContainerItem<string> node = new ContainerItem<string>("Processes") { ID = Guid.NewGuid(), Value = new MonadScriptBlock("Get-Process | ? { $_.WS -gt 1MB }") };
            // The angle brackets in the value check that markup characters are kept as text.
            node.Items.Add(new ValueItem<string>("Note") { ID = Guid.NewGuid(), Value = "a <note>" });
            root.Items.Add(node);
            string file = Path.Combine(m_Home, "export.xml.gz");

            settings.SaveAs(file, root, true);
            IContainer loaded = settings.LoadFrom<ContainerItem<string>>(file, true);

            IContainer loadedNode = (IContainer)SettingsManager.GetItem(node.ID, loaded);
            Assert.Equal(root.ID, loaded.ID);
            // Saving adds a version item under ID_VERSION holding the product version, although
            // the tree built above has none.
            Assert.Equal(FenreRix.VersionInfo.Version.ProductVersion, SettingsManager.GetItem(SettingsManager.ID_VERSION, loaded).Value);
            Assert.Equal("Processes", loadedNode.Name);
            Assert.Equal("Get-Process | ? { $_.WS -gt 1MB }", ((MonadScriptBlock)loadedNode.Value).Script);
            Assert.Equal("a <note>", loadedNode.Items.Single().Value);
        }

        private class Extension : IPowerPackManagementExtension, IXMLPowerPackDataProvider
        {
            public Guid ID { get; set; } = Guid.NewGuid();
            public void RemovePowerPack(Guid ppID) { }
            /// <summary>
            /// The element carries the ID it was asked for, so the test can see which pack the data
            /// was requested for.
            /// </summary>
            public XElement GetDataForPowerPack(Guid id) { return new XElement("pages", new XAttribute("pack", id)); }
            public void LoadDataFromPowerPack(XElement data, Guid id) { }
        }

        private class Extensions : IContainsPowerPackManagementExtensions
        {
            public IEnumerable<IPowerPackManagementExtension> Extenstions { get; set; }
        }

        [Fact]
        public void PowerPackIsSavedWithExtensionDataAndLoadedUnderItsId()
        {
            XMLSettingsManager settings = LoadedSettings();
            Guid packId = Guid.NewGuid();
            // The pack lists a random power pack ID of its own. The assertion further down shows
            // that the loaded child is given the pack's ID instead.
            ContainerItem<string> pack = new ContainerItem<string>("Pack") { ID = packId, PowerPackIDs = new PowerpackIDList(new[] { Guid.NewGuid() }) };
            ContainerItem<string> node = new ContainerItem<string>("Node") { ID = Guid.NewGuid() };
            pack.Items.Add(node);
            Extension extension = new Extension();
            string file = Path.Combine(m_Home, "pack.xml");

            settings.SavePowerPack(file, pack, new Extensions { Extenstions = new[] { extension } });
            IContainer loaded = settings.LoadFromPowerPack<ContainerItem<string>>(file);

            Assert.Equal(packId, loaded.ID);
            Assert.Equal(new[] { packId }, loaded.Items.Single().PowerPackIDs);
            // Extension data is keyed by the extension's ID. Its "pack" attribute equals packId,
            // which shows the data was fetched for this pack.
            KeyValuePair<Guid, XElement> data = ((IExtensionContainer)loaded).ExtensionsData.Single();
            Assert.Equal(extension.ID, data.Key);
            Assert.Equal(packId.ToString(), (string)data.Value.Attribute("pack"));
        }

        [Fact]
        public void PathsAreRedirectedByTheRedirectionFile()
        {
            new XDocument(new XElement("Redirections",
                new XElement("PowerPackFolders", new XElement("Folder", "/srv/packs"), new XElement("Folder", "/srv/packs"), new XElement("Folder", "/opt/packs")),
                new XElement("WelcomePagePath", "%SE_TEST_PAGES%/welcome.html"))).Save(Path.Combine(ProductFolder.UserDataFolder, ProductFolder.SpecialFile.Redirection));
            // The variable is set before the manager is created and its paths are read. For
            // example, "%SE_TEST_PAGES%/welcome.html" with SE_TEST_PAGES set to "/srv/pages" gives
            // "/srv/pages/welcome.html".
            Environment.SetEnvironmentVariable("SE_TEST_PAGES", "/srv/pages");

            XMLSettingsManager settings = new XMLSettingsManager();

            Assert.Equal(new[] { "/srv/packs", "/opt/packs" }, settings.PowerPacksFolders);
            Assert.Equal("/srv/pages/welcome.html", settings.MainPage);
        }

        private static XElement LockdownItem(Guid id, bool enabled, bool visible)
        {
            return new XElement("Item", new XAttribute("Guid", id), new XElement("Enabled", enabled), new XElement("Visible", visible));
        }

        [Fact]
        public void LockdownFileKeepsRegisteredControlsHiddenOrDisabled()
        {
            Guid hiddenId = Guid.NewGuid(), disabledId = Guid.NewGuid(), enabledNotVisibleId = Guid.NewGuid();
            new XDocument(new XElement("Body", new XElement("Items",
                LockdownItem(hiddenId, true, false), LockdownItem(disabledId, false, true)))).Save(Path.Combine(ProductFolder.UserDataFolder, ProductFolder.SpecialFile.Lockdown));
            // Settings are loaded only after the lockdown file is in place.
            LoadedSettings();
            Button hidden = new Button(), disabled = new Button();

            Locker.GetLocker(hidden).BeginLockDown(hiddenId);
            Locker.GetLocker(disabled).BeginLockDown(disabledId);
            // Setting Visible and Enabled to true after BeginLockDown checks that the lock
            // overrides later changes.
            hidden.Visible = true;
            disabled.Enabled = true;

            Assert.False(hidden.Visible);
            // The hidden item is marked enabled in the file, yet the control is expected to be
            // disabled as well as hidden.
            Assert.False(hidden.Enabled);
            Assert.True(disabled.Visible);
            Assert.False(disabled.Enabled);
            // An ID that is not listed in the lockdown file can be enabled.
            Assert.True(LockdownConfigurator.CanBeEnabled(Guid.NewGuid()));
        }

        [Fact]
        public void CachedImageListKeepsOneCopyOfAnImageAddedUnderTwoKeys()
        {
            CachedImageList images = new CachedImageList();
            images.Initialize(new ImageList());
            Bitmap bitmap = new Bitmap(16, 16);
            images.Add("first", bitmap);
            images.Add("second", bitmap);

            Assert.Single(images.ImageList.Images);
            // The second key points at the same index, 0, as the first key.
            Assert.Equal(0, images.GetImageIndex("second"));
        }

        [Fact]
        public void ConsolePersistentSettingIsKeptAcrossInstances()
        {
            XMLSettingsManager settings = new XMLSettingsManager();
            ConsolePersistentSettings first = ConsolePersistentSettings.CreateConsolePersistentSettings(settings);
            // A new console setting starts with CreateSnapshot true. After Save, a fresh instance
            // built from the same manager reads false.
            Assert.True(first.CreateSnapshot);
            first.CreateSnapshot = false;
            first.Save();

            Assert.False(ConsolePersistentSettings.CreateConsolePersistentSettings(settings).CreateSnapshot);
        }

        /// <summary>
        /// Serves one local file for any address.
        /// </summary>
        private class LocalFileDownloader : IDownloader
        {
            private readonly string m_File;
            public LocalFileDownloader(string file) { m_File = file; }
            public List<Uri> Requested { get; } = new List<Uri>();
            /// <summary>
            /// Records every address and overwrites the target with the local file. Only this
            /// synchronous path is served; the async one throws.
            /// </summary>
            public void DownloadFile(Uri address, string fileName) { Requested.Add(address); File.Copy(m_File, fileName, true); }
            public void DownloadFileAsync(Uri address, string fileName) { throw new NotSupportedException(); }
            public void CancelAsync() { }
            /// <summary>
            /// The add and remove accessors are empty, so handlers are dropped and these events
            /// never fire.
            /// </summary>
            public event DownloadProgressChangedEventHandler DownloadProgressChanged { add { } remove { } }
            public event AsyncCompletedEventHandler DownloadFileCompleted { add { } remove { } }
            public ICredentials Credentials { get; set; }
            public IWebProxy Proxy { get; set; }
            public string BaseAddress { get; set; }
            public bool IsBusy { get { return false; } }
            public void Dispose() { }
        }

        /// <summary>
        /// A settings file whose root (or version item) holds the version, and whose first child
        /// holds the URL, as the update checks read them.
        /// </summary>
        private string Manifest(string name, Guid rootId, string version, string url)
        {
            XMLConfiguration cfg = new XMLConfiguration { ID = rootId };
            // With an empty root ID this builds a product manifest, where the version sits on an
            // ID_VERSION item. Otherwise it builds a pack manifest, where the version sits on an
            // ID_URL item and is also written to a separate ID_VERSION item below.
            XMLContainer item = new XMLContainer { ID = rootId == Guid.Empty ? SettingsManager.ID_VERSION : PowerPackInformation.ID_URL, Value = version };
            ((IContainer)item).Items.Add(new XMLValueItem { ID = Guid.NewGuid(), Value = url });
            ((IContainer)cfg).Items.Add(item);
            if (rootId != Guid.Empty)
            {
                ((IContainer)cfg).Items.Add(new XMLValueItem { ID = SettingsManager.ID_VERSION, Value = version });
            }
            string file = Path.Combine(m_Home, name);
            XmlUtils.SaveConfiguration(file, cfg);
            return file;
        }

        /// <summary>
        /// Installs a power pack of version 1.0 whose newest information is read from a URL.
        /// </summary>
        private static void InstallPack(SettingsManager settings, Guid packId)
        {
            // Gets or creates the PowerPacks container under the configuration, and the pack's own
            // container under it.
            IContainer packs = settings.GetContainer(SettingsManager.ID_POWERPACKS, "PowerPacks", settings.Configuration);
            settings.GetContainer(packId, "Pack", packs);
            // The URL and version are set on the pack's entry in the PowerPacks container.
            settings.SetItem(packs, packId, PowerPackInformation.ID_URL, "URL", "http://packs.invalid/pack.xml");
            settings.SetItem(packs, packId, SettingsManager.ID_VERSION, "Version", "1.0");
        }

        [Fact]
        public void ProductUpdateCheckReadsTheManifestBesideAnInstalledPowerPack()
        {
            XMLSettingsManager settings = StartedSettings();
            Guid packId = Guid.NewGuid();
            InstallPack(settings, packId);
            settings.Save();
            // Checks the installed version before any update check runs.
            Assert.Equal("1.0", new PowerPackInformation((IContainer)PowerPackInformation.GetItemByID(settings, packId)).Version);

            LocalFileDownloader downloader = new LocalFileDownloader(Manifest("update.xml", Guid.Empty, "9.1.0.2", "file:///srv/setup.msi"));
            using (ProductUpdater updater = new ProductUpdater(settings, downloader))
            {
                UpdateInfo info = updater.CheckForUpdate();
                Assert.Equal(new Version(9, 1, 0, 2), info.ProductVersion);
                Assert.Equal("file:///srv/setup.msi", info.UpdateUrl);
            }
            // The manifest is asked for over TLS.
            Assert.Equal(Uri.UriSchemeHttps, downloader.Requested.Single().Scheme);
        }

        [Fact]
        public void PowerPackUpdateCheckFindsANewerPack()
        {
            XMLSettingsManager settings = LoadedSettings();
            Guid packId = Guid.NewGuid();
            InstallPack(settings, packId);
            LocalFileDownloader downloader = new LocalFileDownloader(Manifest("pack.xml", packId, "1.2", "unused"));
            PowerPackUpdaterAsync updater = new PowerPackUpdaterAsync(settings, downloader);
            ManualResetEvent done = new ManualResetEvent(false);
            updater.CompleteEvt += (s, e) => done.Set();

            // NeedUpdate is true before the check and false once it has completed.
            Assert.True(updater.NeedUpdate());
            updater.BeginUpdate();
            // Waits at most 10 seconds for CompleteEvt.
            Assert.True(done.WaitOne(10000));

            Assert.False(updater.NeedUpdate());
            KeyValuePair<PowerPackInformation, PowerPackInformation> update = updater.ListPP.Single();
            // In each pair, the key holds the newer pack from the manifest (1.2) and the value
            // holds the installed pack (1.0).
            Assert.Equal("1.2", update.Key.Version);
            Assert.Equal("1.0", update.Value.Version);
            // The pack's URL is requested as stored, over http, whereas the product check switches
            // to https.
            Assert.Equal(new Uri("http://packs.invalid/pack.xml"), downloader.Requested.Single());
        }

        [Fact]
        public void PowerPackUpdateCheckRunsAfterAStop()
        {
            XMLSettingsManager settings = LoadedSettings();
            Guid packId = Guid.NewGuid();
            InstallPack(settings, packId);
            PowerPackUpdaterAsync updater = new PowerPackUpdaterAsync(settings, new LocalFileDownloader(Manifest("pack.xml", packId, "1.2", "unused")));
            ManualResetEvent done = new ManualResetEvent(false);
            updater.CompleteEvt += (s, e) => done.Set();

            // Stop is called before any update has begun, and BeginUpdate is still expected to
            // complete.
            updater.Stop();
            Assert.True(updater.NeedUpdate());
            updater.BeginUpdate();

            Assert.True(done.WaitOne(10000));
        }

        [Fact]
        public void ContainerMadeFromAnActionLeavesTheActionsTypesAlone()
        {
            XMLContainer action = new XMLContainer { Types = new[] { "System.Diagnostics.Process" } };
            // Setting Types on the container built from the action must leave the action's own
            // Types unchanged.
            new XMLContainer(action).Types = new[] { "System.ServiceProcess.ServiceController" };
            Assert.Equal(new[] { "System.Diagnostics.Process" }, action.Types);
        }

        [Fact]
        public void FailedDownloadHandsOnNoFile()
        {
            // The variable starts as a non-null value, so the null check below proves the callback
            // really passed null.
            string file = "";
            ManualResetEvent done = new ManualResetEvent(false);
            // The address is a file URI for a file that does not exist, so the download fails.
            SimpleFileDownloader.DownloadFileAsync(new Uri(Path.Combine(m_Home, "missing.xml")).AbsoluteUri, path => { file = path; done.Set(); });
            Assert.True(done.WaitOne(10000));
            Assert.Null(file);
        }
    }
}
