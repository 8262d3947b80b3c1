/*
 * Serves as the root configuration element; it inherits the container's items and also carries a
 * list of extension entries keyed by Guid. In code the entries are read and written as
 * ExtensionsData. For serialization they are converted to and from XMLExtensionPair objects, and
 * an empty set is reported as null so that no Extensions element is written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace FenreRix.Configuration.XML
{
    using System.Xml.Linq;
    using FenreRix.Configuration.Configuration;

    [XmlRoot("configuration", Namespace="")]
    [Serializable]
    public class XMLConfiguration : XMLContainer, IExtensionContainer
    {
        [XmlArray("Extensions")]
        [XmlArrayItem("Extension", typeof(XMLExtensionPair))]
        public XMLExtensionPair[] XMLExtensionItems
        {
            get
            {
                // Count() enumerates the sequence, and a fresh array of pairs is built on each
                // get.
                if (ExtensionsData == null || ExtensionsData.Count() == 0)
                    return null;
                return ExtensionsData.Select(x => new XMLExtensionPair(){ID = x.Key,Content = x.Value}).ToArray();
            }
            set
            {
                // A null array leaves the existing ExtensionsData as it was instead of clearing
                // it.
                if (value != null)
                    ExtensionsData = value.Select(x => new KeyValuePair<Guid, System.Xml.Linq.XElement>(x.ID,x.Content)).ToList();
            }
        }

        [XmlIgnore]
        public IEnumerable<KeyValuePair<Guid, XElement>> ExtensionsData
        {
            get;
            set;
        }

        public XMLConfiguration()
        {
        }
    }
}
