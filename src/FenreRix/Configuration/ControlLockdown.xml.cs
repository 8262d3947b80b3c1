/*
 * Builds a per-control lockdown table keyed by Guid from XML files and answers lookups against it.
 * LoadConfiguration reads the file set by InitLockdownReference and then, outside authoring and
 * snapshot modes, the admin-mode file, and both merge into one shared dictionary. A lookup for an
 * unknown id stores and returns Visible | Enabled, so a later load can still narrow that entry.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using FenreRix.ScriptEditor.Shared;
using FenreRix.Configuration.XML;

namespace FenreRix.Configuration
{
  public static class LockdownConfiguration
  {
    #region Variables
    /// <summary>
    /// Stays null until InitLockdownReference runs, and File.Exists(null) returns false, so loading
    /// before then reads nothing from this path.
    /// </summary>
    private static string _Lockdown_default_Path;
    /// <summary>
    /// Never cleared, so each load ANDs into whatever is already here, including defaults that
    /// GetLockDownStatus has cached.
    /// </summary>
    private static IDictionary<Guid, LockdownStatus> _configuredControlStatus = new Dictionary<Guid, LockdownStatus>();
    #endregion

    public static void InitLockdownReference(string strRef)
    {
      _Lockdown_default_Path = strRef;
    }
    public static void LoadConfiguration()
    {
      LoadConfiguration(_Lockdown_default_Path, _configuredControlStatus);

      if (!SettingsManager.AuthoringMode
        && !SnapshotManager.IsSnapshotMode)
      {
        // Read second and merged by AND, this file can only take rights away: a Visible | Enabled
        // entry ANDed with Visible leaves Visible.
        LoadConfiguration(ProductFolder.Console_Lockdown_AdminMode, _configuredControlStatus);
      }
    }
    private static void LoadConfiguration(string path, IDictionary<Guid, LockdownStatus> configuredControlStatus)
    {
      if (!File.Exists(path))
      {
        return;
      }

      bool canBeEnabled;
      bool canBeVisible;
      LockdownStatus status;
      Guid id = Guid.Empty;
      string strID;

      try
      {
        using (XmlReader rdr = new XmlTextReader(path) { XmlResolver = null })
        {
          rdr.Read();
          // Expects one leading node, then Body, then Items; any other layout raises XmlException,
          // which is caught below.
          rdr.ReadStartElement("Body");
          rdr.ReadStartElement("Items");

          while (rdr.ReadToFollowing("Item"))
          {
            // Read while the reader still sits on the Item element, before ReadStartElement moves
            // past its attributes.
            strID = rdr.GetAttribute("Guid");

            rdr.ReadStartElement("Item");

            // Enabled must come before Visible. The text counts as true only if it matches "True",
            // ignoring case and surrounding whitespace, so "yes" or "1" mean false.
            rdr.ReadStartElement("Enabled");
            canBeEnabled = (rdr.ReadContentAsString().Trim().Equals(true.ToString(), StringComparison.InvariantCultureIgnoreCase));
            rdr.ReadEndElement();

            rdr.ReadStartElement("Visible");
            canBeVisible = (rdr.ReadContentAsString().Trim().Equals(true.ToString(), StringComparison.InvariantCultureIgnoreCase));
            rdr.ReadEndElement();

            status = LockdownStatus.NotVisibleNotEnabled;
            status |= canBeEnabled 
              ? LockdownStatus.Enabled
              : LockdownStatus.NotVisibleNotEnabled;
            
            status |= canBeVisible 
              ? LockdownStatus.Visible
              : LockdownStatus.NotVisibleNotEnabled;

            //Enabled and not visible is the same as not enabled and not visible
            if (status == LockdownStatus.Enabled)
            {
              status = LockdownStatus.NotVisibleNotEnabled;
            }

            // Items whose Guid attribute does not parse are dropped.
            if (FenreRix.Utils.TryParseGuid(strID, ref id))
            {
              if (configuredControlStatus.ContainsKey(id))
              {
                // When an id appears in several items or files, it keeps only the rights that all
                // of them grant.
                configuredControlStatus[id] = configuredControlStatus[id] & status;
              }
              else
              {
                configuredControlStatus[id] = status;
              }
            }
          }
        }
      }
      catch (XmlException)
      {
        //Invalid xml
      }
    }
    public static LockdownStatus GetLockDownStatus(Guid id)
    {
      if (_configuredControlStatus.ContainsKey(id))
      {
        return _configuredControlStatus[id];
      }

      _configuredControlStatus.Add(id, LockdownStatus.Visible | LockdownStatus.Enabled);
      return LockdownStatus.Visible | LockdownStatus.Enabled;
    }
  }
}
