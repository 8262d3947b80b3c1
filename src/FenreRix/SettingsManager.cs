using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FenreRix.Configuration;
using FenreRix.Configuration.XML;
using FenreRix.ScriptEditor.Shared;

namespace FenreRix
{
    /// <summary>
    /// The settings tree of the program: where it is kept, how it is loaded and saved, and the
    /// fixed ids of its well-known items. XMLSettingsManager keeps it in XML files.
    /// </summary>
    public abstract class SettingsManager
    {
        public static readonly Guid ID_VERSION = new Guid("1f6e9139-ab80-4dcd-93b6-a91b84ad0e47");
        public static readonly Guid ID_HOME = new Guid("e5274fb9-5ded-4108-9602-f7059d09d508");
        public static readonly Guid ID_HOSTTYPE = new Guid("48c333ec-90af-49c5-8fe3-d7e30a569420");
        public static readonly Guid ID_HOSTLANGUAGE = new Guid("2cff00b3-87ad-4dce-92f6-f07ac04200c7");
        public static readonly Guid ID_SHELLPART = new Guid("598a8387-05ab-4d13-92b1-3a98a9128202");
        public static readonly Guid ID_NAVIGATIONPART = new Guid("0b87c370-3445-454f-b0b0-60026de1501b");
        public static readonly Guid ID_ACTIONPART = new Guid("ecb73552-5cd0-4ecf-9180-3d13fa697e40");
        public static readonly Guid ID_ChartPart = new Guid("1c466b40-4443-4c4e-8f03-60d87a33fa54");
        public static readonly Guid ID_RESULTPART = new Guid("2fbf714d-9529-4047-9bd7-f50b9d4ab849");
        public static readonly Guid ID_POWERPACKS = new Guid("45223238-e8c8-47c7-9305-0be21d107608");
        public static readonly Guid ID_DIALOGSETTINGS = new Guid("d77679a0-5f42-4b6a-80d8-6aea0f97885b");
        public static readonly Guid ID_WEBBROWSER_PART = new Guid("5ced1fde-6eb6-4acd-8c84-8d6d86bbd8bc");
        /// <summary>
        /// The root node of the navigation part's tree.
        /// </summary>
        public static readonly Guid ID_TREE_ROOT_NAME = new Guid("5dab6297-6988-40b8-a784-bc6744be7288");

        public const string NAME_VERSION = "Version";
        public const string NAME_HOSTTYPE = "Host";
        public const string NAME_HOSTLANGUAGE = "Language";
        public const string NAME_ACTIONCATEGORY = "Actions";
        public const string NAME_DIALOGSETTINGS = "Dialogs";

        /// <summary>
        /// Set while lockdown files are being authored; the administrator's file is then not
        /// applied.
        /// </summary>
        public static bool AuthoringMode { get; set; }

        protected SettingsManager()
        {
            Logger = new Logger();
            DialogSettings = new PropertiesSettingsBase();
        }

        public Logger Logger { get; private set; }

        public PropertiesSettingsBase DialogSettings { get; private set; }

        public abstract string UserPath { get; }
        public abstract string UserFolder { get; }
        public abstract IEnumerable<string> PowerPacksFolders { get; }
        public abstract IEnumerable<string> CommandsCacheFolders { get; }
        public abstract string MainPage { get; }
        public abstract IContainer Configuration { get; }
        public abstract IItem this[Guid id] { get; }

        public abstract void Update();
        public abstract void Save();
        public abstract void BackUp();
        public abstract void Restore();
        public abstract IContainer LoadFrom<T>(string file) where T : IItem;
        public abstract IContainer LoadFrom<T>(string file, bool decompress) where T : IItem;
        public abstract IContainer LoadFromPowerPack<T>(string file) where T : IItem;
        public abstract void SaveAs(string file, IContainer cfg);
        public abstract void SaveAs(string file, IContainer cfg, bool compress);
        public abstract void SavePowerPack(string file, IContainer cfg, IContainsPowerPackManagementExtensions exts);
        public abstract T Serialize<T>(T item) where T : IItem;
        public abstract IItem Deserialize<T>(IItem item) where T : IItem;
        public abstract T SerializeItem<T>(T item) where T : IItem;
        public abstract IItem DeserializeItem<T>(IItem item) where T : IItem;
        public abstract void SaveParts(IList<Guid> parts);
        public abstract void SaveWithOutParts(IList<Guid> parts);

        /// <summary>
        /// Loads what goes with the settings: the lockdown files.
        /// </summary>
        public virtual void Load()
        {
            LockdownConfiguration.LoadConfiguration();
        }

        /// <summary>
        /// Loads the settings (Load restores a missing file from its backup) and backs them up.
        /// A new user, with neither file, first gets settings holding the product's version and,
        /// as the main page, the page beside the program. When loading fails, the error's message
        /// is passed to askReset: true empties the file and loads it again, false lets the error
        /// through.
        /// </summary>
        public static void InitSettings(SettingsManager settings, Func<string, bool> askReset)
        {
            if (!File.Exists(settings.UserPath) && !File.Exists(settings.UserPath + ProductFolder.SpecialExtension.Backup))
            {
                XMLConfiguration cfg = new XMLConfiguration();
                settings.SetRequiredProductVersion(cfg);
                settings.GetContainer(ID_HOME, "Home", cfg).Value = Path.Combine(ProductFolder.ExecuteFolder, "Welcome.html");
                XmlUtils.SaveConfiguration(settings.UserPath, cfg);
            }
            try
            {
                settings.Load();
                settings.BackUp();
            }
            catch (Exception ex)
            {
                if (!askReset(ex.Message))
                {
                    throw;
                }
                XMLSettingsManager.CreateEmptyConfigFile(settings.UserPath, true);
                settings.Load();
            }
        }

        /// <summary>
        /// The item with the id in cfg's tree, depth first, cfg itself included; null if none.
        /// </summary>
        public static IItem GetItem(Guid id, IContainer cfg)
        {
            if (cfg.ID == id)
            {
                return cfg;
            }
            foreach (IItem item in cfg.Items)
            {
                IContainer container = item as IContainer;
                IItem result = container != null ? GetItem(id, container) : (item.ID == id ? item : null);
                if (result != null)
                {
                    return result;
                }
            }
            return null;
        }

        /// <summary>
        /// The items from cfg's child down to the item with the id, that item last; empty if
        /// cfg's tree has no such item below its root.
        /// </summary>
        public static List<ItemBase> GetItemList(Guid id, IContainer cfg)
        {
            List<ItemBase> path = new List<ItemBase>();
            FindPath(id, cfg, path);
            return path;
        }

        private static bool FindPath(Guid id, IContainer cfg, List<ItemBase> path)
        {
            foreach (IItem item in cfg.Items)
            {
                path.Add(item as ItemBase);
                IContainer container = item as IContainer;
                if (item.ID == id || (container != null && FindPath(id, container, path)))
                {
                    return true;
                }
                path.RemoveAt(path.Count - 1);
            }
            return false;
        }

        /// <summary>
        /// The container that holds the item with the id in cfg's tree; null if none.
        /// </summary>
        private static IContainer GetParent(Guid id, IContainer cfg)
        {
            foreach (IItem item in cfg.Items)
            {
                IContainer container = item as IContainer;
                IContainer result = item.ID == id ? cfg : (container != null ? GetParent(id, container) : null);
                if (result != null)
                {
                    return result;
                }
            }
            return null;
        }

        /// <summary>
        /// The container listing the installed power packs, one child container each; null when
        /// none is installed.
        /// </summary>
        public IContainer GetPowerPackContainer()
        {
            return Configuration == null ? null : this[ID_POWERPACKS] as IContainer;
        }

        /// <summary>
        /// The container with the id in cfg, added under cfg's root with the name when missing.
        /// </summary>
        public IContainer GetContainer(Guid id, string name, IContainer cfg)
        {
            IContainer container = GetItem(id, cfg) as IContainer;
            if (container == null)
            {
                container = Serialize<IContainer>(new ContainerItem<string>(name));
                container.ID = id;
                cfg.Items.Add(container);
            }
            return container;
        }

        /// <summary>
        /// Sets the value of item itemId in container containerId of cfg, adding either when
        /// missing.
        /// </summary>
        public void SetItem(IContainer cfg, Guid containerId, Guid itemId, string itemName, object value)
        {
            IContainer container = GetContainer(containerId, string.Empty, cfg);
            IItem item = GetItem(itemId, container);
            if (item == null)
            {
                item = Serialize<IItem>(new ValueItem<string>(itemName));
                item.ID = itemId;
                container.Items.Add(item);
            }
            item.Value = value;
        }

        /// <summary>
        /// Puts item in the place of the item with the id in cfg; false when cfg has no such
        /// item below its root.
        /// </summary>
        public bool ReplaceItem(Guid id, IItem item, IContainer cfg)
        {
            IContainer parent = GetParent(id, cfg);
            if (parent == null)
            {
                return false;
            }
            int index = 0;
            while (parent.Items[index].ID != id)
            {
                index++;
            }
            parent.Items[index] = item;
            return true;
        }

        /// <summary>
        /// Adds item to target under the container that holds it in source, or under target's
        /// root when target has no such container.
        /// </summary>
        public void MoveItem(IContainer target, IContainer source, IItem item)
        {
            IContainer parent = GetParent(item.ID, source);
            IContainer targetParent = parent == null ? null : GetItem(parent.ID, target) as IContainer;
            (targetParent ?? target).Items.Add(item);
        }

        /// <summary>
        /// Marks every node of cfg's tree as belonging to the power pack.
        /// </summary>
        public void SetPowerPackID(IContainer cfg, Guid powerPackId)
        {
            XmlUtils.TreeWalk(cfg, (ref IItem node, ref bool bBreak) =>
            {
                if (node.PowerPackIDs == null)
                {
                    node.PowerPackIDs = new Engine.Shared.PowerpackIDList();
                }
                if (!node.PowerPackIDs.Contains(powerPackId))
                {
                    node.PowerPackIDs.Add(powerPackId);
                }
            }, null);
        }

        /// <summary>
        /// Records in cfg the product version needed to read it: this one.
        /// </summary>
        public void SetRequiredProductVersion(IContainer cfg)
        {
            GetContainer(ID_VERSION, NAME_VERSION, cfg).Value = VersionInfo.Version.ProductVersion;
        }

        /// <summary>
        /// Files of this version keep each icon with its item (IconB64), so there is no separate
        /// icons container whose ids need correcting.
        /// </summary>
        protected static void CorrectIconsContainer(IContainer cfg, SettingsManager settings)
        {
        }
    }

    /// <summary>
    /// Named text values of the program's dialogs (sizes, last choices), kept in the settings
    /// under their own container.
    /// </summary>
    public class PropertiesSettingsBase
    {
        private readonly Dictionary<string, string> m_Values = new Dictionary<string, string>();

        public string this[string name]
        {
            get
            {
                string value;
                return m_Values.TryGetValue(name, out value) ? value : null;
            }
            set { m_Values[name] = value; }
        }

        public void Load(SettingsManager settings)
        {
            m_Values.Clear();
            foreach (IItem item in (settings[SettingsManager.ID_DIALOGSETTINGS] as IContainer).EnsureGetSubItems<IItem>())
            {
                m_Values[item.Name] = item.Value as string;
            }
        }

        /// <summary>
        /// Writes the values into the settings; with none, the settings are left as they are.
        /// </summary>
        public void Save(SettingsManager settings)
        {
            if (m_Values.Count == 0)
            {
                return;
            }
            IContainer container = settings.GetContainer(SettingsManager.ID_DIALOGSETTINGS, SettingsManager.NAME_DIALOGSETTINGS, settings.Configuration);
            foreach (KeyValuePair<string, string> pair in m_Values)
            {
                IItem item = container.EnsureGetSubItems<IItem>().FirstOrDefault(x => x.Name == pair.Key);
                if (item == null)
                {
                    item = settings.Serialize<IItem>(new ValueItem<string>(pair.Key));
                    item.ID = Guid.NewGuid();
                    container.Items.Add(item);
                }
                item.Value = pair.Value;
            }
        }
    }
}
