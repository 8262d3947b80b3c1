using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using FenreRix.Configuration.Utils;

namespace FenreRix
{
    public interface IIDItem
    {
        Guid ID { get; set; }
    }

    /// <summary>
    /// A part of the program that keeps data of its own for power packs.
    /// </summary>
    public interface IPowerPackManagementExtension : IIDItem
    {
        void RemovePowerPack(Guid ppID);
    }

    /// <summary>
    /// An extension whose power-pack data is written into and read from power-pack files.
    /// </summary>
    public interface IXMLPowerPackDataProvider
    {
        /// <summary>
        /// Null when the extension has no data for the pack.
        /// </summary>
        XElement GetDataForPowerPack(Guid PowerpackID);
        void LoadDataFromPowerPack(XElement xeData, Guid PowerPackID);
    }

    public interface IContainsPowerPackManagementExtensions
    {
        IEnumerable<IPowerPackManagementExtension> Extenstions { get; }
    }

    /// <summary>
    /// What is known of one power pack: its id and, from its container's children, its version
    /// (SettingsManager.ID_VERSION) and the URL its newest information is read from (ID_URL).
    /// </summary>
    public class PowerPackInformation
    {
        public static readonly Guid ID_URL = new Guid("57cfbf18-35c6-46ad-b920-06af2ca1c997");

        /// <summary>
        /// The installed power pack's item; null when it is not installed.
        /// </summary>
        public static IItem GetItemByID(SettingsManager settings, Guid id)
        {
            return PowerPackUtils.GetPowerPackInfo(settings, id);
        }

        public PowerPackInformation(IContainer container)
        {
            Container = container;
            if (container != null)
            {
                ID = container.ID;
                URL = ChildValue(container, ID_URL);
                Version = ChildValue(container, SettingsManager.ID_VERSION);
            }
        }

        public IContainer Container { get; private set; }
        public Guid ID { get; private set; }
        public string URL { get; private set; }
        public string Version { get; private set; }

        private static string ChildValue(IContainer container, Guid id)
        {
            IItem item = container.Items.FirstOrDefault(x => x.ID == id);
            return item == null ? null : item.Value as string;
        }

        /// <summary>
        /// True when available has a version, and it is newer than installed's (or installed has
        /// none that reads as a version).
        /// </summary>
        public static bool IsNewVersion(PowerPackInformation installed, PowerPackInformation available)
        {
            System.Version current, offered;
            if (!System.Version.TryParse(available.Version, out offered))
            {
                return false;
            }
            return !System.Version.TryParse(installed.Version, out current) || offered > current;
        }

        /// <summary>
        /// Downloads the power-pack information file at url (a settings file whose root is the
        /// pack) and returns its root. Without a downloader, one made for power packs is used.
        /// </summary>
        public static IContainer ReadPowerPackInformationFromURL(string url, IDownloader downloader = null)
        {
            string file = Path.GetTempFileName();
            IDownloader used = downloader ?? new Downloader(Downloader.UserAgent_UpdatePowerPack);
            try
            {
                used.DownloadFile(new Uri(url), file);
                return XMLSettingsManager.LoadConfiguration(file);
            }
            finally
            {
                if (downloader == null)
                {
                    used.Dispose();
                }
                File.Delete(file);
            }
        }
    }

    public static class PowerPackUtils
    {
        /// <summary>
        /// The installed power pack's container; null when it is not installed.
        /// </summary>
        public static IContainer GetPowerPackInfo(SettingsManager settings, Guid id)
        {
            IContainer packs = settings.GetPowerPackContainer();
            return packs == null ? null : packs.Items.OfType<IContainer>().FirstOrDefault(x => x.ID == id);
        }
    }
}
