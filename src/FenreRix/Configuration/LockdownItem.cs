/*
 * Represents one lockable control with an id, a name and lockdown status flags, and raises
 * StatusChanged whenever the status actually changes.
 */
using System;

namespace FenreRix.Configuration
{
  public class LockdownItem
  {
    /// <summary>
    /// _Status starts from this value, so the constructor raises StatusChanged only when given a
    /// different status, and that happens before anyone can subscribe.
    /// </summary>
    public static LockdownStatus DefaultStatus = LockdownStatus.Visible | LockdownStatus.Enabled;

    private Guid _Id = Guid.Empty;
    private LockdownStatus _Status = DefaultStatus;

    public LockdownItem(Guid id, LockdownStatus status)
    {
      Id = id;
      Status = status;
    }

    public Guid Id
    {
      get { return _Id; }
      protected set { _Id = value; }
    }

    public string Name { get; set; }

    public LockdownStatus Status
    {
      get { return _Status; }
      set
      {
        // Setting the same value does nothing, so handlers fire only on a real change.
        if (_Status != value)
        {
          _Status = value;
          OnStatusChanged();
        }
      }
    }

    public bool CanBeVisible()
    {
      // Tests only the Visible bit, whatever other flags are set.
      return (Status & LockdownStatus.Visible) == LockdownStatus.Visible;
    }

    public bool CanBeEnabled()
    {
      return (Status & LockdownStatus.Enabled) == LockdownStatus.Enabled;
    }

    #region StatusChanged event
    public event EventHandler StatusChanged
    {
      // Adding and removing handlers takes a lock on the instance.
      add { lock (this) { _StatusChanged += value; } }
      remove { lock (this) { _StatusChanged -= value; } }
    }

    event EventHandler _StatusChanged;

    protected void OnStatusChanged()
    {
      FenreRix.Utils.InvokeEx(_StatusChanged, this);
    }
    #endregion
  }
}
