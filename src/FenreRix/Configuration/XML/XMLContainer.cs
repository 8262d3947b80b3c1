/*
 * Serializes a container item that holds child items and action-item settings: required selection,
 * result display, supported UIs, type names and a default flag. The enum and flag settings are
 * exposed to XmlSerializer as string attributes. Default values produce null so the attribute is
 * omitted, and the setters parse the text back, throwing on unknown names. Children are kept in
 * one list, which is exposed both as the XMLItems array and, live, through IEasyContainer.Items.
 * CreateCopy and the copy constructor move the action-item settings across from another item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace FenreRix.Configuration.XML
{
    using FenreRix.Configuration.Configuration;
    using FenreRix.Configuration.Shared;
    using FenreRix.Configuration.Utils;

    [Serializable]
    public class XMLContainer : XMLValueItem, IContainer, IActionItem, IActionItemConverter
    {
        /// <summary>
        /// Backs IActionItemConverter.IsDefault; it is set on read through IsDefault_ and never
        /// written out.
        /// </summary>
        private bool m_sIsDefault;
        private List<IItem> m_Items = new List<IItem>();
        /// <summary>
        /// Type names owned by this container; Types and ListTypes both read and replace its
        /// contents.
        /// </summary>
        List<string> _lstTypes = new List<string>();
        public XMLContainer()
        {
        }

        public XMLContainer(IItem from)
            : base(from)
        {
            // Only items that implement the matching interfaces contribute these settings; other
            // items leave the defaults in place.
            var from_iai = from as IActionItem;
            if (from_iai != null)
            {
                this.RequireSelection = from_iai.RequireSelection;
                this.DisplayResults = from_iai.DisplayResults;
                // The types are copied into this container's own list, so changing either item's
                // types leaves the other's alone.
                this.ListTypes = from_iai.ListTypes;
                SupportedUIs = from_iai.SupportedUIs;
            }

            var from_iaic = from as IActionItemConverter;
            if (from_iaic != null)
            {
                this.m_sIsDefault = from_iaic.IsDefault;
            }

        }

        #region XML Serialization/Deserialization members

        [XmlArray("items")]
        [XmlArrayItem("item", typeof(XMLValueItem))]
        [XmlArrayItem("container", typeof(XMLContainer))]
        public object[] XMLItems
        {
            get 
            {
                // No children means null, so the items element is left out.
                if (m_Items.Count == 0)
                    return null;
                return m_Items.ToArray();
            }
            set 
            {
                // Null or empty input clears the children. Any other array is appended to the
                // existing children without clearing them first, and each element is cast to
                // IItem, so an element of another type throws InvalidCastException.
                if (value == null || value.Length == 0)
                {
                    m_Items.Clear();
                    return;
                }
                foreach (IItem item in value)
                {
                    m_Items.Add(item);
                }
            }
        }

        [XmlAttribute("RequireSelection")]
        public string RequireSelectionString
        {
            // The value None is written as null, which omits the attribute. The setter uses
            // Enum.Parse, so an unknown name throws ArgumentException.
            get { return RequireSelection == Shared.RequireSelection.None ? null : RequireSelection.ToString(); }
            set { RequireSelection = (RequireSelection)Enum.Parse(typeof(RequireSelection), value); }
        }

        [XmlAttribute("DisplayResults")]
        public string DisplayResultsString
        {
            get { return DisplayResults == FenreRix.Configuration.Shared.DisplayResults.None ? null : DisplayResults.ToString(); }
            set { DisplayResults = (DisplayResults)Enum.Parse(typeof(DisplayResults), value); }
        }

        [XmlAttribute("SupportedUIs")]
        public string SupportedUIsString
        {
            // A null SupportedUIs omits the attribute, while any set value, even zero, is written
            // as its enum name.
            get { return SupportedUIs == null? null: SupportedUIs.Value.ToString(); }
            set { SupportedUIs = (SupportedUI)Enum.Parse(typeof(SupportedUI), value); }
        }

        [XmlArray("Types", IsNullable =false)]
        [XmlArrayItem("type", typeof(string), IsNullable = false)]
        public string[] Types
        {
            // An empty list reads as null; assigning replaces the contents, and a null assignment
            // clears the list.
            get { return _lstTypes.Count == 0 ? null : _lstTypes.ToArray(); }
            set
            {
                _lstTypes.Clear();
                if (value != null && value.Length != 0)
                {
                    _lstTypes.AddRange(value);
                }
            }
        }

        #endregion

        [XmlAttribute("IsDefault")]
        public string IsDefault_
        {
            // The getter always returns null, so serialization never writes this attribute.
            // Reading it sets the flag: empty gives false and other text goes through bool.Parse,
            // so "True" gives true and "yes" throws FormatException.
            get
            {
                return null;
            }
            set
            {
                this.m_sIsDefault = string.IsNullOrEmpty(value) ? false : bool.Parse(value);
            }
        }

        /// <summary>
        /// Returns the live backing list, so changes made through the interface are the same
        /// children that XMLItems serializes.
        /// </summary>
        [XmlIgnore]
        System.Collections.Generic.IList<IItem> IEasyContainer.Items
        {
            get
            {
                return this.m_Items;
            }
        }


        #region ActionItem members

        [XmlIgnore]
        public RequireSelection RequireSelection
        {
            get;
            set;
        }


        [XmlIgnore]
        public Shared.DisplayResults DisplayResults
        {
            get;
            set;
        }

        [XmlIgnore]
        public SupportedUI? SupportedUIs
        {
            get;
            set;
        }

        [XmlIgnore]
        public List<string> ListTypes
        {
            get
            {
                return _lstTypes;
            }
            set
            {
                // The values are copied into the owned list, as the constructor copies them.
                _lstTypes.Clear();
                if (value != null && value.Count != 0)
                    _lstTypes.AddRange(value);
            }
        }

        bool IActionItemConverter.IsDefault
        {
            get
            {
                return m_sIsDefault;
            }
            set
            {
                m_sIsDefault = value;
            }
        }

        /// <summary>
        /// The base item state is copied first, then the action-item settings through
        /// ActionItemHelper, then the default flag when the source supports it. It returns this,
        /// not a new object.
        /// </summary>
        public override IItem CreateCopy(IItem item, bool bSilent)
        {
            base.CreateCopy(item, bSilent);
            FenreRix.Configuration.Configuration.ActionItemHelper.CopyFrom(this, item as IActionItem);
            var aiConv = item as IActionItemConverter;
            if (aiConv != null)
            {
                ((IActionItemConverter)this).IsDefault = aiConv.IsDefault;
            }
            return this;
        }

        #endregion
    }
}
