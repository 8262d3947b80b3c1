using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace FenreRix.Engine.Shared
{
    /// <summary>
    /// The kind of a node; AllTypes when the node's type string says nothing of it.
    /// </summary>
    public enum NodeTypeEnum
    {
        AllTypes,
        Root,
        actionscript
    }

    /// <summary>
    /// The views a node's results were shown in by older files.
    /// </summary>
    public enum ResultViewEnumPrevVersion
    {
        Chart,
        Both_VTR,
        DataGrid,
        Both_TVR,
        None
    }

    /// <summary>
    /// The .NET type names a node returns, kept as one comma-separated string.
    /// </summary>
    [Serializable]
    public class ItemReturnType
    {
        public List<string> TypeNames { get; private set; }

        public ItemReturnType()
        {
            TypeNames = new List<string>();
        }

        public string ReturnString
        {
            get { return string.Join(",", TypeNames.ToArray()); }
            set
            {
                TypeNames = (value ?? string.Empty).Split(',').Select(x => x.Trim()).Where(x => x.Length != 0).ToList();
            }
        }

        public static bool IsNullOrEmpty(ItemReturnType returnType)
        {
            return returnType == null || returnType.TypeNames.Count == 0;
        }
    }

    /// <summary>
    /// The ordered ids of the parts that show a node's results. IsInitted tells an empty list
    /// that was set from one never set.
    /// </summary>
    [Serializable]
    public class ResultViewEnum : IEnumerable<Guid>
    {
        private readonly List<Guid> m_Parts;

        public ResultViewEnum(bool isInitted)
        {
            m_Parts = new List<Guid>();
            IsInitted = isInitted;
        }

        public ResultViewEnum(List<Guid> parts)
        {
            m_Parts = parts;
            IsInitted = true;
        }

        public bool IsInitted { get; private set; }

        public IEnumerator<Guid> GetEnumerator()
        {
            return m_Parts.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// The ids of the power packs a node belongs to.
    /// </summary>
    [Serializable]
    public class PowerpackIDList : List<Guid>
    {
        public PowerpackIDList()
        {
        }

        public PowerpackIDList(IEnumerable<Guid> ids) : base(ids.Ensure())
        {
        }
    }

    /// <summary>
    /// An icon kept as the bytes of an .ico file.
    /// </summary>
    [Serializable]
    public class CustomIcon
    {
        private byte[] m_Data;

        public CustomIcon FromIcon(Icon icon)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                icon.Save(stream);
                m_Data = stream.ToArray();
            }
            return this;
        }

        public CustomIcon FromBitmap(Bitmap bitmap)
        {
            using (Icon icon = Icon.FromHandle(bitmap.GetHicon()))
            {
                return FromIcon(icon);
            }
        }

        public Icon ToIcon()
        {
            return new Icon(new MemoryStream(m_Data));
        }

        public byte[] GetInternalData()
        {
            return m_Data;
        }

        public string ToBase64String()
        {
            return Convert.ToBase64String(m_Data);
        }

        public void FromBase64String(string text)
        {
            m_Data = Convert.FromBase64String(text);
        }
    }
}
