using System;
using System.IO;
using System.IO.Compression;
using System.Xml;
using System.Xml.Serialization;

namespace FenreRix
{
    /// <summary>
    /// Called for each node of a tree walk. The node may be replaced through the reference;
    /// setting bBreak stops the walk.
    /// </summary>
    public delegate void TreeWalkAction(ref IItem node, ref bool bBreak);

    /// <summary>
    /// Reads and writes XmlSerializer files (optionally GZip-compressed) and walks item trees.
    /// </summary>
    public static class XmlUtils
    {
        public static T LoadConfiguration<T>(string file, XmlNodeEventHandler unknownNode, bool decompress = false)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            if (unknownNode != null)
            {
                serializer.UnknownNode += unknownNode;
            }
            using (Stream file_ = File.OpenRead(file))
            using (Stream stream = decompress ? new GZipStream(file_, CompressionMode.Decompress) : file_)
            using (XmlReader reader = XmlReader.Create(stream, new XmlReaderSettings { XmlResolver = null }))
            {
                return (T)serializer.Deserialize(reader);
            }
        }

        /// <summary>
        /// Writes to a temporary file first, so a failed write leaves the old file whole.
        /// </summary>
        public static void SaveConfiguration<T>(string file, T cfg, bool compress = false)
        {
            string folder = Path.GetDirectoryName(Path.GetFullPath(file));
            Directory.CreateDirectory(folder);
            string temp = file + ".tmp";
            using (Stream file_ = File.Create(temp))
            using (Stream stream = compress ? new GZipStream(file_, CompressionMode.Compress) : file_)
            using (XmlWriter writer = XmlWriter.Create(stream, new XmlWriterSettings { Indent = true }))
            {
                new XmlSerializer(typeof(T)).Serialize(writer, cfg);
            }
            if (File.Exists(file))
            {
                File.Delete(file);
            }
            File.Move(temp, file);
        }

        /// <summary>
        /// Writes empty to the file when the file is missing, or always when force is set.
        /// </summary>
        public static void CreateEmptyConfigFile<T>(string file, bool force, T empty)
        {
            if (force || !File.Exists(file))
            {
                SaveConfiguration(file, empty);
            }
        }

        /// <summary>
        /// Visits item and then its subtree, depth first. parent is the container that holds item
        /// (null for a root); a node replaced by the action is put back into its parent.
        /// </summary>
        public static void TreeWalk(IItem item, TreeWalkAction action, IContainer parent)
        {
            bool bBreak = false;
            Walk(item, action, parent, ref bBreak);
        }

        private static void Walk(IItem item, TreeWalkAction action, IContainer parent, ref bool bBreak)
        {
            IItem node = item;
            action(ref node, ref bBreak);
            if (parent != null && !ReferenceEquals(node, item))
            {
                parent.Items[parent.Items.IndexOf(item)] = node;
            }
            IContainer container = node as IContainer;
            if (container == null)
            {
                return;
            }
            foreach (IItem child in container.Items.ToEnsureArray())
            {
                if (bBreak)
                {
                    return;
                }
                Walk(child, action, container, ref bBreak);
            }
        }

        /// <summary>
        /// The item's name; empty for a missing item or name.
        /// </summary>
        public static string EnsureName(IItem item)
        {
            return item == null ? string.Empty : item.Name ?? string.Empty;
        }

        /// <summary>
        /// The value of item itemId in container containerId, read as a boolean; defaultValue when
        /// either is missing or the text is not a boolean.
        /// </summary>
        public static bool GetBooleanValue(IContainer cfg, Guid containerId, Guid itemId, bool defaultValue)
        {
            IContainer container = SettingsManager.GetItem(containerId, cfg) as IContainer;
            IItem item = container == null ? null : SettingsManager.GetItem(itemId, container);
            bool result;
            return item != null && bool.TryParse(item.Value as string, out result) ? result : defaultValue;
        }
    }
}
