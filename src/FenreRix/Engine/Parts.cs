using System;
using System.Collections.Generic;
using System.Data;
using System.Xml.Linq;

namespace FenreRix.Engine
{
    /// <summary>
    /// A part of the admin console's window (tree, actions, results, details page). The host
    /// initializes each part with the settings and passes it the messages the other parts send.
    /// </summary>
    public interface IPartControl : IIDItem
    {
        void Initialize(SettingsManager settings);
        void Shutdown();
        void ProcessMessage(IHostPart sender, HostPartEventArgs e);
        /// <summary>
        /// The part's name, independent of the user interface language.
        /// </summary>
        string SystemName { get; }
    }

    /// <summary>
    /// A part that sends messages to the other parts; its ID tells the receivers which part
    /// spoke (SettingsManager.ID_SHELLPART, ID_NAVIGATIONPART, ID_ACTIONPART).
    /// </summary>
    public interface IHostPart : IIDItem
    {
        void Initialize(SettingsManager settings);
    }

    /// <summary>
    /// A message between parts: named values, for example the selected nodes.
    /// </summary>
    public class HostPartEventArgs : EventArgs
    {
        public HostPartEventArgs(Dictionary<string, object> data)
        {
            Data = data;
        }

        /// <summary>
        /// Null when the message carries nothing.
        /// </summary>
        public Dictionary<string, object> Data { get; private set; }

        /// <summary>
        /// The value under the key; default(T) when there is none.
        /// </summary>
        public T GetData<T>(string key)
        {
            object value;
            return Data != null && Data.TryGetValue(key, out value) ? (T)value : default(T);
        }
    }

    /// <summary>
    /// The states of a script run that the shell part reports.
    /// </summary>
    public enum EngineStatusEnum
    {
        ClearItems,
        Starting,
        Connecting,
        Connect,
        Run,
        RunWithIntermediateResults,
        BreakIsRequested,
        ClosedWithErrors,
        ClosedQuietly
    }

    /// <summary>
    /// A message of the shell part: the state of a run and, once it has run, its result table.
    /// </summary>
    public class EnginePartEventArgs : HostPartEventArgs
    {
        public EnginePartEventArgs(EngineStatusEnum status, Dictionary<string, object> data)
            : this(status, data, null)
        {
        }

        public EnginePartEventArgs(EngineStatusEnum status, Dictionary<string, object> data, DataTable result)
            : base(data)
        {
            Status = status;
            Result = result;
        }

        public EngineStatusEnum Status { get; private set; }
        public DataTable Result { get; private set; }
    }

    /// <summary>
    /// A part that tells the host when its enabled state may have changed.
    /// </summary>
    public interface ISupportChangeEnable
    {
        event EventHandler<TypedEventArgs<bool>> EnablePartChanged;
    }

    /// <summary>
    /// A node of the tree the power-pack export shows for a part's data: checked when the data
    /// goes into the pack.
    /// </summary>
    public interface ITreeNode
    {
        string Name { get; }
        bool Checked { get; set; }
    }

    /// <summary>
    /// A part whose data can be chosen, node by node or type by type, for a power pack.
    /// Initialize picks the pack; the checks made between BeginEdit and EndEdit are kept unless
    /// EndEdit is cancelled, and CommitChanges writes them into the part's data.
    /// </summary>
    public interface ISupportAdvancedExport
    {
        void Initialize(Guid PowerPackID);
        /// <summary>
        /// Null when nothing is bound to the type.
        /// </summary>
        ITreeNode GetRootNodeByType(string Type);
        /// <summary>
        /// Null when nothing is bound to the tree node.
        /// </summary>
        ITreeNode GetRootNodeByNode(Guid ItemID);
        IEnumerable<string> GetAllUsedTypes();
        void BeginEdit();
        void EndEdit(bool bCancel);
        void CommitChanges(Guid ppID);
    }

    /// <summary>
    /// A part that reports how its data differs between two settings snapshots.
    /// </summary>
    public interface ISupportSnapshotDifference
    {
        XElement GetDifferenceReport(SettingsManager sm1, SettingsManager sm2);
    }
}

namespace FenreRix.Engine.Shared
{
    /// <summary>
    /// A node of the admin console's tree. A dynamic node is made at run time from a script's
    /// results and has no lasting ID, so what belongs to it is found by its result type.
    /// </summary>
    public class NodeScriptItem : ContainerItem<MonadScriptBlock>
    {
        public bool IsDynamic { get; set; }
    }
}
