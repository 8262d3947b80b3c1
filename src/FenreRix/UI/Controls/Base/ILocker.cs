/*
 * Common view of a lockable object: visibility and enabled state with change events, the wrapped
 * object, and the Guid that BeginLockDown assigns.
 */
using System;

namespace FenreRix.UI.Controls.Base
{
    public interface ILocker
    {
        bool Visible { get; set; }
        bool Enabled { get; set; }

        event EventHandler<LockerEventArgs> VisibleChanged;
        event EventHandler<LockerEventArgs> EnabledChanged;
        event EventHandler<LockerEventArgs> LocationChanged;

        object LockingObject { get; }
        Guid Id { get; }
        
        void BeginLockDown(Guid id);
    }
}
