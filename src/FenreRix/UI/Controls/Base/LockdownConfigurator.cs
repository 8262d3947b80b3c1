/*
 * Keeps a static registry that pairs each locker, held through a weak reference, with a
 * LockdownStatus. Registering a locker stores its status, subscribes shared handlers to the
 * locker's change events, and at once hides or disables the object if the status lacks Visible or
 * Enabled. Every later VisibleChanged, LocationChanged or EnabledChanged re-applies the
 * restriction. The code only ever sets Visible or Enabled to false, never true. Unregistered
 * lockers count as Visible | Enabled.
 */
using System;
using FenreRix.Configuration;
using System.Collections.Generic;

namespace FenreRix.UI.Controls.Base
{
    /// <summary>
    /// Supplies the lockdown Guid to use for a given UsedForm value.
    /// </summary>
    public delegate Guid GetControlLockdownGuid(LockdownConfigurator.UsedForm uf);

    public static class LockdownConfigurator
    {
        public enum UsedForm
        {
            ufIcon,
            ufName,
            ufDescription,
            ufPowerpack,
            ufObjectID,
            ufCmd,
            ufParameter,
            ufScript,
            ufTypes,
            ufAddTypes,
            ufRemoveTypes,
            ufRequereSelection,
            ufDisplayResults,
            ufCreateNewCategory,
            ufChangeCategory,
            ufSupportedUIs
        };

        /// <summary>
        /// Each entry holds a registered locker and the status stored when it was added. The weak
        /// reference lets the locker be collected while still listed; its entry is dropped by the
        /// next IsObjectContains scan that reaches it.
        /// </summary>
        private static List<KeyValuePair<WeakReference, LockdownStatus>> _configuredStatusedControls
			= new List<KeyValuePair<WeakReference, LockdownStatus>>();

        public static LockdownStatus GetLockDownStatus(Guid id)
        {
            return LockdownConfiguration.GetLockDownStatus(id);
        }

        /// <summary>
        /// Registered lockers get the status stored when they were added, not a fresh configuration
        /// lookup.
        /// </summary>
        public static LockdownStatus GetLockDownStatus(ILocker obj)
        {
            LockdownStatus status = LockdownStatus.Visible | LockdownStatus.Enabled;
            IsObjectContains(obj, ref status);
            return status;
        }

        /// <summary>
        /// The entry must be stored before CorrectControl, which only acts on lockers that
        /// IsObjectContains finds. Registering one locker twice adds a second entry and subscribes
        /// the handlers again, but lookups return the first entry's status.
        /// </summary>
        public static void AddControlToLockdown(ILocker control, LockdownStatus ls)
        {
            addControlToLockDown(control, ls);
            InitializeControl(control);
			CorrectControl( control );
		}

        public static bool CanBeVisible(ILocker control)
        {
            return (GetLockDownStatus(control) & LockdownStatus.Visible) == LockdownStatus.Visible;
        }

        public static bool CanBeVisible( Guid id )
        {
            return CanBeVisible( GetLockDownStatus( id ) );
        }

        public static bool CanBeEnabled( Guid id )
        {
            return CanBeEnabled( GetLockDownStatus( id ) );
        }

        public static bool CanBeVisible(LockdownStatus ls)
        {
            return (ls & LockdownStatus.Visible) == LockdownStatus.Visible;
        }

        public static bool CanBeEnabled(LockdownStatus ls)
        {
            return (ls & LockdownStatus.Enabled) == LockdownStatus.Enabled;
        }

        /// <summary>
        /// The status is read from the configuration for id at this moment and then stays fixed in
        /// the registry.
        /// </summary>
        public static void AddControlToLockdown(ILocker control, Guid id)
        {
            addControlToLockDown(control, GetLockDownStatus(id));
            InitializeControl(control);
			CorrectControl( control );
		}

        /// <summary>
        /// Linear scan that returns the first live entry whose locker Equals obj and copies its
        /// status into ls; when nothing matches, ls is left untouched. Dead entries are removed
        /// along the way, and i-- keeps the loop from skipping the entry that shifts into the freed
        /// slot.
        /// </summary>
        private static bool IsObjectContains(ILocker obj, ref LockdownStatus ls)
        {
            for (int i = 0; i < _configuredStatusedControls.Count; i++)
            {
                var lk = _configuredStatusedControls[i];
                var o = lk.Key.Target as ILocker;

                if (lk.Key.IsAlive)
                {
                    if (obj.Equals(o))
                    {
                        ls = lk.Value;
                        return true;
                    }
                }
                else
                {
                    _configuredStatusedControls.Remove(lk);
                    i--;
                }
            }
            return false;
        }

        private static void addControlToLockDown(ILocker control, LockdownStatus ls)
        {
            _configuredStatusedControls.Add(new KeyValuePair<WeakReference, LockdownStatus>(new WeakReference(control), ls));
        }

		private static void InitializeControl( ILocker control)
        {
            
            control.LocationChanged += _visibleChangedHandler;
            control.VisibleChanged += _visibleChangedHandler;
            control.EnabledChanged += _enabledChangedHandler;
        }

		/// <summary>
		/// Applies the stored status once: with only Enabled stored, Visible is set to false and
		/// Enabled is left as it is. Returns the stored status, or Visible | Enabled when the
		/// locker is unregistered.
		/// </summary>
		private static LockdownStatus CorrectControl( ILocker control )
        {
            var ls = LockdownStatus.Visible | LockdownStatus.Enabled;
            if (IsObjectContains(control, ref ls))
            {
                if (!GetAllowedValue(control, LockdownStatus.Visible))
                    control.Visible = false;
                if (!GetAllowedValue(control, LockdownStatus.Enabled))
                    control.Enabled = false;
            }
            return ls;
        }

        private static bool GetAllowedValue(ILocker obj, LockdownStatus status)
        {
            return (GetLockDownStatus(obj) & status) == status;
        } 

        /// <summary>
        /// Subscribed to both LocationChanged and VisibleChanged, so moving or showing a restricted
        /// object hides it again. It acts on e.Locker, so one shared instance serves every
        /// registered locker.
        /// </summary>
        private static EventHandler<LockerEventArgs> _visibleChangedHandler = new EventHandler<LockerEventArgs>((sender, e) =>
                                                                                                                   {
                                                                                                                       if (!GetAllowedValue(e.Locker, LockdownStatus.Visible))
                                                                                                                           e.Locker.Visible = false;
                                                                                                                   });

        /// <summary>
        /// Disables the locker again whenever its enabled state changes while the stored status
        /// lacks Enabled.
        /// </summary>
        private static EventHandler<LockerEventArgs> _enabledChangedHandler = new EventHandler<LockerEventArgs>((sender, e) =>
                                                                                                                   {
                                                                                                                       if (!GetAllowedValue(e.Locker, LockdownStatus.Enabled))
                                                                                                                           e.Locker.Enabled = false;
                                                                                                                   });
    }
}
