/*
 * Defines the settings tree: interfaces for a node, for a node with children and for a value
 * stored as text, and the classes that implement them. ItemBase holds the fields of every node and
 * sends each setter through Set. Set stores a value only when it differs and then raises
 * PropertyChanged followed by ItemPropertyChanged. CreateCopy copies fields from another node,
 * optionally with both events silenced. ValueItem is a plain node, and ContainerItem adds a child
 * list through the explicit IEasyContainer.Items, which ItemBase.Items exposes by casting.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using FenreRix.Engine.Shared;

namespace FenreRix
{
    public interface IContainsValue
    {
        object Value { get; set; }
    }

    /// <summary>
    /// A node of the settings tree.
    /// </summary>
    public interface IItem : IContainsValue
    {
        Guid ID { get; set; }
        string Name { get; set; }
        string Type { get; set; }
        /// <summary>
        /// The power packs the item came from; null for none.
        /// </summary>
        PowerpackIDList PowerPackIDs { get; set; }
        /// <summary>
        /// Copies the item's fields (not its children) from item into this one and returns it;
        /// bSilent raises no change events.
        /// </summary>
        IItem CreateCopy(IItem item, bool bSilent);
    }

    public interface IEasyContainer
    {
        IList<IItem> Items { get; }
    }

    /// <summary>
    /// A node that holds child nodes.
    /// </summary>
    public interface IContainer : IItem, IEasyContainer
    {
    }

    /// <summary>
    /// A value that is kept as text.
    /// </summary>
    public interface IItemData
    {
        string GetDataAsString();
        void SetDataAsString(string data);
    }

    /// <summary>
    /// The fields every node has. Properties stored under other names by the XML classes are
    /// left out of XML serialization here.
    /// </summary>
    [Serializable]
    public abstract class ItemBase : IItem, INotifyPropertyChanged
    {
        protected Guid m_ID;
        protected string m_Name;
        protected string m_Type;
        /// <summary>
        /// Starts as AllTypes until it is set or copied.
        /// </summary>
        protected NodeTypeEnum m_NodeType = NodeTypeEnum.AllTypes;
        protected ItemReturnType m_ReturnType;
        protected CustomIcon m_Icon;
        protected PowerpackIDList m_PowerPackIDs;
        protected ResultViewEnum m_ResultView = new ResultViewEnum(false);
        protected Guid m_ChartPresetID;
        private Guid m_DefaultActionID;
        private object m_Value;

        protected ItemBase()
        {
        }

        protected ItemBase(IItem from)
        {
            // CreateCopy is virtual, so an override in a derived class runs here, before that
            // class's constructor body.
            CreateCopy(from, true);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised with PropertyChanged, for listeners of the settings tree.
        /// </summary>
        public event PropertyChangedEventHandler ItemPropertyChanged;

        [XmlIgnore]
        public Guid ID
        {
            get { return m_ID; }
            set { Set(ref m_ID, value, "ID"); }
        }

        /// <summary>
        /// Name is the only property in this class that XmlSerializer writes, as the attribute
        /// "name"; every other public property is marked XmlIgnore.
        /// </summary>
        [XmlAttribute("name")]
        public string Name
        {
            get { return m_Name; }
            set { Set(ref m_Name, value, "Name"); }
        }

        [XmlIgnore]
        public string Type
        {
            get { return m_Type; }
            set { Set(ref m_Type, value, "Type"); }
        }

        [XmlIgnore]
        public virtual object Value
        {
            get { return m_Value; }
            set { Set(ref m_Value, value, "Value"); }
        }

        [XmlIgnore]
        public NodeTypeEnum NodeType
        {
            get { return m_NodeType; }
            set { Set(ref m_NodeType, value, "NodeType"); }
        }

        [XmlIgnore]
        public ItemReturnType ReturnType
        {
            get { return m_ReturnType; }
            set { Set(ref m_ReturnType, value, "ReturnType"); }
        }

        [XmlIgnore]
        public CustomIcon Icon
        {
            get { return m_Icon; }
            set { Set(ref m_Icon, value, "Icon"); }
        }

        [XmlIgnore]
        public PowerpackIDList PowerPackIDs
        {
            get { return m_PowerPackIDs; }
            set { Set(ref m_PowerPackIDs, value, "PowerPackIDs"); }
        }

        [XmlIgnore]
        public ResultViewEnum ResultView
        {
            get { return m_ResultView; }
            set { Set(ref m_ResultView, value, "ResultView"); }
        }

        [XmlIgnore]
        public Guid DefaultActionID
        {
            get { return m_DefaultActionID; }
            set { Set(ref m_DefaultActionID, value, "DefaultActionID"); }
        }

        [XmlIgnore]
        public Guid ChartPresetID
        {
            get { return m_ChartPresetID; }
            set { Set(ref m_ChartPresetID, value, "ChartPresetID"); }
        }

        /// <summary>
        /// The children of a node that holds them; null for a plain node.
        /// </summary>
        [XmlIgnore]
        public IList<IItem> Items
        {
            get
            {
                // A ContainerItem returns its own list through the explicit interface; a ValueItem
                // is not an IEasyContainer and gets null.
                IEasyContainer container = this as IEasyContainer;
                return container == null ? null : container.Items;
            }
        }

        public virtual IItem CreateCopy(IItem item, bool bSilent)
        {
            // The handlers are saved whatever bSilent is, and restored at the end, so silencing
            // lasts only for this copy.
            PropertyChangedEventHandler changed = PropertyChanged, itemChanged = ItemPropertyChanged;
            if (bSilent)
            {
                // With both event fields null, the Set calls below find no handler and raise
                // nothing.
                PropertyChanged = ItemPropertyChanged = null;
            }
            ID = item.ID;
            Name = item.Name;
            Type = item.Type;
            Value = item.Value;
            // A new list is made so the copy and its source do not share PowerPackIDs; Value, Icon
            // and ResultView are assigned as they are.
            PowerPackIDs = item.PowerPackIDs == null ? null : new PowerpackIDList(item.PowerPackIDs);
            ItemBase from = item as ItemBase;
            // These fields are copied only from an ItemBase; from any other IItem they keep their
            // current values.
            if (from != null)
            {
                NodeType = from.NodeType;
                ReturnType = from.ReturnType;
                Icon = from.Icon;
                ResultView = from.ResultView;
                DefaultActionID = from.DefaultActionID;
                ChartPresetID = from.ChartPresetID;
            }
            PropertyChanged = changed;
            ItemPropertyChanged = itemChanged;
            return this;
        }

        protected void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        protected void OnItemPropertyChanged(string name)
        {
            PropertyChangedEventHandler handler = ItemPropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        private void Set<T>(ref T field, T value, string name)
        {
            // Uses the default comparer, so setting Name to the same string raises nothing. For
            // reference types without an Equals override, identity is compared.
            if (!EqualityComparer<T>.Default.Equals(field, value))
            {
                field = value;
                OnPropertyChanged(name);
                // PropertyChanged listeners are called before ItemPropertyChanged listeners.
                OnItemPropertyChanged(name);
            }
        }

        public override string ToString()
        {
            // Returns null for a node that has no name.
            return Name;
        }
    }

    /// <summary>
    /// A plain node; T names the kind of value it is meant to hold.
    /// </summary>
    public class ValueItem<T> : ItemBase
    {
        public ValueItem()
        {
        }

        public ValueItem(string name)
        {
            // The field is assigned directly, bypassing Set, so no change event is raised.
            m_Name = name;
        }

        public ValueItem(IItem from) : base(from)
        {
        }
    }

    /// <summary>
    /// A node with children.
    /// </summary>
    public class ContainerItem<T> : ValueItem<T>, IContainer
    {
        /// <summary>
        /// Readonly, so the list object is never replaced; children are added and removed through
        /// IEasyContainer.Items.
        /// </summary>
        private readonly List<IItem> m_Items = new List<IItem>();

        public ContainerItem()
        {
        }

        public ContainerItem(string name) : base(name)
        {
        }

        /// <summary>
        /// Explicit implementation: reached through the interface, or through ItemBase.Items, which
        /// casts to it.
        /// </summary>
        IList<IItem> IEasyContainer.Items
        {
            get { return m_Items; }
        }
    }
}
