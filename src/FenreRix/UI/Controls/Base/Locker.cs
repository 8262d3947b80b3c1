/*
 * Adapts any object to ILocker by using reflection to find public members named Visible, Enabled,
 * VisibleChanged, EnabledChanged and LocationChanged on its runtime type. The constructor looks
 * these members up and relays each change event it finds to the matching ILocker event, with the
 * locker as sender. Missing members are tolerated: reads return false, and writes and
 * subscriptions do nothing. The explicit ILocker members call protected virtuals that subclasses
 * may override. BeginLockDown fixes the Id and registers the locker with LockdownConfigurator.
 */
using System;
using System.Reflection;
using System.Windows.Forms;

namespace FenreRix.UI.Controls.Base
{
    public class Locker : ILocker
    {
        /// <summary>
        /// Selects which member groups Reflect looks up and Subscribe relays; the one-argument
        /// constructor passes all three.
        /// </summary>
        [Flags]
        public enum EUseProperty
        {
            None = 0x0,
            UseVisible = 0x1,
            UseEnabled = 0x2,
            UseLocation = 0x4
        }

        /// <summary>
        /// Null when the flag was not requested or the type has no such public member; every
        /// accessor checks for null before use.
        /// </summary>
        private PropertyInfo _visible;
        private PropertyInfo _enabled;
        private EventInfo _visibleChanged;
        private EventInfo _enabledChanged;
        private EventInfo _locationChanged;

        protected internal Locker(object lockingObject) : this(lockingObject, EUseProperty.UseVisible | EUseProperty.UseEnabled | EUseProperty.UseLocation)
        {
        }

        /// <summary>
        /// Reflect must run before Subscribe, because the event accessors return silently while
        /// their EventInfo is null, so swapping the two would relay nothing. Subscribe uses virtual
        /// event members, so a subclass override already applies here.
        /// </summary>
        protected internal Locker(object lockingObject, EUseProperty flags)
        {
            LockingObject = lockingObject;
            Reflect(flags);
            Subscribe(flags);
        }

        public object LockingObject { get; protected set; }

        /// <summary>
        /// Hold ILocker subscribers, kept separate from the protected EventHandler events, which
        /// attach directly to the wrapped object.
        /// </summary>
        private event EventHandler<LockerEventArgs> _lockerVisibleChanged;

        private event EventHandler<LockerEventArgs> _lockerEnabledChanged;

        private event EventHandler<LockerEventArgs> _lockerLocationChanged;

        /// <summary>
        /// Guid.Empty until BeginLockDown assigns one.
        /// </summary>
        public Guid Id { get; private set; }

        protected virtual bool Enabled
        {
            // A found Enabled property must be bool, since the value is unboxed. Without one, the
            // locker reports false.
            get { return _enabled != null && (bool)_enabled.GetValue(LockingObject, null); }
            set
            {
                if (_enabled == null)
                    return;
                _enabled.SetValue(LockingObject, value, null);
            }
        }

        protected virtual bool Visible
        {
            get { return _visible != null && (bool)_visible.GetValue(LockingObject, null); }
            set
            {
                if (_visible == null)
                    return;
                _visible.SetValue(LockingObject, value, null);
            }
        }

        /// <summary>
        /// Objects that already implement ILocker are returned unchanged. Otherwise a new locker is
        /// built on every call, so two calls for one DataGridView give two lockers with separate
        /// Ids.
        /// </summary>
        public static ILocker GetLocker(object lockingObject)
        {
            
            ILocker locker = lockingObject as ILocker;
            if (locker == null)
            {
                var d = lockingObject as DataGridView;
                if (d != null)
                    locker = new DataGridViewLocker(d);
                else
                    locker = new Locker(lockingObject);
            }

            return locker;
        }

        /// <summary>
        /// GetProperty and GetEvent search the public members of the runtime type, including
        /// inherited ones.
        /// </summary>
        private void Reflect(EUseProperty flags)
        {
            Type t = LockingObject.GetType();
            if ((flags & EUseProperty.UseVisible) == EUseProperty.UseVisible)
            {
                _visible = t.GetProperty("Visible");
                _visibleChanged = t.GetEvent("VisibleChanged");
            }
            if ((flags & EUseProperty.UseEnabled) == EUseProperty.UseEnabled)
            {
                _enabled = t.GetProperty("Enabled");
                _enabledChanged = t.GetEvent("EnabledChanged");
            }
            if ((flags & EUseProperty.UseLocation) == EUseProperty.UseLocation)
            {
                _locationChanged = t.GetEvent("LocationChanged");
            }
        }

        /// <summary>
        /// Each relay ignores the original sender and arguments. The delegates capture this, so the
        /// wrapped object keeps its locker reachable for as long as the object itself lives.
        /// </summary>
        private void Subscribe(EUseProperty flags)
        {
            if ((flags & EUseProperty.UseVisible) == EUseProperty.UseVisible)
            {
                VisibleChanged += ( (x, y) =>
                                        {
                                            if (_lockerVisibleChanged != null)
                                                _lockerVisibleChanged(this, new LockerEventArgs(this));
                                        });
            }
            if ((flags & EUseProperty.UseEnabled) == EUseProperty.UseEnabled)
            {
                EnabledChanged += ( (x, y) =>
                                        {
                                            if (_lockerEnabledChanged != null)
                                                _lockerEnabledChanged(this, new LockerEventArgs(this));
                                        });
            }
            if ((flags & EUseProperty.UseLocation) == EUseProperty.UseLocation)
            {
                LocationChanged += ( (x, y) =>
                                         {
                                             if (_lockerLocationChanged != null)
                                                 _lockerLocationChanged(this, new LockerEventArgs(this));
                                         });
            }
        }

        /// <summary>
        /// The reflected event must use the plain EventHandler delegate type, because
        /// AddEventHandler rejects a handler of any other type.
        /// </summary>
        protected virtual event EventHandler EnabledChanged
        {
            add
            {
                if (_enabledChanged == null)
                    return;
                _enabledChanged.AddEventHandler(LockingObject, value);
            }
            remove
            {
                if (_enabledChanged == null)
                    return;
                _enabledChanged.RemoveEventHandler(LockingObject, value);
            }
        }

        protected virtual event EventHandler VisibleChanged
        {
            add
            {
                if (_visibleChanged == null)
                    return;
                _visibleChanged.AddEventHandler(LockingObject, value);
            }
            remove
            {
                if (_visibleChanged == null)
                    return;
                _visibleChanged.RemoveEventHandler(LockingObject, value);
            }
        }

        protected virtual event EventHandler LocationChanged
        {
            add
            {
                if (_locationChanged == null)
                    return;
                _locationChanged.AddEventHandler(LockingObject, value);
            }
            remove
            {
                if (_locationChanged == null)
                    return;
                _locationChanged.RemoveEventHandler(LockingObject, value);
            }
        }

        /// <summary>
        /// Let subclasses notify ILocker subscribers of changes that do not arrive through the
        /// reflected events.
        /// </summary>
        protected void RaiseVisibleChanged()
        {
            if (_lockerVisibleChanged != null)
                _lockerVisibleChanged(this, new LockerEventArgs(this));
        }

        protected void RaiseEnabledChanged()
        {
            if (_lockerEnabledChanged != null)
                _lockerEnabledChanged(this, new LockerEventArgs(this));
        }

        protected void RaiseLocationChanged()
        {
            if (_lockerLocationChanged != null)
                _lockerLocationChanged(this, new LockerEventArgs(this));
        }

        /// <summary>
        /// Routes to the protected virtuals, so overrides such as DataGridViewLocker's ReadOnly
        /// mapping also apply to ILocker callers.
        /// </summary>
        bool ILocker.Visible
        {
            get { return Visible; }
            set { Visible = value; }
        }

        bool ILocker.Enabled
        {
            get { return Enabled; }
            set { Enabled = value; }
        }

        /// <summary>
        /// Only touches the private event; nothing is attached to the wrapped object here.
        /// </summary>
        event EventHandler<LockerEventArgs> ILocker.VisibleChanged
        {
            add
            {
                _lockerVisibleChanged += value;
            }
            remove
            {
                _lockerVisibleChanged -= value;
            }
        }

        event EventHandler<LockerEventArgs> ILocker.EnabledChanged
        {
            add
            {
                _lockerEnabledChanged += value;
            }
            remove
            {
                _lockerEnabledChanged -= value;
            }
        }

        event EventHandler<LockerEventArgs> ILocker.LocationChanged
        {
            add
            {
                _lockerLocationChanged += value;
            }
            remove
            {
                _lockerLocationChanged -= value;
            }
        }

        object ILocker.LockingObject
        {
            get { return LockingObject; }
        }

        Guid ILocker.Id
        {
            get { return Id; }
        }

        /// <summary>
        /// Trace: with Id empty, a call with X sets Id and registers; X again only reassigns; a
        /// later Y or Guid.Empty throws. With Guid.Empty as the first id, Id stays empty, so every
        /// such call registers again.
        /// </summary>
        void ILocker.BeginLockDown(Guid id)
        {
            if (Id != id && Id != Guid.Empty)
            {
                throw new InvalidOperationException("Cannot change locker id!");
            }
            bool registered = Id != Guid.Empty;
            Id = id;
            // Registering with the configurator applies the lockdown at once and keeps reapplying
            // it on later changes, so a locker is registered once.
            if (!registered)
            {
                LockdownConfigurator.AddControlToLockdown(this, Id);
            }
        }
    }
}
