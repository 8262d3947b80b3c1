/*
 * Holds the saved workspace state, a format version and the breakpoint list, in a shape
 * XmlSerializer writes: the real properties are XmlIgnore, and underscore-suffixed twins carry
 * them as an attribute and an array.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using FenreRix.ScriptEditor.Shared.Debugger;

namespace FenreRix.ScriptEditor.Shared
{
    [Serializable]
    public class WorkSpaceInfo
    {
        public WorkSpaceInfo()
        {
            Version = new Version(0,0,0,0 );
        }

        public static Version CurrentVersion = new Version(1, 0, 0, 0);

        [XmlIgnore]
        public Version Version { get; set; }

        [XmlAttribute("Version")]
        public string Version_ {
            get { return Version.ToString(4); }
            set 
            {
                Version ver = Utils.StringToVersion(value);
                Version = ver != null? ver : new Version(0,0,0,0);
            }
        }

        [XmlIgnore]
        public List<BreakpointInfo> Breakpoints {
            get { return m_Breakpoints; }
            set { m_Breakpoints = value; }
        }

        [XmlArray("Breakpoints")]
        [XmlArrayItem("Breakpoint", typeof(BreakpointInfo))]
        public
        object[] Breakpoints_ {
            get 
            {
                // An empty list is written as null so no empty Breakpoints element is emitted; on
                // read, a null or empty array leaves the list cleared.
                return m_Breakpoints.Count == 0 ? null : m_Breakpoints.ToArray();
            }
            set 
            {
                m_Breakpoints.Clear();
                if (null != value && 0 != value.Length)
                    foreach (BreakpointInfo bp in value)
                        m_Breakpoints.Add(bp);
            }
        }

        private List<BreakpointInfo> m_Breakpoints = new List<BreakpointInfo>();

    }
}
