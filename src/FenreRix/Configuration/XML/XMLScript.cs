/*
 * Stores script text and serializes it as a CDATA section; Script and the string accessors read
 * and write the same field.
 */
namespace FenreRix.Configuration.XML
{
    using System;
    using System.Xml;
    using System.Xml.Serialization;

	[Serializable]
	public class XMLScript : IItemData
	{
		private string m_Script;
		/// <summary>
		/// Each get creates a new XmlDocument just to build the CDATA node. On read, the node's
		/// Data becomes the script text.
		/// </summary>
		[XmlAnyElement]
		public XmlCDataSection Data
		{
			get
			{
				XmlDocument doc = new XmlDocument();
				return doc.CreateCDataSection(m_Script);
			}
			set
			{
				m_Script = value.Data;
			}
		}

		[XmlIgnore]
		public string Script
		{
			get { return m_Script; }
			set { m_Script = value; }
		}

        public string GetDataAsString()
        {
            return m_Script;
        }
        public void SetDataAsString(string data)
        {
            m_Script = data;
        }

	}
}
