/*
 * Pairs a Guid key with an XML fragment, so one extension entry is written as an ID attribute and
 * a Content element.
 */
using System;

namespace FenreRix.Configuration
{
    using System.Xml.Linq;
    using System.Xml.Serialization;

    [Serializable]
    public class XMLExtensionPair
    {
        [XmlAttribute("ID")]
        public Guid ID
        {
            get;
            set;
        }

        [XmlElement("Content")]
        public XElement Content
        {
            get;
            set;
        }
    }
}
