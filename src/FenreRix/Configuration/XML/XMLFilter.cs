/*
 * Serializes a filter condition with a field, a type, an operator and a list of values. It
 * inherits the left and right part attributes of XMLFilterOld, so the element carries both sets of
 * attributes. Values exposes the list as plain strings and converts to and from
 * XMLCommandParameterValue items, treating empty as null.
 */
namespace FenreRix.Configuration.XML
{
    using System;
    using System.Linq;
    using System.Xml.Serialization;

    [Serializable]
    public class XMLFilterOld
    { 
        [XmlAttribute("leftpart")]
        public string LeftPart
        {
            get;
            set;
        }
        [XmlAttribute("rightpart")]
        public string RightPart
        {
            get;
            set;
        }
    }
	[Serializable]
    public class XMLFilter : XMLFilterOld
	{
        [XmlAttribute("field")]
        public string field
        {
            get;
            set;
        }
        [XmlAttribute("type")]
        public string type
        {
            get;
            set;
        }
        [XmlAttribute("operator")]
        public string Operator
        {
            get;
            set;
        }

        private XMLCommandParameterValue[] m_Values = null;
        [XmlArray("values"), XmlArrayItem("item", typeof(XMLCommandParameterValue))]
        public XMLCommandParameterValue[] Values_
        {
            get { return m_Values; }
            set { m_Values = value; }
        }

        /// <summary>
        /// String view over the serialized items; every get builds a new array, so changing that
        /// array does not change the filter.
        /// </summary>
        [XmlIgnore]
        public string[] Values
        {
            get { return GetValuesAsStringArray(); }
            set { SetValuesFromStringArray(value); }
        }
        
        /// <summary>
        /// Null or empty stored values give null; items "x" and "y" give {"x","y"}.
        /// </summary>
        private string[] GetValuesAsStringArray()
		{
			string[] res = null;
			if (m_Values!=null && m_Values.Length > 0)
			{
                System.Collections.Generic.List<string> t = new System.Collections.Generic.List<string>();
				foreach (XMLCommandParameterValue v in m_Values)
				{
					t.Add(v.Value);
				}
				res = t.ToArray();
			}
			return res;
		}

		/// <summary>
		/// An empty array is stored as null, so a later get returns null rather than an empty
		/// array.
		/// </summary>
		private void SetValuesFromStringArray(string[] values)
		{
            if (values != null && values.Length > 0)
            {
                System.Collections.Generic.List<XMLCommandParameterValue> t = new System.Collections.Generic.List<XMLCommandParameterValue>();
				foreach(string s in values)
					t.Add(new XMLCommandParameterValue(s));
				this.m_Values = t.ToArray();
			}
			else this.m_Values = null;
		}

	}
}
