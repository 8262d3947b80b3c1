/*
 * Maps an item's state to and from XML attributes and elements. Most of that state lives in
 * ItemBase fields such as the ID, type, return type, icon, chart preset and result view. Each
 * string property converts on the way out, using null to omit defaults, and parses on the way in.
 * ResultViewString also accepts an older single-name format. The ID, type, return type and icon
 * setters raise PropertyChanged and ItemPropertyChanged only when the value actually changes.
 */
using System;
using System.Linq;
using System.Xml.Serialization;

namespace FenreRix.Configuration.XML
{
    using FenreRix.Configuration.Configuration;
    using FenreRix.Configuration.Shared;
    using FenreRix.Configuration.Utils;
    using FenreRix.Engine.Shared;

    [Serializable]
    public class XMLValueItem : ItemBase
    {
        public XMLValueItem()
        {
        }

        public XMLValueItem(IItem from)
            : base(from)
        {
        }

        private Object m_Value;
        /// <summary>
        /// The element name chooses the runtime type of Value; for example, a script element gives
        /// an XMLScript and a value element gives a string.
        /// </summary>
        [XmlElement("item", typeof(XMLValueItem))]
        [XmlElement("container", typeof(XMLContainer))]
        [XmlElement("script", typeof(XMLScript))]
        [XmlElement("command", typeof(XMLCommand))]
        [XmlElement("commandinfo", typeof(XMLCommandInfo))]
        [XmlElement("filter", typeof(XMLFilter))]
        [XmlElement("value", typeof(string))]
        public override Object Value
        {
            get { return m_Value; }
            set { m_Value = value; }
        }

        #region Convertion from/to "old style objects" 

        [XmlElement("DefaultActionID", typeof(string))]
        public string DefaultActionID_
        {
            get
            {
                // Guid.Empty is written as null, which omits the element. On read, empty or
                // malformed text falls back to Guid.Empty instead of throwing.
                return DefaultActionID.Equals(Guid.Empty) ? null : base.DefaultActionID.ToString();
            }
            set
            {
                if (!String.IsNullOrEmpty(value))
                {
                    try
                    {
                        DefaultActionID = new Guid(value);
                    }
                    catch (Exception)
                    {
                        DefaultActionID = Guid.Empty;
                    }
                }
                else
                {
                    DefaultActionID = Guid.Empty;
                }
            }
        }

        [XmlArray("PowerPackIDs")]
        [XmlArrayItem("id", typeof (System.Guid), IsNullable = false)]
        public Guid[] PowerPackIDs_
        {
            // An empty or missing list is written as null; each set replaces the list with a new
            // PowerpackIDList built from the array.
            get { return m_PowerPackIDs == null || m_PowerPackIDs.Count <= 0 ? null : m_PowerPackIDs.ToArray(); }
            set { m_PowerPackIDs = new PowerpackIDList(value); }
        }


        [XmlAttribute("ResultView")]
        public string ResultViewString
        {
            // An empty view is written as "" if ResultView.IsInitted and as null otherwise; a
            // non-empty view is written as its Guids joined with commas.
            get { return ResultView.ToList().IsNullOrEmpty() ? ResultView.IsInitted? "" : null : string.Join(",", (ResultView.ToList()).Select(x => x.ToString()).ToArray()); }
            set
            {
                // The old single-name format is tried first. Otherwise "" means an initialized
                // empty view, and any other text must be comma-separated Guids, because new Guid
                // throws on a bad entry.
                string[] temp = value.Split(new string[] { "," }, StringSplitOptions.None);
                m_ResultView = ParseAsPrevFormatResultView(temp) ?? ((value == string.Empty) ? new ResultViewEnum(true): new ResultViewEnum(temp.Select(x => new Guid(x)).ToList()));
            }
        }

        private ResultViewEnum ParseAsPrevFormatResultView(string[] temp)
        {
            // Only a single token that converts to ResultViewEnumPrevVersion is treated as the old
            // format. In every other case null is returned, so the caller parses the text as
            // Guids.
            if (temp != null && temp.Count() == 1)
            {
                ResultViewEnumPrevVersion? ResultViewValue = temp[0].To<ResultViewEnumPrevVersion?>();
                if (ResultViewValue != null)
                {
                    switch (ResultViewValue.Value)
                    {
                        case ResultViewEnumPrevVersion.Chart:
                            return new ResultViewEnum(new[] { SettingsManager.ID_ChartPart }.ToList());
                        // The order of IDs is significant: Both_VTR puts the chart part first, and
                        // Both_TVR below puts the result part first.
                        case ResultViewEnumPrevVersion.Both_VTR:
                            return new ResultViewEnum(new[] { SettingsManager.ID_ChartPart, SettingsManager.ID_RESULTPART }.ToList());
                        case ResultViewEnumPrevVersion.DataGrid:
                            return new ResultViewEnum(new[] { SettingsManager.ID_RESULTPART }.ToList());
                        case ResultViewEnumPrevVersion.Both_TVR:
                            return new ResultViewEnum(new[] { SettingsManager.ID_RESULTPART, SettingsManager.ID_ChartPart }.ToList());
                        case ResultViewEnumPrevVersion.None:
                            return new ResultViewEnum(true);
                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                }
            }

            return null;
        }

        [XmlElement("ChartPresetID", typeof(string))]
        public string ChartPresetID_
        {
            get
            {
                return ChartPresetID.Equals(Guid.Empty) ? null : base.ChartPresetID.ToString();
            }
            set
            {
                if (!String.IsNullOrEmpty(value))
                {
                    try
                    {
                        // This writes the backing field directly, unlike DefaultActionID_, which
                        // assigns through the property; malformed text still becomes Guid.Empty.
                        m_ChartPresetID = new Guid(value);
                    }
                    catch (Exception)
                    {
                        m_ChartPresetID = Guid.Empty;
                    }
                }
                else
                {
                    m_ChartPresetID = Guid.Empty;
                }
            }
        }


        [XmlAttribute("id")]
        public string IDString
        {
            get
            {
                // Guid.Empty is written as null, which omits the id attribute.
                return m_ID.Equals(Guid.Empty) ? null : m_ID.ToString();
            }
            set
            {
                Guid tmp = ID;
                // Unlike the Guid elements above, malformed text is not caught here, so new Guid
                // throws FormatException.
                m_ID = new Guid(value);

                if (tmp != ID)
                {
                    OnPropertyChanged("ID");
                    OnItemPropertyChanged("ID");
                }
            }
        }

        [XmlAttribute("type")]
        public string StringType
        {
            get
            {
                // The node type is added as a prefix unless it is AllTypes. For example, a node
                // type N with type "Foo" gives "N@Foo", while AllTypes gives "Foo". A blank result
                // becomes null, which omits the attribute.
                string ret = (NodeType == NodeTypeEnum.AllTypes ? "" : NodeType.ToString() + "@") + m_Type;
                return string.IsNullOrEmpty(ret) || string.IsNullOrEmpty(ret.Trim()) ? null : ret.Trim();
            }
            set
            {
                string oldType = m_Type;
                if (!string.IsNullOrEmpty(value))
                {

                    // With an @, the first part must be a NodeTypeEnum name or Enum.Parse throws,
                    // and the rest is joined back, so "N@a@b" gives type "a@b".
                    string[] parts = value.Split(new[] { "@" }, StringSplitOptions.None);
                    if (parts.Length > 1)
                    {
                        NodeType = (NodeTypeEnum)Enum.Parse(typeof(NodeTypeEnum), parts[0]);
                        m_Type = string.Join("@", parts, 1, parts.Length - 1);
                    }
                    else
                    {
                        // Without an @, text that converts to NodeTypeEnum sets only the node type
                        // and leaves m_Type as it was. Any other text becomes the type, with
                        // AllTypes as the node type.
                        var convert = parts[0].To<NodeTypeEnum?>();
                        if (!convert.HasValue)
                        {
                            m_NodeType = NodeTypeEnum.AllTypes;
                            m_Type = value;
                        }
                        else m_NodeType = convert.Value;
                    }
                }
                else m_Type = value;

                // Notifications depend only on m_Type, so a change that affects only the node type
                // raises no Type event.
                if (oldType != m_Type)
                {
                    OnPropertyChanged("Type");
                    OnItemPropertyChanged("Type");
                }
            }
        }

        [XmlAttribute("returntype")]
        public string StringReturnType
        {
            get { return ItemReturnType.IsNullOrEmpty(m_ReturnType) ? null : m_ReturnType.ReturnString; }
            set
            {
                ItemReturnType oldValue = ReturnType;

                // The return-type object is created on first use so the text always has somewhere
                // to be stored.
                if (m_ReturnType == null)
                    m_ReturnType = new ItemReturnType();

                m_ReturnType.ReturnString = value;

                if (oldValue != ReturnType)
                {
                    OnPropertyChanged("ReturnType");
                    OnItemPropertyChanged("ReturnType");
                }
            }
        }

        [XmlElement("IconB64")]
        public string IconB64
        {
            get
            {
                // An item with no icon writes null, which omits the element.
                if (m_Icon == null)
                {
                    return null;
                }
                return m_Icon.ToBase64String();
            }
            set
            {
                CustomIcon oldValue = m_Icon;

                // A non-empty string always builds a new CustomIcon from the base64 text, and an
                // empty string clears the icon.
                if (!String.IsNullOrEmpty(value))
                {
                    m_Icon = new CustomIcon();
                    m_Icon.FromBase64String(value);
                }
                else
                {
                    m_Icon = null;
                }

                if (oldValue != m_Icon)
                {
                    OnPropertyChanged("Icon");
                    OnItemPropertyChanged("Icon");
                }
            }
        }

        #endregion
    }
}
