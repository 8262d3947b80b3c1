/*
 * Defines the XmlSerializer shapes for commands, their parameter sets, parameters and parameter
 * values. A command holds a list of XMLCommandParameter entries, and XMLCommandInfo extends it
 * with descriptive attributes and parameter sets. Array-valued properties return null when they
 * are empty, so empty arrays are not written as empty elements. Parameter values can be stored as
 * a single Value_ attribute or as a values list; SetValuesFromStringArray switches the parameter
 * to the list form.
 */
namespace FenreRix.Configuration.XML
{
    using System;
    using System.Collections;
    using System.Linq;
    using System.Xml.Serialization;

	[Serializable]
	public class XMLCommand
	{
		/// <summary>
		/// Created up front because Parameters has no setter; XmlSerializer fills a get-only
		/// collection by adding items to the existing instance.
		/// </summary>
		private ArrayList m_Parameters = new ArrayList();
		public XMLCommand() 
		{
		}

		[XmlAttribute("name")]
		public string Name
		{
			get; set; 
		}
		/// <summary>
		/// Each parameter element is read as an XMLCommandParameter; items of any other type in
		/// this untyped ArrayList cannot be serialized under this mapping.
		/// </summary>
		[XmlArray("parameters")]
		[XmlArrayItem("parameter",typeof(XMLCommandParameter))]
		public ArrayList Parameters
		{
			get { return m_Parameters; }
		}
        [XmlAttribute("notprompted")]
        public bool NotPrompted
        {
            get;
            set;
        }
	}

	[Serializable]
	public class XMLCommandParameterSetInfo
	{
		private string[] m_Parameters;

		public XMLCommandParameterSetInfo()
		{
		}

		public XMLCommandParameterSetInfo(string name, string isdefault, string allCommon, string[] parameters)
		{
			this.Name = name;
			this.IsDefault = isdefault;
			this.AllCommon = allCommon;
			this.Parameters = parameters;
		}

		[XmlAttribute("name")]
		public string Name
		{
			get; set;
		}
		[XmlAttribute("isdefault")]
		public string IsDefault
		{
			get; set;
		}
		[XmlAttribute("allcommon")]
		public string AllCommon
		{
			get; set;
		}

		[XmlArray("parameters")]
		[XmlArrayItem("parameter", typeof(string))]
		public string[] Parameters
		{
			get 
			{
				// An empty array is reported as null, so the parameters element is left out
				// instead of being written empty.
				if (m_Parameters==null || m_Parameters.Length==0) return null;
				return m_Parameters; 
			}
			set { m_Parameters = value; }
		}
	}

	[Serializable]
	public class XMLCommandInfo : XMLCommand
	{
		private XMLCommandParameterSetInfo[] m_ParameterSets;

		public XMLCommandInfo()
		{
		}

		public XMLCommandInfo(string name, string builtIn, string synopsis, string snapInName) : base()
		{
			this.Name = name;
			this.BuiltIn = builtIn;
			this.Synopsis = synopsis;
			this.SnapInName = snapInName;
		}


        [XmlAttribute("builtin")]
        public string BuiltIn
		{
			get; set;
		}
		[XmlAttribute("synopsis")]
		public string Synopsis
		{
			get; set;
		}
		[XmlAttribute("snapInName")]
		public string SnapInName
		{
			get; set;
		}

		[XmlArray("parametersets")]
		[XmlArrayItem("parameterset", typeof(XMLCommandParameterSetInfo))]
		public XMLCommandParameterSetInfo[] ParameterSets
		{
			get 
			{
				// Empty parameter sets are reported as null, in the same way as
				// XMLCommandParameterSetInfo.Parameters, so no empty element is written.
				if (m_ParameterSets==null || m_ParameterSets.Length==0) return null;
				return m_ParameterSets; 
			}
			set { m_ParameterSets = value; }
		}
	}

	[Serializable]
	public class XMLCommandParameterValue
	{
		public XMLCommandParameterValue()
		{
		}

		public XMLCommandParameterValue(string val)
		{
			this.Value = val;
		}

        [XmlAttribute("value")]
        public string Value
		{
			get; set;
		}

	}

	[Serializable]
	public class XMLCommandParameter
	{
		public XMLCommandParameter()
		{
		}

		[XmlAttribute("name")]
		public string Name
		{
			get; set;
		}

        [XmlAttribute("value")]
        public string Value_ { get; set; }

		private XMLCommandParameterValue[] m_Values = null;
		[XmlArray("values"), XmlArrayItem("item", typeof(XMLCommandParameterValue))]
		public XMLCommandParameterValue[] Values_
		{
			get { return m_Values; }
			set { m_Values = value; }
		}
		/// <summary>
		/// Flattens the values list into plain strings. A null or empty list gives null rather than
		/// an empty array; for example, two items "a" and "b" give {"a","b"}.
		/// </summary>
		public string[] GetValuesAsStringArray()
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

		public void SetValuesFromStringArray(string[] values)
		{
			// Clearing the single-value attribute first means the parameter never carries both
			// Value_ and a values list. Null or empty input also clears the list, which leaves the
			// parameter with no value at all.
			Value_ = null;
			if (values!=null && values.Length > 0)
			{
				System.Collections.Generic.List<XMLCommandParameterValue> t = new System.Collections.Generic.List<XMLCommandParameterValue>();
				foreach(string s in values)
					t.Add(new XMLCommandParameterValue(s));
				this.m_Values = t.ToArray();
			}
			else this.m_Values = null;
		}

        private const string SWITCH_TYPE = "SwitchParameter";

        private string m_Type = null;

        [XmlAttribute("type")]
        public string Type_
        {
            get { return m_Type; }
            set { m_Type = value; }
        }

		/// <summary>
		/// Not serialized; the raw text goes through Type_, and this computed view can differ from
		/// it.
		/// </summary>
		[XmlIgnore]
		public string Type
		{
			get 
			{
                // The short switch name is expanded only when a value is present. For example,
                // type "switchparameter" with Value_ "true" returns the full
                // System.Management.Automation name, but with an empty Value_ it returns
                // "switchparameter" unchanged.
                if (!String.IsNullOrEmpty(Value_) && !String.IsNullOrEmpty(m_Type) && String.Compare(m_Type, SWITCH_TYPE, ignoreCase: true) == 0)
                {
                    return "System.Management.Automation.SwitchParameter";
                }
				return m_Type;
			}
			set { m_Type = value; }
		}
		[XmlAttribute("defaultValue")]
		public string DefaultValue
		{
			get; set;
		}
		[XmlAttribute("required")]
		public string Required
		{
			get; set;
		}
		[XmlAttribute("position")]
		public string Position
		{
			get; set;
		}
		[XmlAttribute("pipelineinputbyvalue")]
		public string PipelineInputByValue
		{
			get; set;
		}

		[XmlAttribute("pipelineinputbyname")]
		public string PipelineInputByName
		{
			get; set;
		}

		[XmlAttribute("multipleValues")]
		public string MultipleValues
		{
			get; set;
		}

		[XmlAttribute("wildcardChars")]
		public string WildcardChars
		{
			get; set;
		}

		[XmlAttribute("description")]
		public string Description
		{
			get; set;
		}

		[XmlAttribute("prompted")]
		public string Prompted
		{
			get; set;
		}

        private string[] m_Aliases = null;
		[XmlArray("aliases"), XmlArrayItem("alias", typeof(string))]
		public string[] Aliases
		{
			get 
			{
				// An empty alias array is reported as null, so the aliases element is left out.
				if (m_Aliases == null || m_Aliases.Length == 0) return null;
				return m_Aliases; 
			}
			set { m_Aliases = value; }
		}
	}

}
