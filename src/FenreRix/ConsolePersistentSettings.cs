/*
 * Holds console settings that persist between sessions, here the create-snapshot flag. The factory
 * calls CreateEmptyConfigFile and loads the file; if loading throws, it calls
 * CreateEmptyConfigFile again with true and loads once more, and a second failure propagates. The
 * flag is read lazily from the loaded configuration, and Save writes it back unless snapshot mode
 * is on.
 */
using System;
using FenreRix.Configuration.XML;
using Microsoft.Win32;
using FenreRix.Engine.Shared;
using FenreRix.ScriptEditor.Shared;

namespace FenreRix
{
  public class ConsolePersistentSettings
  {
    #region Constants

    private const string ConsolePersistent_Name = "Persistent Properties";
    private const string CreateSnapshotItem_Name = "Create snapshot";

    /// <summary>
    /// Fixed ids that locate the container and its snapshot item in the XML; changing them stops
    /// existing files from matching.
    /// </summary>
    private readonly static Guid ConsolePersistent_Id = new Guid("{93A5E1B3-67F5-4d16-9D27-3985E8BD68B2}");
    private readonly static Guid CreateSnapshotItem_Id = new Guid("ACAD71D1-2754-4075-BE1F-08758E23F3D8");

    #endregion

    #region Variables
    private SettingsManager _settings;
    private FenreRix.Configuration.XML.XMLConfiguration _cfg;
    /// <summary>
    /// Null until first read or set; the getter fills it from _cfg only once, so later changes in
    /// the file are not seen.
    /// </summary>
    private bool? _createSnapshot = null;
    #endregion

    #region Init

    public static ConsolePersistentSettings CreateConsolePersistentSettings(SettingsManager settings)
    {
      ConsolePersistentSettings cps = new ConsolePersistentSettings(settings);

      XMLSettingsManager.CreateEmptyConfigFile(
        ProductFolder.ConsolePersistentConfig, false);

      try
      {
        cps.Load();
      }
      catch
      {
        XMLSettingsManager.CreateEmptyConfigFile(
          ProductFolder.ConsolePersistentConfig, true);
        cps.Load();
      }

      return cps;
    }

    private ConsolePersistentSettings(SettingsManager settings)
    {
      if(settings == null)
      {
        // Thrown before any state is set; the factory is the only caller.
        throw new ArgumentNullException();
      }
      _settings = settings;
    }
    #endregion

    #region Properties

    public bool CreateSnapshot
    {
      get
      {
        if (_createSnapshot == null)
        {
          _createSnapshot = XmlUtils.GetBooleanValue(_cfg,
            ConsolePersistent_Id, 
            CreateSnapshotItem_Id,
            true);
        }
        return _createSnapshot.Value;
      }
      set
      {
        _createSnapshot = value;
      }
    }

    #endregion

    #region Actions

    public void Save()
    {
      //In SnapshotMode we do not save anything 
      //since we are not allowed to write into the settings file in this mode
      if (SnapshotManager.IsSnapshotMode)
      {
        return; 
      }

      // The value goes through the getter, so a flag that was never read is loaded from _cfg
      // before being written back.
      _settings.SetItem(_cfg, ConsolePersistent_Id, CreateSnapshotItem_Id,
        CreateSnapshotItem_Name, CreateSnapshot.ToString());

      //Saving configuration
      XmlUtils.SaveConfiguration(ProductFolder.ConsolePersistentConfig, _cfg);
    }

    /// <summary>
    /// Must run before CreateSnapshot or Save, since both use _cfg; the factory does this.
    /// </summary>
    private void Load()
    {
      //Loading configuration
      _cfg = XMLSettingsManager.LoadConfiguration(ProductFolder.ConsolePersistentConfig);

      //Loading console related settings
      _settings.GetContainer(ConsolePersistent_Id, 
        ConsolePersistent_Name, _cfg);
    }

    #endregion
  }
}
