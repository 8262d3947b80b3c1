/*
 * Backs the power-pack export chooser for details pages. The chooser asks for root nodes by result
 * type or by tree-node ID, and each request is resolved once through the settings into a PageNode,
 * which is cached in _nodes. A node starts checked when its stored binding already lists the
 * current pack. Initialize picks the pack and empties the cache. BeginEdit and EndEdit snapshot
 * and restore the checks, and CommitChanges turns each cached node's check into an add or a remove
 * of the pack ID on that binding. Power-pack XML passes straight through to the settings.
 */
namespace FenreRix.Parts
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Linq;
    using Engine;

    /// <summary>
    /// Chooses the details pages that go into a power pack: one tree node per binding (to a
    /// tree node's ID or to a result type), checked when the binding belongs to the pack.
    /// CommitChanges writes the checks into the settings and saves them.
    /// </summary>
    internal class WebBrowserAdvanceExport : ISupportAdvancedExport, IXMLPowerPackDataProvider, IIDItem
    {
        private readonly WebBrowserSettings _settings;
        private readonly Guid _partID;
        private Guid _powerPackID;
        private List<PageNode> _nodes = new List<PageNode>();
        /// <summary>
        /// Each cached node's check as it was at BeginEdit. It is null outside an edit, so an
        /// EndEdit without a BeginEdit changes nothing.
        /// </summary>
        private Dictionary<PageNode, bool> _checkedBeforeEdit;

        public WebBrowserAdvanceExport(WebBrowserSettings settings, Guid partID)
        {
            _settings = settings;
            _partID = partID;
        }

        public void Initialize(Guid PowerPackID)
        {
            _powerPackID = PowerPackID;
            // The cached checks were computed for the previous pack, so they are dropped;
            // otherwise a node would show whether it belongs to the old pack.
            _nodes.Clear();
        }

        public ITreeNode GetRootNodeByType(string Type)
        {
            return GetNode(new NavigationID(Type, TypeOfBinding.ByType, null));
        }

        public ITreeNode GetRootNodeByNode(Guid ItemID)
        {
            return GetNode(new NavigationID(ItemID.ToString(), TypeOfBinding.ByGuid, null));
        }

        public IEnumerable<string> GetAllUsedTypes()
        {
            return _settings.GetAllTypes();
        }

        public void BeginEdit()
        {
            // The keys are the node objects themselves, so a cancel sets Checked back on the same
            // instances the chooser already holds.
            _checkedBeforeEdit = _nodes.ToDictionary(x => x, x => x.Checked);
        }

        /// <summary>
        /// A cancelled edit puts back the checks made before BeginEdit and forgets the nodes
        /// asked for since.
        /// </summary>
        public void EndEdit(bool bCancel)
        {
            if (bCancel && _checkedBeforeEdit != null)
            {
                // Nodes first asked for after BeginEdit are not among the keys, so they leave the
                // cache; a later request rebuilds them from the settings.
                _nodes = _checkedBeforeEdit.Keys.ToList();
                foreach (var pair in _checkedBeforeEdit)
                {
                    pair.Key.Checked = pair.Value;
                }
            }
            _checkedBeforeEdit = null;
        }

        public void CommitChanges(Guid ppID)
        {
            // Only nodes the chooser asked for are written. Bindings never shown keep their pack
            // IDs as they are.
            foreach (var node in _nodes)
            {
                if (node.Checked)
                {
                    _settings.AddPowerPackID(node.NavigationID, ppID);
                }
                else
                {
                    _settings.RemovePowerPackID(node.NavigationID, ppID);
                }
            }
            _settings.Save();
        }

        private PageNode GetNode(NavigationID nav)
        {
            // Each request builds a new NavigationID, so nodes are matched with
            // NavigationID.IsEqual, not by reference.
            var node = _nodes.FirstOrDefault(x => NavigationID.IsEqual(x.NavigationID, nav));
            if (node == null)
            {
                NavigationID stored = _settings.GetNavigationIDFromSettings(nav);
                IFileObject fo;
                // No stored binding, or no page object for it, gives null. Nothing is cached then,
                // so the next request looks again.
                if (stored == null || !_settings.TryGetPageObject(stored, out fo))
                {
                    return null;
                }
                // Example: stored.PowerPackIDs holds A and B and _powerPackID is B, so the node
                // starts checked. If PowerPackIDs is null, the node starts unchecked.
                node = new PageNode(stored, fo.FileName, stored.PowerPackIDs != null && stored.PowerPackIDs.Contains(_powerPackID));
                _nodes.Add(node);
            }
            return node;
        }

        XElement IXMLPowerPackDataProvider.GetDataForPowerPack(Guid PowerpackID)
        {
            return ((IXMLPowerPackDataProvider)_settings).GetDataForPowerPack(PowerpackID);
        }

        /// <summary>
        /// The pack's pages replace those it brought before, and the settings are saved.
        /// </summary>
        void IXMLPowerPackDataProvider.LoadDataFromPowerPack(XElement xeData, Guid PowerPackID)
        {
            ((IXMLPowerPackDataProvider)_settings).LoadDataFromPowerPack(xeData, PowerPackID);
            _settings.Save();
            // The cached checks describe the bindings before the load, so they are discarded.
            _nodes.Clear();
        }

        Guid IIDItem.ID
        {
            get { return _partID; }
            // The ID is fixed by the constructor's partID and cannot be replaced.
            set { throw new NotSupportedException(); }
        }

        private class PageNode : ITreeNode
        {
            public PageNode(NavigationID nav, string name, bool isChecked)
            {
                NavigationID = nav;
                Name = name;
                Checked = isChecked;
            }

            public NavigationID NavigationID { get; private set; }
            public string Name { get; private set; }
            public bool Checked { get; set; }
        }
    }
}
