using System.Linq;
using System;
using System.IO;
using FenreRix.ScriptEditor.Shared;
using System.Xml.Serialization;
using FenreRix.Configuration.XML;
using FenreRix.Engine.Shared;
using FenreRix.Engine.Shell;
using System.Xml.Linq;
using FenreRix.Engine;
using System.Collections.Generic;

namespace FenreRix
{
    /// <summary>
    /// Represents configuration in AdminScrip for PowerGUI.
    /// </summary>
    public class XMLSettingsManager : SettingsManager
    {


        private string m_UserPath;
        private List<string> m_PowerPacksFolders;
        private List<string> m_CommandsCacheFolders;
        private string m_MainPage = string.Empty;
        private bool m_FirstStart = false;

        private XMLConfiguration m_Configuration = null;

        /// <summary>
        /// Initialize a new instance of class <see cref="XMLSettingsManager" />.
        /// </summary>
        public XMLSettingsManager()
        {

			// The redirection file is read first, because the PathRedirector it builds can
			// override the add-on folders, the main page and the lockdown file set up below.
			string redirectionPath = InitCfgFile(ProductFolder.SpecialFile.Redirection,ProductFolder.SpecialFile.OldRedirection);

			PathRedirector pathRedirector = new PathRedirector(redirectionPath);

			// m_FirstStart is true only when the user settings file was just copied from the
			// install folder. Update uses it to force the host language to be rewritten.
			m_UserPath = InitCfgFile(ProductFolder.UserDataFolder,ProductFolder.SpecialFile.ConsoleConfig,ProductFolder.SpecialFile.OldConsoleConfig,out m_FirstStart);
			InitPowerPacksFolders(pathRedirector);
            InitCommandsCacheFolders(pathRedirector);

			m_MainPage = pathRedirector.MainPage;

	        // A lockdown path given by the redirector takes precedence over this file. See
	        // InitLockdown.
	        string lockDownPath = InitCfgFile(ProductFolder.SpecialFile.Lockdown,ProductFolder.SpecialFile.OldLockdown);
			InitLockdown(pathRedirector, lockDownPath);

        }

		/// <summary>
		/// Iniit cfg file
		/// </summary>
		/// <param name="strName">new name of cfg file</param>
		/// <param name="strOldName">old name of cfg file</param>
		public static string InitCfgFile(string strName,string strOldName)
        {
            // In snapshot mode the file is read straight from the install folder, with no copy
            // into user data and no rename of the old name.
            if (SnapshotManager.IsSnapshotMode)
            {
                return Path.Combine(ProductFolder.ExecuteFolder, strName);
            }
            else
            {
			
				 bool fromDefault = false;
			    return InitCfgFile(ProductFolder.UserDataFolder, strName, strOldName, out fromDefault);
            }
        }

		/// <summary>
		/// Iniit cfg file
		/// </summary>
		/// <param name="strPath">Path of file</param>
		/// <param name="strName">new name of cfg file</param>
		/// <param name="strOldName">old name of cfg file</param>
		/// <param name="FromDefault">set true if file copies from executed folder</param>
		public static string InitCfgFile(string strPath, string strName,string strOldName,out bool FromDefault)
		{
			string path = Path.Combine(strPath, strName);
			string oldPath = Path.Combine(strPath, strOldName);

			// Makes sure the file exists under its new name. If needed, it renames the old-named
			// file or copies a default from the install folder. The path is returned even when
			// neither exists.
			RegenerateCfgFile
				(
				path,
				oldPath,
				out FromDefault
				);

			return path;
		}

		/// <summary>
		/// Init Smart Folders folder path
		/// </summary>
		private void InitPowerPacksFolders(PathRedirector pathRedirector)
		{
			// Redirected folders replace the default add-on folder; they are not added to it.
			if (pathRedirector.PowerPacksFolders != null)
			{
				m_PowerPacksFolders = new List<string>(pathRedirector.PowerPacksFolders);
			}
			else
			{
                List<string> paths = new List<string>();
                paths.Add(Path.Combine(ProductFolder.ExecuteFolder, ProductFolder.SpecialFolder.PowerPacks));
				m_PowerPacksFolders = paths;
			}
		}

		/// <summary>
		/// Init commands cache path folder
		/// </summary>
		private void InitCommandsCacheFolders(PathRedirector pathRedirector)
		{
            List<string> paths = new List<string>();

            // The common and user command paths are always listed first, whether or not they
            // exist. Redirected folders are added after them only when they exist, and missing
            // ones are dropped without notice.
            paths.Add(ProductFolder.CommandsPathCommon);
            paths.Add(ProductFolder.CommandsPathUser);

            if (pathRedirector.CommandsCacheFolders != null)
            {
                foreach (var path in pathRedirector.CommandsCacheFolders)
                {
                    if (Directory.Exists(path))
                    {
                        paths.Add(path);
                    }
                }
            }

            m_CommandsCacheFolders = paths;
		}

		/// <summary>
		/// Get Main page value
		/// </summary>
		private string GetMainPage()
		{
			string mainPage = m_MainPage;

			// The redirected main page takes precedence. The stored home item is read only when no
			// redirect is set and a configuration is loaded.
			if (string.IsNullOrEmpty(mainPage) && Configuration != null)
			{
				IItem item = this[ID_HOME];
				if (item != null && !string.IsNullOrEmpty((string)item.Value))
				{
					mainPage = (string) item.Value;
				}
			}
			// Environment variables are expanded each time the page is read, not when it is
			// stored.
			if (!string.IsNullOrEmpty(mainPage))
			{
				//expandvars
				mainPage = Environment.ExpandEnvironmentVariables(mainPage);
			}
			return mainPage;
		}

		/// <summary>
		/// Init Lockdown
		/// </summary>
		private static void InitLockdown(PathRedirector pathRedirector, string LockDownPath)
		{
			//use lockdown file from PathRedirect
			string redirectLockDown = pathRedirector.Lockdown;
			if (!string.IsNullOrEmpty(redirectLockDown))
			{
				LockDownPath = redirectLockDown;
			}

			FenreRix.Configuration.LockdownConfiguration.InitLockdownReference(LockDownPath);

		}

		/// <summary>
		/// Regenerate Cfg files without PowerPacks folder
		/// </summary>
		/// <param name="strPath">Path of file</param>
		/// <param name="FromDefault">set true if file copies from executed folder</param>
		private static void RegenerateCfgFile(string strPath, string strOldPath, out bool FromDefault)
		{
			FromDefault = false;

			// FileExists also renames a file found only under the old name to the new name, so an
			// existing old file is migrated here rather than replaced by a default.
			if (!FileExists(strPath, strOldPath))
			{
                    // Correct path
                    string folder = Path.GetDirectoryName(strPath);
                    if (!Directory.Exists(folder))
                    {
                        Directory.CreateDirectory(folder);
                    }

                    // The default takes its name from the user path, for example the same file
                    // name inside ExecuteFolder. An old-named default in the install folder is
                    // also renamed there.
                    string path = Path.Combine(ProductFolder.ExecuteFolder, Path.GetFileName(strPath));
                    string oldPath = Path.Combine(Path.GetDirectoryName(path), Path.GetFileName(strOldPath));
				if (FileExists(path,oldPath))
				{
					// Copy does not overwrite. It is reached only when the target is absent.
					File.Copy(path, strPath);
					FromDefault = true;
				}
			}
		}

        /// <summary>
        /// Gets the user settings path.
        /// </summary>
        /// <value>The user settings path.</value>
        public override string UserPath
        {
            get { return m_UserPath; }
        }

        /// <summary>
        /// Gets the user folder, where information are saved when using the BackUp() method.
        /// </summary>
        public override string UserFolder
        {
            get { return Path.GetDirectoryName(m_UserPath); }
        }

        /// <summary>
        /// Gets a list of folder or files that contain powerpacks.
        /// </summary>
        public override IEnumerable<string> PowerPacksFolders
        {
            get { return m_PowerPacksFolders; }
        }

        /// <summary>
        /// Gets a list of folder or files that contain the commands cache files.
        /// </summary>
        public override IEnumerable<string> CommandsCacheFolders
        {
            get { return m_CommandsCacheFolders; }
        }

        /// <summary>
        /// Gets the main page.
        /// </summary>
		public override string MainPage
		{
			get { return GetMainPage(); }
		}

        /// <summary>
        /// Initialize a new instance of class <see cref="XMLSettingsManager" />.
        /// </summary>
        /// <param name="path">Path for configuration files.</param>
        public XMLSettingsManager(string path) : this()
        {
            if (!string.IsNullOrEmpty(path))
            {
                // A path to an existing file keeps only the file name, inside the user data
                // folder. Any other path is treated as a folder that holds the console
                // configuration file.
                if (Path.HasExtension(path) && File.Exists(path))
                {
					m_UserPath = Path.Combine(ProductFolder.UserDataFolder, Path.GetFileName(path));
                }
                else
                {
                    //if path is folder
					m_UserPath = Path.Combine(path, ProductFolder.SpecialFile.ConsoleConfig);
                }
            }
        }
        /// <summary>
		/// Move path to alternate path if possible
        /// </summary>
		/// <param name="path">Path</param>
		/// <param name="strAlternatePath">Alternate path</param>
        /// <returns>True if file exists</returns>
		public static bool FileExists(string path,string strAlternatePath)
        {
			// Renames only when the main path is missing and the alternate exists, so an existing
			// main file is never overwritten.
			if (!File.Exists(path			) && File.Exists(strAlternatePath))
			{
				File.Move(strAlternatePath, path);
			}
         
            return File.Exists(path);
        }

        /// <summary>
        /// Loads the configuration from a specified file.
        /// </summary>
        /// <param name="file">The file from which the configuration should be loaded.</param>
        /// <returns><see cref="XMLConfiguration" /> object that contains the application configuration.</returns>
        public static XMLConfiguration LoadConfiguration(string file)
        {
            return LoadConfiguration_(file, null, false);
        }

        private static XMLConfiguration LoadConfiguration_(string file,
			XmlNodeEventHandler unkNode, bool decompress)
        {
            return XmlUtils.LoadConfiguration
				<XMLConfiguration>(file, unkNode, decompress);
        }

        /// <summary>
        /// Loads the configuration from a specified file.
        /// </summary>
        /// <param name="file">The file from which the configuration should be loaded.</param>
        /// <param name="unkNode">The object that will process unknown nodes found in the XML file.</param>
        /// <returns><see cref="XMLConfiguration" /> object that contains the application configuration.</returns>
        public XMLConfiguration LoadConfiguration(string file,XmlNodeEventHandler unkNode)
        {
            return LoadConfiguration(file, unkNode,false);
        }

        /// <summary>
        /// Loads the configuration from a specified file.
        /// </summary>
        /// <param name="file">The file from which the configuration should be loaded.</param>
        /// <param name="unkNode">The object that will process unknown nodes found in the XML file.</param>
        /// <param name="decompress">if set to <c>true</c> decompress data.</param>
        /// <returns><see cref="XMLConfiguration" /> object that contains the application configuration.</returns>
        public XMLConfiguration LoadConfiguration(string file, XmlNodeEventHandler unkNode, bool decompress)
        {
            XMLConfiguration xmlCfg = LoadConfiguration_(file,unkNode,decompress);
            
            // The order matters: the root id is fixed first, then the actions are converted, then
            // the icon ids are corrected. Each step works on the output of the one before.
            UpgradeFromPreviousVersion(xmlCfg);

            //convert actions to categories and moves all actions into first category
            ActionToCategoriesConverter.Convert(xmlCfg,this);

            //correct icons container's ids
            CorrectIconsContainer(xmlCfg, this);

            return xmlCfg;
        }

        /// <summary>
        /// Gets the item that has the specified id.
        /// </summary>
        /// <param name="id">The id of the item.</param>
        /// <param name="cfg">The configuration in wich to look for the item.</param>
        /// <returns>The item with the specified id.</returns>
        public static IItem GetItem(Guid id, XMLConfiguration cfg)
        {
            // The recursive calls pass each child container as cfg, so this throws only for the
            // top-level call. The search is depth-first, and the first match in document order is
            // returned.
            if (cfg == null)
            {
                throw new InvalidOperationException();
            }
            else if (id == cfg.ID)
            {
                return cfg;
            }
            else
            {
                IItem result = null;
                foreach (IItem item in cfg.Items)
                {
                    if (item.ID == id)
                    {
                        result = item;
                        break;
                    }
                    else
                    {
                        IContainer items = item as IContainer;
                        if (items != null)
                        {
                            result = GetItem(id, items);
                            if (result != null)
                            {
                                break;
                            }
                        }
                    }
                }
                return result;
            }
        }
        /// <summary>
        /// Converts from a settings configuration object to another version.
        /// </summary>
        public override void Update()
        {
            // UpdateHostLanguage returns true only when it changed something. The settings are
            // then written and reloaded so that the saved file and the memory agree.
            if (UpdateHostLanguage(m_FirstStart))
            {
                m_FirstStart = false;

                //we saved some setting, so save even now
                Save();

                //And load settings from another configuration file
                Load();
            }
        }
        private bool UpdateHostLanguage(bool update)
        {
            bool isUpdated = false;
            IContainer hostType = this[ID_HOSTTYPE] as IContainer;
            if (hostType == null)
            {
                IItem temp = this[ID_HOSTTYPE];
                if (temp != null)
                {
                    // An existing host-type item that is not a container is replaced by an empty
                    // container with the same id. Its old value is dropped.
                    hostType = Serialize<IContainer>(new  ContainerItem<string>(NAME_HOSTTYPE));
                    hostType.ID = temp.ID;
                    ReplaceItem(hostType.ID, hostType, Configuration);
                    isUpdated = true;
                }
            }
            if (hostType != null)
            {
                IItem hostLanguage = GetItem(ID_HOSTLANGUAGE, hostType);
                // The language is added when it is missing. It is overwritten with the current UI
                // culture only on first start.
                if (hostLanguage == null || update)
                {
                    string culture = SystemUICulture.Name;

                    if (hostLanguage == null)
                    {
                        hostLanguage = Serialize<IItem>(new ValueItem<string>(NAME_HOSTLANGUAGE));
                        hostLanguage.ID = ID_HOSTLANGUAGE;
                        hostLanguage.Value = culture;
                        hostType.Items.Add(hostLanguage);
                    }
                    else
                    {
                        hostLanguage.Value = culture;
                    }
                    isUpdated = true;
                }
            }
            return isUpdated;
        }
        /// <summary>
        /// Gets the configuration managed by this instance.
        /// </summary>
        /// <value>The configuration.</value>
        public override IContainer Configuration
        {
            get { return m_Configuration; }
        }

        private static void UpgradeFromPreviousVersion(XMLConfiguration cfg)
        {
            IItem item = GetItem(ID_VERSION, cfg);
            if (item != null)
            {
                // The stored version must parse as a Version, or the constructor throws and the
                // load fails.
                Version version = new Version((string)item.Value);
                if (version < new Version("1.6.0.606"))
                {
                    // In older files the root item has an empty id. It is given the shell part id.
                    IItem rootItem = GetItem(Guid.Empty, cfg);
                    if (rootItem != null)
                    {
                        rootItem.ID = ID_SHELLPART;
                    }
                }
            }
        }

        /// <summary>
        /// Loads the configuration from the user path.
        /// </summary>
        /// <exception cref="FileNotFoundException">
        /// There is no user settigs or the user settigs path is empty
        /// </exception>
        public override void Load()
        {
            // If the settings file is missing, the backup is copied in before loading. If both are
            // missing, loading the file fails.
            if (!File.Exists(UserPath) && File.Exists(UserPath + ProductFolder.SpecialExtension.Backup))
            {
                File.Copy(UserPath + ProductFolder.SpecialExtension.Backup, UserPath);
            }

            m_Configuration = LoadConfiguration(UserPath, new
                XmlNodeEventHandler(ser_UnknownNode));

            DialogSettings.Load(this);
            base.Load();
        }

        /// <summary>
        /// Saves the configuration to the user path
        /// </summary>
        /// <exception cref="InvalidOperationException">
        /// The configuration is not available at this time.
        /// Check if <see cref="SettingsManager.LoadConfiguration()" /> has been called
        /// before attempting to save the configuration.
        /// </exception>
        public override void Save()
        {
            if (m_Configuration == null)
            {
                throw new InvalidOperationException();
            }

            // Dialog settings are written into the configuration before it is serialized, so they
            // are kept in the file.
            DialogSettings.Save(this);
            IItem item = this[ID_VERSION];
            if (item != null)
            {
                item.Value = GetProductVersion();
            }
            XmlUtils.SaveConfiguration(UserPath, m_Configuration);
        }

        /// <summary>
        /// Get current product version
        /// </summary>
        /// <returns>Product Version</returns>
        protected virtual string GetProductVersion()
        {
            return VersionInfo.Version.ProductVersion;
        }
        
        /// <summary>
        /// Prepares for action before a session is closed and another opened.
        /// </summary>
        /// <exception cref="InvalidOperationException">
        /// The configuration is not available at this time.
        /// Check if <see cref="SettingsManager.LoadConfiguration()" /> has been called
        /// before attempting to backup the configuration.
        /// </exception>
        public override void BackUp()
        {
            if (m_Configuration == null)
            {
                throw new InvalidOperationException();
            }

            IItem item = this[ID_VERSION];
            if (item != null)
            {
                item.Value = GetProductVersion();
            }
            XmlUtils.SaveConfiguration(UserPath + ProductFolder.SpecialExtension.Backup, m_Configuration);
        }

        /// <summary>
        /// Restores all settings from the previous session via <see cref="SettingsManager.BackUp()" />.
        /// </summary>
        /// <exception cref="InvalidOperationException">
        /// There is no backup to retore.
        /// </exception>
        public override void Restore()
        {
            // First start is cleared before the check, so it stays cleared even when the restore
            // throws.
            m_FirstStart = false;
            if (!File.Exists(UserPath + ProductFolder.SpecialExtension.Backup))
            {
                throw new InvalidOperationException();
            }
            // Replaces the settings file with the backup, and the backup file is consumed. Passing
            // null for the third argument keeps no copy of the replaced file. The settings in
            // memory are not reloaded.
            File.Replace(UserPath + ProductFolder.SpecialExtension.Backup, UserPath, null);
        }

        /// <summary>
        /// Loads the configuration from a specified file.
        /// </summary>
        /// <param name="file">The file from which the configuration should be loaded.</param>
        /// <typeparam name="T">The type of the item</typeparam>
        /// <returns>
        ///   <see cref="XMLConfiguration" /> object that contains the application configuration.
        /// </returns>
        public override IContainer LoadFrom<T>(string file)
        {
            return LoadFrom<T>(file,false);
        }

        /// <summary>
        /// Loads the configuration from a specified file.
        /// </summary>
        /// <param name="file">The file from which the configuration should be loaded.</param>
        /// <param name="decompress">if set to <c>true</c> decompress data.</param>
        /// <typeparam name="T">The type of the item</typeparam>
        /// <returns>
        ///   <see cref="XMLConfiguration" /> object that contains the application configuration.
        /// </returns>
        /// <remarks>The nodes that do not have a handler specified are returned, flatten as children of 
        /// the root node.</remarks>
        public override IContainer LoadFrom<T>(string file, bool decompress)
        {
            XMLConfiguration xmlCfg = LoadConfiguration(file,
                new XmlNodeEventHandler(ser_UnknownNode),decompress);

            List<T> tempList = new List<T>();

            foreach (IItem item in xmlCfg.Items)
            {
                tempList.Add((T)Deserialize<T>(item));
            }

            xmlCfg.Items.Clear();

            foreach (IItem item in tempList)
            {
                xmlCfg.Items.Add(item);
            }

            return xmlCfg;
        }

        /// <summary>
        /// Loads the configuration from a specified file.
        /// </summary>
        /// <param name="file">The file from which the configuration should be
        /// loaded.</param>
        /// <typeparam name="T">The type of the item.</typeparam>
        /// <returns><see cref="XMLConfiguration" />
        /// object that contains the application configuration.</returns>
        public override IContainer LoadFromPowerPack<T>(string file)
        {
            IContainer cfg = LoadFrom<T>(file);

            Guid ppGuid = cfg.ID;

            // A power pack with no id takes the id of the first item under its navigation part. If
            // there is none, it gets a new Guid, so the result never has an empty id.
            if (ppGuid.Equals(Guid.Empty))
            {
                foreach (IItem item in cfg.Items)
                {
                    if (item.ID == ID_NAVIGATIONPART)
                    {
                        IContainer nav = item as IContainer;
                        if (nav == null || nav.Items.Count == 0)
                        {
                            break;
                        }
                        ppGuid = nav.Items[0].ID;
                        break;
                    }
                }
            }

            if (ppGuid.Equals(Guid.Empty))
            {
                ppGuid = Guid.NewGuid();
            }

            cfg.ID = ppGuid;
            SetPowerPackID(cfg, ppGuid);
            return cfg;
        }

        /// <summary>
        /// Saves the configuration to a specified file.
        /// </summary>
        /// <param name="file">The file in which the configuration should be saved.</param>
        /// <param name="cfg">The configuration.</param>
        public override void SaveAs(string file, IContainer cfg)
        {
            SaveAs(file, cfg, false);
        }

        /// <summary>
        /// Saves the paret of configuration to a specified file.
        /// </summary>
        /// <param name="file">The file in which the configuration should be saved.</param>
        /// <param name="cfg">The configuration.</param>
        /// <param name="comperess"><c>True</c> if  write compressed, otherwise <c>false</c>
        /// </param>
        public override void SaveAs(string file, IContainer cfg,bool comperess)
        {
            IContainer container = Serialize(cfg);

            XMLConfiguration xmlConfiguration = new XMLConfiguration();

            xmlConfiguration.ID = container.ID;
            xmlConfiguration.Name = container.Name;
            xmlConfiguration.Type = container.Type;
            xmlConfiguration.Value = container.Value;

            foreach (IItem item in container.Items)
            {
                ((IContainer)xmlConfiguration).Items.Add(item);
            }

            // Sets the product version that this file requires before writing.
            SetRequiredProductVersion(xmlConfiguration);

            XmlUtils.SaveConfiguration
                (
                    file,
                    xmlConfiguration,
                    comperess
                );
        }

        /// <summary>
        /// Saves the parct of configuration to a specified file.
        /// </summary>
        /// <param name="file">The file in which the configuration should be saved.</param>
        /// <param name="cfg">The configuration.</param>
        /// <param name="exts">PowerPack management extensions container</param>
        public override void SavePowerPack(string file, IContainer cfg,
            IContainsPowerPackManagementExtensions exts)
        {
            IContainer container = Serialize(cfg);

            XMLConfiguration xmlCfg = new XMLConfiguration();

            xmlCfg.ID = container.ID;
            xmlCfg.Name = container.Name;
            xmlCfg.Type = container.Type;
            xmlCfg.Value = container.Value;

            foreach (IItem item in container.Items)
            {
                XmlUtils.TreeWalk(item, (ref IItem node, ref bool bBreak)
                    =>
                {
                    // Power pack ids are cleared from every node of the saved tree, so the file
                    // does not record which packs the items came from.
                    node.PowerPackIDs = null;
                }, null);

                ((IContainer)xmlCfg).Items.Add(item);
            }

            //save PowerpacksExtensions Data
            IEnumerable<KeyValuePair<Guid, XElement>> data = exts.Extenstions.Select(x =>
                new
                {
                    Extension = x,
                    Data = (x as IXMLPowerPackDataProvider).
                        GetDataForPowerPack(xmlCfg.ID)
                }).Where(e => e.Data != null).Select(e =>
                        new KeyValuePair<Guid,XElement>(e.Extension.ID, e.Data));

            xmlCfg.ExtensionsData = data.ToList();
            
            XmlUtils.SaveConfiguration
                (
                    file,
                    xmlCfg
                );
        }

        /// <summary>
        /// Gets the <see cref="PowerGUI.Configuration.IItem" /> with the specified id
        /// from the current configuration.
        /// </summary>
        public override IItem this[Guid id]
        {
            get { return GetItem(id, m_Configuration); }
        }
        /// <summary>
        /// Serialize the specified item
        /// </summary>
        // ReSharper disable once RedundantNameQualifier
        public override T Serialize<T>(T item)
        {

            IItem tempCfg = (IItem)SerializeItem(item);

            IContainer tempContainer = item as IContainer;

            //Correct IconFolder Place
            if(tempContainer!=null)
            {
                XMLContainer finalCfg = (XMLContainer) tempCfg;
                

                foreach (IItem itm in tempContainer.Items)
                {
                    // Children with this exact name are never copied into the serialized
                    // container.
                    if(itm.Name == "subitems_60c1100a-a56d-4808-b96d-be71400d78c8")
                        continue;
                    // Children are serialized recursively, so the whole subtree is converted to
                    // XML item types.
                    finalCfg.Items.Add(Serialize(itm));
                }

                return (T)(object)finalCfg;
            }

            // ReSharper disable once RedundantTypeArgumentsOfMethod
            return (T)(object)tempCfg;
        }

        /// <summary>
        /// Deserialize the specified item
        /// </summary>
        public override IItem Deserialize<T>(IItem item)
        {

            IItem tempItem = DeserializeItem<T>(item);
            
            IContainer tempContainer = item as IContainer;

            //Correct IconFolder Place
            if (tempContainer != null)
            {
                IContainer finalItem = tempItem as IContainer;
                if (finalItem != null)
                {
                    foreach (IItem itm in tempContainer.Items)
                    {
                        // Rebuilds the child tree recursively, so each nested item is also
                        // deserialized as T.
                        finalItem.Items.Add(Deserialize<T>(itm));
                    }
                }
            }

            return tempItem;
        }


        /// <summary>
        /// Serialize the specified item
        /// </summary>
        public override T SerializeItem<T>(T item)
        {
            // Containers become XMLContainer and every other item becomes XMLValueItem. Serialize
            // casts to XMLContainer whenever the input is a container, so the two checks must stay
            // in step.
            IItem tempCfg = (item is IContainer) ? (IItem)new XMLContainer(item) : (IItem)new XMLValueItem(item);

            // A value that is itself a container is serialized as a tree first and then converted
            // like any other value.
            tempCfg.Value = (item.Value is IContainer) ? ToContainerXmlValue(item.Value) : ToXmlValue(item.Value);

            return (T)(object)tempCfg;
        }

        /// <summary>
        /// Deserialize the specified item
        /// </summary>
        public override IItem DeserializeItem<T>(IItem item)
        {
            // A plain XML value item that holds a string is always returned as ValueItem<string>,
            // whatever T is. Only other items are built as T.
            if ((item is XMLValueItem) && !(item is XMLContainer))
            {
                if (item.Value != null && item.Value.GetType() == typeof(string))
                {
                    return new ValueItem<string>(item) { Value = FromXmlValue(item.Value) };
                }
            }

            // For a reference type default(T) is null, so a fresh T is created to call CreateCopy
            // on. This requires T to have a parameterless constructor.
            T temp = default(T) != null ? default(T) : Activator.CreateInstance<T>();

            T result = (T)(object)temp.CreateCopy(item, true);

            result.Value = FromXmlValue(item.Value);

            return result;
        }

        private static void ser_UnknownNode(object sender, XmlNodeEventArgs e)
        {
            // Script text stored as CDATA is not bound by the serializer, so it is copied into the
            // XMLScript by hand.
            if (e.NodeType == System.Xml.XmlNodeType.CDATA)
            {
                XMLScript scriptPart = e.ObjectBeingDeserialized as XMLScript;
                if (scriptPart != null)
                {
                    scriptPart.Script = e.Text;
                }
            }
        }

        private object ToContainerXmlValue(object value)
        {
            return ToXmlValue(Serialize((IContainer) value));
        }

        /// <summary>
        /// Maps the command, command info, filter and script-block types to their XML types. Any
        /// other value is returned unchanged and serialized as it is. FromXmlValue is the reverse
        /// mapping.
        /// </summary>
        private static object ToXmlValue(object value)
        {
            MonadCommandInfo info = value as MonadCommandInfo;
            if (info != null)
            {
                // Boolean flags are stored as strings from ToString, so they read "True" or
                // "False". They are turned back into booleans with ToBoolean in FromXmlValue.
                XMLCommandInfo inf = new XMLCommandInfo(info.Name,info.BuiltIn.ToString(),info.Synopsis,info.SnapInName);

                List<XMLCommandParameterSetInfo> temp = new List<XMLCommandParameterSetInfo>();

                foreach (var p in Utils.Ensure(info.ParameterSets))
                {
                    temp.Add(new XMLCommandParameterSetInfo(p.Name,p.IsDefault.ToString(),p.AllCommon.ToString(), p.Parameters));
                }

                // ParameterSets is left unassigned when there are no sets, so an empty list is not
                // stored. On load, Utils.Ensure is applied to ParameterSets before it is
                // enumerated.
                if(temp.Count!=0)
                {
                    inf.ParameterSets = temp.ToArray();
                }

                foreach (MonadCommandParameterInfo p in info.Parameters)
                {
                    XMLCommandParameter xp = new XMLCommandParameter();
                    xp.Name = p.Name;
                    xp.Type = p.Type;
                    xp.DefaultValue = p.DefaultValue;
                    xp.Required = p.Required.ToString();
                    xp.Position = p.Position;
                    xp.PipelineInputByValue = p.PipelineInputByValue.ToString();
                    xp.PipelineInputByName = p.PipelineInputByName.ToString();
                    xp.MultipleValues = p.MultipleValues.ToString();
                    xp.WildcardChars = p.WildcardChars.ToString();
                    xp.Description = p.Description;
                    xp.Prompted = p.Prompted.ToString();
                    xp.Aliases = p.Aliases;

                    inf.Parameters.Add(xp);
                }

                return inf;
            }
            MonadCommand command = value as MonadCommand;

            if (command != null)
            {
                XMLCommand cmd = new XMLCommand();
                cmd.Name = command.Name;
                cmd.NotPrompted = command.NotPrompted;
                foreach (MonadCommandParameter p in command.Parameters)
                {
                    XMLCommandParameter xp = new XMLCommandParameter();
                    xp.Name = p.Name;
                    xp.Type = p.Type;

                    // SecureString values are never written, so a saved command keeps only the
                    // name, type and Prompted flag of such a parameter.
                    if(p.SysType!=typeof(System.Security.SecureString))
                    {
                        xp.SetValuesFromStringArray(p.GetValuesAsStringArray());
                    }

                    xp.Prompted = p.Prompted.ToString();
                    cmd.Parameters.Add(xp);
                }
                return cmd;
            }
            MonadFilter filter = value as MonadFilter;

            if (filter != null)
            {
                return new XMLFilter
                           {
                               field = filter.FieldName, 
                               Operator = filter.Op.ToString(),
                               type = filter.ValueType, 
                               Values = filter.GetValuesAsStringArray()
                           };
            }
            MonadScriptBlock script = value as MonadScriptBlock;

            if (script != null)
            {
                return new XMLScript
                           {
                               Script = script.Script
                           };
            }
            return value;
        }

        /// <summary>
        /// The reverse of ToXmlValue. Values of any other type pass through unchanged.
        /// </summary>
        private static object FromXmlValue(object value)
        {
            XMLCommandInfo commandInfoXml = value as XMLCommandInfo;
            if (commandInfoXml != null)
            {
                List<MonadCommandParameterSetInfo> parameterSets = new List<MonadCommandParameterSetInfo>();
                foreach (XMLCommandParameterSetInfo p in Utils.Ensure(commandInfoXml.ParameterSets))
                {
                    parameterSets.Add(new MonadCommandParameterSetInfo(p.Name, p.IsDefault, p.AllCommon, p.Parameters));
                }
                List<MonadCommandParameterInfo> parameters = new List<MonadCommandParameterInfo>();
                foreach (XMLCommandParameter p in commandInfoXml.Parameters)
                {
                    MonadCommandParameterInfo info = new MonadCommandParameterInfo(p.DefaultValue,
                        p.Description,p.MultipleValues.ToBoolean(),
                        p.Name,p.PipelineInputByValue.ToBoolean(),
                        p.PipelineInputByName.ToBoolean(),
                        p.Position,p.Required.ToBoolean(),
                        p.Type,p.WildcardChars.ToBoolean(),
                        p.Prompted.ToBoolean(),p.Aliases);

                    parameters.Add(info);
                }

                return new MonadCommandInfo(commandInfoXml.BuiltIn.ToBoolean(), commandInfoXml.Name,
                    commandInfoXml.SnapInName, commandInfoXml.Synopsis, parameterSets, parameters);
            }
            XMLCommand commandXml = value as XMLCommand;
            if (commandXml != null)
            {
                MonadCommand command = new MonadCommand(commandXml.Name);
                command.NotPrompted = commandXml.NotPrompted;

                MonadCommandInfo sometimesNeedsPromptCommandInfo = null;
                bool evaluateAutoPrompt = false;

                // Auto-prompting is considered only when the command is not marked NotPrompted and
                // none of its stored parameters is marked Prompted. If any stored parameter is
                // marked Prompted, the stored flags are used as they are.
                if (!command.NotPrompted)
                {
                    evaluateAutoPrompt = true;
                    foreach (XMLCommandParameter p in commandXml.Parameters)
                    {

                        // bool.Parse throws on any text other than "True" or "False"
                        // (case-insensitive, surrounding spaces allowed). A null flag is skipped
                        // here, but an empty string reaches bool.Parse.
                        if (p.Prompted != null && bool.Parse(p.Prompted))
                        {
                            evaluateAutoPrompt = false;
                            break;
                        }

                    }

                    if (evaluateAutoPrompt)
                    {
                        sometimesNeedsPromptCommandInfo = MonadCommandFactory.GetCommand(command.Name); 
                    }
                }

                //add prompted when no parameters
                if (commandXml.Parameters.Count == 0 && sometimesNeedsPromptCommandInfo!=null)
                {
                    foreach (MonadCommandParameterInfo p in sometimesNeedsPromptCommandInfo.Parameters)
                    {
                        if(p.Prompted)
                        {
                            MonadCommandParameter commandParameter = MonadCommandParameter.CreateFromMonadCommandParameterInfo(p);
                            commandParameter.Prompted = p.Prompted;
                            command.Parameters.Add(commandParameter);
                        }
                    }
                }
                else
                {
 

                    // The description is looked up even when auto-prompting is off. It gives the
                    // current parameter type, which takes precedence over the stored type when the
                    // names match.
                    if (sometimesNeedsPromptCommandInfo == null)
                    {
                        sometimesNeedsPromptCommandInfo = MonadCommandFactory.GetCommand(command.Name);    
                    }


                    foreach (XMLCommandParameter p in commandXml.Parameters)
                    {
                        MonadCommandParameterInfo currentParameter = null;

                        if(sometimesNeedsPromptCommandInfo != null)
                        {
                            foreach(MonadCommandParameterInfo inf in sometimesNeedsPromptCommandInfo.Parameters)
                            {
                                // Parameter names are matched case-insensitively.
                                if(string.Compare(inf.Name, p.Name, true) == 0)
                                {
                                    currentParameter = inf;
                                    break;
                                }
                            }
                        }

                        string type = currentParameter != null
                                          ? currentParameter.Type
                                          : p.Type;

                        string[] values = MonadCommandParameter.GetStringArrayFromValuesOrValue(p.GetValuesAsStringArray(), type, p.Value_);

                        MonadCommandParameter param = new MonadCommandParameter(p.Name, values, type);

                        if (evaluateAutoPrompt)
                        {
                            // When auto-prompting, the live description's Prompted flag takes
                            // precedence over the stored one. The stored flag is used only when no
                            // description matches.
                            param.Prompted = currentParameter != null ? currentParameter.Prompted : (!string.IsNullOrEmpty(p.Prompted) && bool.Parse(p.Prompted));
                        }
                        else
                        {
                            param.Prompted = !string.IsNullOrEmpty(p.Prompted) && bool.Parse(p.Prompted);
                        }
                        command.Parameters.Add(param);
                    }
                }
                return command;
            }
            XMLFilter filter = value as XMLFilter;
            if (filter != null)
            {
                return MonadFilter.CreateMondaFilter 
                    (
                    filter.field, 
                    filter.Operator, 
                    filter.type,
                    filter.Values, 
                    filter.LeftPart, 
                    filter.RightPart
                    );
            }
            XMLScript script = value as XMLScript;
            if (script != null)
            {
                return new MonadScriptBlock(script.Script);
            }
            return value;
        }

        /// <summary>
        /// Saves the configuration to the user path.
        /// </summary>
        /// <exception cref="InvalidOperationException">
        /// There is no configuration loaded.
        /// </exception>
        /// <param name="parts">Parts to save.</param>
        public override void SaveParts(IList<Guid> parts)
        {
            if (m_Configuration == null)
            {
                throw new InvalidOperationException();
            }
            // Returns early on a null or empty list, so the file is not rewritten. The loaded
            // check above still throws first when no configuration is loaded.
            if (parts == null ||  parts.Count == 0)
            {
                return;
            }
            // Rereads the file on disk, so that only the listed parts take in-memory state. Every
            // other item keeps what is already stored in the file.
            XMLConfiguration cfg = LoadConfiguration(UserPath,
                new XmlNodeEventHandler(ser_UnknownNode));

            foreach (Guid id in parts)
            {
                IItem item = GetItem(id, Configuration);
                if (item != null)
                {
                    // A part that is missing from the file cannot be replaced. MoveItem is then
                    // given the file's configuration, the live configuration and the item, to
                    // bring that part into the file's configuration.
                    if (!ReplaceItem(id, item, cfg))
                    {
                        MoveItem(cfg, Configuration, item);
                    }
                }
            }


            XmlUtils.SaveConfiguration
                (
                UserPath,
                cfg);
        }

        public override void SaveWithOutParts(IList<Guid> parts)
        {
            if (m_Configuration == null)
            {
                throw new InvalidOperationException();
            }
            // With nothing to exclude, this is the same as a full save.
            if (parts == null || parts.Count == 0)
            {
                Save();
                return;
            }
            XMLConfiguration cfg = LoadConfiguration(UserPath,
                                                 new XmlNodeEventHandler(ser_UnknownNode));
            List<IItem> items = new List<IItem>();
            foreach (Guid id in parts)
            {
                IItem itemT = GetItem(id, Configuration);
                IItem item = GetItem(id, cfg);
                if (itemT != null && item != null)
                {                    
                    // Swaps each listed part in the live configuration for its on-disk copy, so
                    // that the Save below writes the file's version of that part. The live items
                    // are kept in the list to be put back afterwards.
                    ReplaceItem(id, item, Configuration);
                    items.Add(itemT);
                }
            }


            // Save writes the whole live configuration, which now holds the on-disk versions of
            // the listed parts. The parts are therefore written unchanged, and every other item
            // gets the in-memory state.
            Save();

            // Puts the live items back, so that after the call the in-memory configuration is as
            // it was before. A part found in only one of the two configurations was never swapped,
            // so it is saved from memory.
            foreach(IItem item in items)
            {
                ReplaceItem(item.ID, item, Configuration);
            }
        }

        public static void CreateEmptyConfigFile(string fileName, bool force)
        {
            XmlUtils.CreateEmptyConfigFile<XMLConfiguration>
                (
                fileName,
                force,
                new XMLConfiguration()
                );
        }
    }
}
