/*
 * Maps navigation targets (a node GUID or a type name, held in a NavigationID) to HTML page file
 * objects, keeping the bindings in one list that is also serialized as key/file-name pairs. File
 * objects are deduplicated by content through a lazily built index grouped by length, so several
 * bindings can share one file object. Deleting a binding only queues the file's deletion when no
 * binding still refers to its URI; queued deletions run in ExecuteAndClearActions. CreateFrom
 * loads the list from the Html folder under a base path and remembers the settings file that Save
 * later overwrites. The same list feeds snapshot difference reports and power pack export and
 * import.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using FenreRix.Controls;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Linq;
using FenreRix.Parts.Properties;
using FenreRix.Engine.Shared;
using System.IO;

namespace FenreRix.Parts
{
    [Serializable]
    public class WebBrowserSettings : IXMLPowerPackDataProvider, IIDItem
    {
        /// <summary>
        /// Groups file objects by Length so that content is only compared between files of equal
        /// length; for example, files of 120, 120 and 300 characters fall into two buckets. Null
        /// means it must be built again from the bindings.
        /// </summary>
        private Dictionary<long, List<IFileObject>> _hashFilesByLength;
        private Dictionary<long, List<IFileObject>> HashFile
        {
            get
            {
                // Built on first use from every binding's file object; a file object shared by
                // several bindings is added once per binding.
                if (_hashFilesByLength == null)
                {
                    _hashFilesByLength = new Dictionary<long, List<IFileObject>>();
                    foreach (IFileObject fo in from x in index2FileObject select x.Value)
                    {
                        if (!_hashFilesByLength.ContainsKey(fo.Length))
                        {
                            _hashFilesByLength[fo.Length] = new List<IFileObject>();
                        }
                        _hashFilesByLength[fo.Length].Add(fo);
                    }
                }
                return _hashFilesByLength;
            }
        }

        private IWebDataProvider wbProvider;
        private IFileObjectFactory foFactory;
        private IFileObject defaultPageFileObject;


        private IFileObject DefaultPageFileObject
        {
            get
            {
                // Created from the provider's default page on first use; UpdateStringResources
                // replaces it.
                if (defaultPageFileObject == null)
                {
                    defaultPageFileObject = foFactory.GetFileObject(wbProvider.DefaultPage);
                }
                return defaultPageFileObject;
            }
        }

        [XmlArray("items")]
        [XmlArrayItem("item")]
        public SerializebleKeyValuePair<NavigationID, string>[] Items
        {
            get
            {
                // Returns null rather than an empty array when there are no bindings, and each
                // file object is written only as its FileName.
                return this.index2FileObject.Count > 0 ?
                    (from x in index2FileObject select new SerializebleKeyValuePair<NavigationID, string> { Key = x.Key, Value = x.Value.FileName }).ToEnsureArray() :
                    null;
            }
            set
            {
                // Empty input clears both the bindings and the length index; reading HashFile here
                // builds the index before it is cleared.
                if (value == null || value.Length == 0)
                {
                    index2FileObject.Clear();
                    HashFile.Clear();
                }
                else
                {
                    // Appends to the existing bindings and rebuilds each file object from its name
                    // through the factory.
                    foreach (var item in value)
                    {
                        index2FileObject.Add(new SerializebleKeyValuePair<NavigationID, IFileObject>(item.Key, foFactory.GetFileObject(item.Value)));
                    }
                }
            }
        }
        private string _currentFileConfiguration;

        /// <summary>
        /// Resolves its dependencies from the container; XmlSerializer needs this public
        /// parameterless constructor to deserialize.
        /// </summary>
        public WebBrowserSettings()
            : this(InstanceContainerSingleton.Instance.Resolve<IWebDataProvider>(), InstanceContainerSingleton.Instance.Resolve<IFileObjectFactory>())
        { }
       
        List<SerializebleKeyValuePair<NavigationID, IFileObject>> index2FileObject = new List<SerializebleKeyValuePair<NavigationID, IFileObject>>();

        IActionCollection _DeleteActions = new EventHandlerCollection();

        public WebBrowserSettings(IWebDataProvider wdp, IFileObjectFactory argFOFactory)
        {
            wbProvider = wdp;
            foFactory = argFOFactory;
            // The factory must know the data folder before any file object is requested from it.
            foFactory.Initialize(wbProvider.HtmlDataFolder);
            wbProvider.PropertyChanged += (s, arg) =>
            {
                if (arg.PropertyName == "HtmlDataFolder")
                {
                    foFactory.Initialize(wbProvider.HtmlDataFolder);
                    // Entries sharing one file object share its replacement, which the length
                    // index is built from again.
                    var moved = new Dictionary<IFileObject, IFileObject>();
                    foreach (var fo in index2FileObject)
                    {
                        // Each distinct file object is disposed and replaced once, by the object
                        // the new factory gives for its file name.
                        if (!moved.ContainsKey(fo.Value))
                        {
                            fo.Value.Dispose();
                            moved[fo.Value] = foFactory.GetFileObject(fo.Value.FileName);
                        }
                        fo.Value = moved[fo.Value];
                    }
                    // Cleared rather than updated, so the next use of HashFile rebuilds it from
                    // the replacement objects.
                    _hashFilesByLength = null;
                }
            };
        }

        internal void ChangeMainFolder(string htmlDataFolder)
        {
            // Only sets the provider property; any file objects are moved by the PropertyChanged
            // handler registered in the constructor.
            wbProvider.HtmlDataFolder = htmlDataFolder;
        }

        internal bool TryGetPageObject(NavigationID guidOrType, out IFileObject fo)
        {
            // Uses the first matching binding; when none matches, the default page object is
            // returned alongside false, so callers always get a page.
            var items = from x in index2FileObject
                        where NavigationID.IsEqual(guidOrType, x.Key)
                        select x;

            if (items != null && items.Count() > 0)
            {
                fo = items.First().Value;
                return true;
            }
            else
            {
                fo = DefaultPageFileObject;
                return false;
            }
        }
        

        

        public int Count
        {
            get { return index2FileObject.Count(); }
        }


        internal IFileObject GetDefaultFileObject()
        {
            return DefaultPageFileObject;
        }

        internal bool IsExist(NavigationID guidOrType)
        {
            // True when any binding matches guidOrType under NavigationID.IsEqual.
            return !(GetNavigationIDFromSettings(guidOrType) == null);
        }

        internal IEnumerable<string> GetAllTypes()
        {
            // Distinct type names of the ByType bindings only; GUID bindings are left out.
            return (from x in index2FileObject where x.Key.TypeOfBinding == TypeOfBinding.ByType select x.Key.GuidOrType).Distinct();
        }

        internal NavigationID GetNavigationIDFromSettings(NavigationID guidOrType)
        {
            return (from x in index2FileObject where NavigationID.IsEqual(guidOrType, x.Key) select x.Key).FirstOrDefault();
        }

        /// <summary>
        /// Delete runs first so the old file's deletion is queued when no other binding still uses
        /// it, and only then is the new file looked up by content or created.
        /// </summary>
        internal IFileObject AddNewOrEdit(NavigationID guidOrType, string filepath)
        {
            Delete(guidOrType);
            IFileObject fo = GetPowerGUIFile(filepath);
            return AddNewOrCorrectFileObject(guidOrType, fo);
        }

        public void AddPowerPackID(NavigationID navID, Guid ppID)
        {
            // Changes the stored key in place; does nothing when no binding matches.
            var nav = (from x in index2FileObject where NavigationID.IsEqual(navID, x.Key) select x.Key).FirstOrDefault();
            if (nav!=null)
                nav.AddPP(ppID);            
        }
        

        public void RemovePowerPackID(NavigationID navID, Guid ppID)
        {
            var nav = (from x in index2FileObject where NavigationID.IsEqual(navID, x.Key) select x.Key).FirstOrDefault();
            if (nav != null)
                nav.RemovePP(ppID);            
        }

        public void Delete(NavigationID nav)
        {
            // Only the first matching binding is removed.
            var key = (from x in index2FileObject where NavigationID.IsEqual(nav, x.Key) select x).FirstOrDefault();
            if (key == null)            
                return;

            RemoveItem(key);
            // The removed pair is still held in key, so its file object can be checked after the
            // binding is gone.
            CheckAndClearFilesIfNeed(key.Value);
        }

        private void CheckAndClearFilesIfNeed(IFileObject fo)
        {
            // Looks for any remaining binding whose file has the same URI; only when none exists
            // is the file's deletion queued.
            var keyForFileObject = (from x in index2FileObject
                                    where IsEqual(fo, x.Value)
                                    select x).FirstOrDefault();
            if (keyForFileObject == null)
            {
                // The delete is deferred; the file stays on disk until ExecuteAndClearActions runs
                // the queued actions.
                _DeleteActions.AddToDo( (x, y) => fo.Delete());
            }
        }

        internal void ExecuteAndClearActions()
        {
            _DeleteActions.ExecuteAndClear();
        }

        internal IEnumerable<string> GetTypes(IFileObject fo)
        {
            // ByType bindings whose file has the same URI as fo, compared through IsEqual.
            return from x in index2FileObject
                   where x.Key.TypeOfBinding == TypeOfBinding.ByType &&
                         IsEqual(fo, x.Value)
                   select x.Key.GuidOrType;
        }

        internal IEnumerable<string> GetNodes(IFileObject fo)
        {
            // ByGuid bindings for the same file, so GetTypes and GetNodes split one file's
            // bindings by kind.
            return from x in index2FileObject
                   where x.Key.TypeOfBinding == TypeOfBinding.ByGuid &&
                         IsEqual(fo, x.Value)
                   select x.Key.GuidOrType;
        }

        internal void SetTypes(IFileObject fo, IEnumerable<string> types, IEnumerable<Guid> powerPacksIDs)
        {
            // Collected into a list before removal because RemoveItem changes index2FileObject
            // while it is being enumerated.
            var olditems = (from x in index2FileObject
                            where x.Key.TypeOfBinding == TypeOfBinding.ByType &&
                                  0 == System.Uri.Compare(fo.Uri, x.Value.Uri, System.UriComponents.AbsoluteUri, System.UriFormat.SafeUnescaped, StringComparison.InvariantCultureIgnoreCase)
                            select x).ToEnsureList();

            foreach (var item in olditems)
            {
                RemoveItem(item);
            }

            // Every type name gets a new ByType binding to fo carrying the same power pack IDs;
            // GUID bindings to fo are untouched.
            foreach (var item in types.Ensure())
            {
                index2FileObject.Add(new SerializebleKeyValuePair<NavigationID, IFileObject>(new NavigationID(item, TypeOfBinding.ByType, powerPacksIDs), fo));
            }
        }

        private void RemoveItem(SerializebleKeyValuePair<NavigationID, IFileObject> key)
        {
            index2FileObject.Remove(key);
            List<IFileObject> fileObjects;
            // The file object stays in the length index while another binding still uses it.
            if (HashFile.TryGetValue(key.Value.Length, out fileObjects) && !index2FileObject.Any(x => x.Value == key.Value))
            {
                fileObjects.RemoveAll(x => x == key.Value);
            }
        }

        public void RemovePowerPack(Guid ppID)
        {
            // Only the IDs change; a binding whose list becomes empty stays in the list, and the
            // result is written to disk at once.
            var items = (from x in index2FileObject
                         where x.Key.PowerPackIDs != null && x.Key.PowerPackIDs.Contains(ppID)
                         select x).ToEnsureList();
            foreach (var item in items)
            {
                item.Key.PowerPackIDs = item.Key.PowerPackIDs.Where(g => g != ppID).ToEnsureArray();
            }

            Save();

        }

        public void Initialize(SettingsManager settings)
        {
            wbProvider.Initialize(settings);
        }

        public void UpdateStringResources()
        {
            // Rebuilt eagerly rather than reset, so the default page follows the provider's
            // current DefaultPage value.
            defaultPageFileObject = foFactory.GetFileObject(wbProvider.DefaultPage);
        }

        private static bool IsEqual(IFileObject f1, IFileObject f2)
        {
            // Case-insensitive comparison of absolute URIs with safe escapes undone, so URIs
            // differing only in letter case or such escaping count as equal.
            return 0 == System.Uri.Compare(f1.Uri, f2.Uri, System.UriComponents.AbsoluteUri, System.UriFormat.SafeUnescaped, StringComparison.InvariantCultureIgnoreCase);
        }

        private IFileObject AddNewOrCorrectFileObject(NavigationID guidOrType, IFileObject fo)
        {
            var key = (from x in index2FileObject
                       where NavigationID.IsEqual(guidOrType, x.Key)
                       select x).FirstOrDefault();
            // An existing key keeps its identity and only has its power pack IDs synchronized; a
            // new key is cloned so later changes to guidOrType do not affect the stored binding.
            if (key != null)
            {
                key.Key.SynchronizePowerPackIDs(guidOrType.PowerPackIDs == null ? null : guidOrType.PowerPackIDs.ToEnsureList());
                key.Value = fo;
            }
            else
            {
                index2FileObject.Add(new SerializebleKeyValuePair<NavigationID, IFileObject>(guidOrType.Clone(), fo));
            }
            return fo;
        }

        private IFileObject GetPowerGUIFile(IFileObject fo, Func<IFileObject> delCreateNew)
        {
            IFileObject newFile = null;

            List<IFileObject> fileObjects;
            // A bucket for the same length is searched for equal content; the first equal file
            // object is reused.
            if (HashFile.TryGetValue(fo.Length, out fileObjects))
            {
                newFile = fileObjects.Find(x => x.FileContent == fo.FileContent);
            }

            if (newFile == null)
            {
                // The delegate decides which object is stored, and it is added to its length
                // bucket, creating the bucket when this length is new.
                newFile = delCreateNew();

                if (fileObjects == null)
                {
                    fileObjects = new List<IFileObject>();
                    HashFile[fo.Length] = fileObjects;
                }
                fileObjects.Add(newFile);
            }
            return newFile;
        }

        private IFileObject GetPowerGUIFile(string filename, string fileContent, Encoding enc)
        {
            var fo = foFactory.GetFileObject(filename, fileContent, enc);
            // The freshly made object serves as its own replacement when no content match exists.
            var res = GetPowerGUIFile(fo, () => fo);
            // When an existing file was reused and no binding refers to the new object's URI, the
            // new object is queued for deletion as a duplicate.
            if (fo != res && (from x in index2FileObject where IsEqual(x.Value, fo) select x).Any() == false)
                CheckAndClearFilesIfNeed(fo);
            return res;
        }

        private IFileObject GetPowerGUIFile(string filepath)
        {
            // This object is only used to read length and content and is disposed afterwards; a
            // stored copy comes from CreateNewFileObject.
            using (var fo = foFactory.GetFileObject(filepath))
            {
                return GetPowerGUIFile(fo, () => foFactory.CreateNewFileObject(filepath));
            }
        }

        private static string GetSettingsFile(string pathBase)
        {
            // For a base path "base", this is base/Html/Settings.xml, inside the folder GetHtmlDir
            // returns.
            return Path.Combine(pathBase, "Html", "Settings.xml");
        }

        private static string GetHtmlDir(string pathBase)
        {
            return Path.Combine(pathBase, "Html");
        }

        public static WebBrowserSettings CreateFrom(string filepath)
        {
            WebBrowserSettings wbs;
            try
            {
                // Any failure while opening, checking or reading the file falls through to a new
                // default instance instead of propagating.
                XmlSerializer ser = new XmlSerializerFactory().CreateSerializer(typeof(WebBrowserSettings));
                using (XmlTextReader reader = new XmlTextReader(WebBrowserSettings.GetSettingsFile(filepath)))
                {
                    // With no resolver, external resources referenced from the document are not
                    // fetched while it is read.
                    reader.XmlResolver = null;
                    if (!ser.CanDeserialize(reader))
                        throw new ArgumentException();
                    wbs = ser.Deserialize(reader) as WebBrowserSettings;
                }
            }
            catch (Exception)
            {
                wbs = new WebBrowserSettings();
            }
            // Run for both the loaded and the fallback instance, so the data folder always follows
            // filepath.
            wbs.ChangeMainFolder(WebBrowserSettings.GetHtmlDir(filepath));
            // Save writes to this path; it is set only here, so Save needs an instance made by
            // CreateFrom.
            wbs._currentFileConfiguration = WebBrowserSettings.GetSettingsFile(filepath);
            return wbs;
        }

        public void Save()
        {
            // Overwrites the settings file in UTF-8.
            using (StreamWriter writer = new StreamWriter(_currentFileConfiguration, false, Encoding.UTF8))
            {
                var xs = new XmlSerializer(this.GetType());
                XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
                // An empty prefix mapped to the empty namespace keeps the serializer from adding
                // its default namespace declarations to the root element.
                ns.Add("", "");//hack for removing namespaces
                xs.Serialize(writer, this, ns);//hack for removing namespaces
            }
        }

        public static XElement GetDifference(SettingsManager sm1, WebBrowserSettings wbs1, SettingsManager sm2, WebBrowserSettings wbs2)
        {
            List<XElement> lstItems = new List<XElement>();
            // Every binding of the first settings is matched to the second; an unmatched one is
            // reported with Changed set to "_Deleted", and a null Item2 element is simply left
            // out.
            var lst = from x in wbs1.index2FileObject
                      select x.Key;
            foreach (var item in lst)
            {                
                var p2 = wbs2.GetNavigationIDFromSettings(item);
                string sChanged = GetChangedType(wbs1, item, wbs2, p2);
                // An empty change string means both packs and content match, so that binding is
                // left out of the report.
                if (!string.IsNullOrEmpty(sChanged))
                {
                    lstItems.Add(new XElement("Item",
                                    new XAttribute("Name1", Resources.SnapshotRpt_DetailsPage),
                                    new XAttribute("Name2", Resources.SnapshotRpt_DetailsPage),
                                    new XAttribute("Changed", sChanged),
                                        GetSingleElement(sm1, "Item1", item),
                                            GetSingleElement(sm2, "Item2", p2)));
                }
            }
            // Bindings present only in the second settings are reported as "_New" with only an
            // Item2 element.
            var overlst = (from x in wbs2.index2FileObject where !wbs1.IsExist(x.Key) select x.Key);
            foreach (var item in overlst)
            {
                lstItems.Add(new XElement("Item",
                                    new XAttribute("Name1", Resources.SnapshotRpt_DetailsPage),
                                    new XAttribute("Name2", Resources.SnapshotRpt_DetailsPage),
                                    new XAttribute("Changed", "_New"),
                                        GetSingleElement(sm2, "Item2", item)));
            }


            return new XElement("Group", new XAttribute("Name", Resources.SnapshotRpt_DetailsPages), lstItems);

        }

        private static string GetChangedType(WebBrowserSettings wbs1, NavigationID nav1, WebBrowserSettings wbs2, NavigationID nav2)
        {
            // Bindings only in the second settings reach "_New" here, while those only in the
            // first give "_Deleted".
            if (nav1 == null)
                return "_New";

            if (nav2 == null)
                return "_Deleted";

            // Both checks can apply; packs and content both differing give
            // "_PowerPacks,_FileContent", and neither gives an empty string.
            List<string> lst = new List<string>();
            if (!Utils.CompareTo(nav1.PowerPackIDs, nav2.PowerPackIDs))
            {
                lst.Add("_PowerPacks");
            }

            IFileObject fo1, fo2;
            // The result flags are ignored, so an unresolved binding is compared through the
            // default page object.
            wbs1.TryGetPageObject(nav1, out fo1);
            wbs2.TryGetPageObject(nav2, out fo2);
            if (!string.Equals(fo1.FileContent, fo2.FileContent))
            {
                lst.Add("_FileContent");
            }
            return string.Join(",", lst.ToEnsureArray());
        }

        private static XElement GetSingleElement(SettingsManager sm, string sName, NavigationID nav)
        {
            // Null yields no element, which XElement construction skips.
            if (nav == null)
                return null;

            XAttribute atrPath = null;
            XAttribute atrType = null;
            if (nav.TypeOfBinding == TypeOfBinding.ByGuid)
            {
                var lst = SettingsManager.GetItemList(new Guid(nav.GuidOrType), sm.Configuration);

                // Path and Type are set only when the item list starts with the navigation or
                // action part; otherwise both attributes are null and left out.
                if (lst.IsNullOrEmpty() == false)
                {
                    var ip = lst.First();
                    if (ip.ID == SettingsManager.ID_NAVIGATIONPART || ip.ID == SettingsManager.ID_ACTIONPART)
                    {
                        var el = lst.Last();
                        if (el.NodeType == NodeTypeEnum.actionscript)
                        {
                            atrPath = new XAttribute("Path", el.Name);
                            atrType = new XAttribute("Type", "Action");
                        }
                        else
                        {
                            atrType = new XAttribute("Type", "Node");
                            // The running path resets to empty at the tree root item, so items
                            // before it drop out; for a list NavigationPart, Root, A, B the path
                            // is "/A/B".
                            string concated = lst.Aggregate(string.Empty, (res, it) => it.ID == SettingsManager.ID_TREE_ROOT_NAME ? "" : res + @"/" + it.Name);//full path without the tree root
                            atrPath = new XAttribute("Path", concated);
                        }
                    }
                }
            }
            else
            {
                // Type bindings report the type name itself as the path.
                atrPath = new XAttribute("Path", nav.GuidOrType);
                atrType = new XAttribute("Type", "Type");
            }

            // Power pack IDs are written as a comma-separated list of their names through
            // XmlUtils.EnsureName.
            return new XElement(sName,
                        nav.PowerPackIDs.IsNullOrEmpty() ? null : new XAttribute("PowerPacks", string.Join(",", nav.PowerPackIDs.Select(id => XmlUtils.EnsureName(PowerPackInformation.GetItemByID(sm, id))).ToEnsureArray())),
                        new XElement("XMLContainer",
                            atrPath,
                            atrType,
                            new XAttribute("GuidOrType", nav.GuidOrType),
                            new XAttribute("TypeOfBinding", nav.TypeOfBinding))
                        );

        }

        XElement IXMLPowerPackDataProvider.GetDataForPowerPack(Guid PowerpackID)
        {
            // Deferred query, evaluated again in each loop below; a pack with no bindings returns
            // null instead of an empty Data element.
            var xml = from x in index2FileObject where x.Key.PowerPackIDs != null && x.Key.PowerPackIDs.Contains(PowerpackID) select x;
            if (xml.Count() == 0)
                return null;

            var el = new XElement("Data");
            List<IFileObject> lstFileObjects = new List<IFileObject>();

            foreach (var fo in xml)
            {
                // One Container per distinct file name, holding every binding of this pack that
                // points to a file of that name.
                if (lstFileObjects.Any(x => string.Equals(x.FileName, fo.Value.FileName)) == false)
                {
                    var cnns = (from x in xml
                                where string.Equals(x.Value.FileName, fo.Value.FileName)
                                select x.Key).ToEnsureList();

                    var enc = fo.Value.Encoding;

                    el.Add(new XElement("Container",
                        new XAttribute("filename", fo.Value.FileName),
                            new XElement("Navigations", (from x in xml
                                                         where string.Equals(x.Value.FileName, fo.Value.FileName)
                                                         select new XElement("item", new XAttribute("GuidOrType", x.Key.GuidOrType), new XAttribute("TypeOfBinding", x.Key.TypeOfBinding)))),
                    new XElement("FileContent",
                        (enc == Encoding.Default) ? null : new XAttribute("Encoding", enc.CodePage),
                        new XCData(ToBase64(fo.Value, enc)))));

                    lstFileObjects.Add(fo.Value);
                }
            }
            return el;
        }

        private static string ToBase64(IFileObject fo, Encoding enc)
        {
            // Content is encoded to bytes with the file's encoding before Base64, so the same
            // encoding must be used in FromBase64.
            return Convert.ToBase64String(enc.GetBytes(fo.FileContent));
        }

        private static string FromBase64(string strData, Encoding enc)
        {
            return enc.GetString(Convert.FromBase64String(strData));
        }

        void IXMLPowerPackDataProvider.LoadDataFromPowerPack(XElement xeData, Guid PowerPackID)
        {
            // Only bindings owned by this pack alone are removed; bindings shared with other packs
            // are kept and may be corrected below.
            List<NavigationID> navigationIDs = (from x in this.index2FileObject
                                                where x.Key.PowerPackIDs != null && x.Key.PowerPackIDs.Count() == 1 && x.Key.PowerPackIDs.Contains(PowerPackID)
                                                select x.Key).ToEnsureList();

            foreach (var item in navigationIDs)
            {
                Delete(item);
            }

            foreach (var el in xeData.Elements("Container"))
            {
                // A missing or unparsable code page leaves Encoding.Default, which matches what
                // GetDataForPowerPack omits.
                var enc = Encoding.Default;
                var attr = el.Element("FileContent").Attribute("Encoding");
                if (attr != null)
                {
                    var x = attr.Value.To<int?>();
                    if (x.HasValue)
                        enc = Encoding.GetEncoding(x.Value);
                }

                // The decoded content is deduplicated against existing files of the same length
                // and content before any binding uses it.
                var fileObject = GetPowerGUIFile(el.Attribute("filename").Value, FromBase64(el.Element("FileContent").Value, enc), enc);
                foreach (var item in el.Element("Navigations").Elements("item"))
                {
                    var bindingType = item.Attribute("TypeOfBinding").Value.To<TypeOfBinding?>();
                    // Items whose TypeOfBinding does not parse are skipped without error.
                    if (bindingType.HasValue)
                    {
                        // Each imported binding carries this pack's ID alone; an existing matching
                        // binding has its packs synchronized to this one and its file replaced.
                        var navID = new NavigationID(item.Attribute("GuidOrType").Value, bindingType.Value, new Guid[] { PowerPackID });
                        this.AddNewOrCorrectFileObject(navID, fileObject);
                    }
                }
            }
        }

        #region IIDItem Members

        /// <summary>
        /// Both accessors throw NotSupportedException, so these settings have no identity through
        /// IIDItem.
        /// </summary>
        Guid IIDItem.ID
        {
            get
            {
                throw new NotSupportedException();
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        #endregion
    }
}
