/*
 * Locks a DataGridView through ReadOnly instead of Enabled: enabling clears ReadOnly, disabling
 * sets it, and ReadOnlyChanged acts as the enabled-change event. The base constructor subscribes
 * through these overrides, so the relay follows ReadOnly.
 */
using System.Windows.Forms;

namespace FenreRix.UI.Controls.Base
{
    public class DataGridViewLocker : Locker
    {
        protected internal DataGridViewLocker(DataGridView lockingObject) : base(lockingObject)
        {
        }

        protected override bool Enabled
        {
            get { return !(DataGridView.ReadOnly); }
            set { DataGridView.ReadOnly = !value; }
        }

        protected override event System.EventHandler EnabledChanged
        {
            add { DataGridView.ReadOnlyChanged += value; }
            remove { DataGridView.ReadOnlyChanged -= value; }
        }

        public DataGridView DataGridView
        {
            get { return (DataGridView)LockingObject; }
        }

    }
}
