/*
 * Maps names to redirected paths and lists of extra folders, read from XML files whose root is
 * Redirections. The constructor loads the common-data redirection file first, except in snapshot
 * mode, and then the given file, so entries in the given file replace same-named ones. Folder
 * lists are replaced whole rather than merged, and stay null if no loaded file defines them.
 */
using System;
using System.IO;
using FenreRix.ScriptEditor.Shared;
using System.Xml;
using System.Collections.Generic;

namespace FenreRix
{
  /// <summary>
  /// Описывает переадресацию путей для контейнеров специального типа
  /// </summary>
  public class PathRedirector
  {
    #region Paths and constants
    /// <summary>
    /// Selects every child element of a root named Redirections; any other root yields no nodes.
    /// </summary>
    private const string s_Redirections = "/Redirections/*";
    private const string s_Lockdown = "Lockdown";
    private const string s_PowerPacksFolderContainer = "PowerPackFolders";
    private const string s_Folder = "Folder";
    private const string s_CommandsCacheFolderContainer = "IntelliSenseCacheFolders";
    private const string s_MainPage = "WelcomePagePath";
    #endregion

    /// <summary>
    /// Returns path to lockdown settings
    /// </summary>
    public string Lockdown
    {
      get { return GetRedirect(s_Lockdown); }
    }

    /// <summary>
    /// Returns path to main page
    /// </summary>
    public string MainPage
    {
      get { return GetRedirect(s_MainPage); }
    }

    /// <summary>
    /// Returns custom powerpack folders
    /// </summary>
    public IEnumerable<string> PowerPacksFolders { get; protected set; }

    /// <summary>
    /// Returns custom cache folders for Intellisense
    /// </summary>
    public IEnumerable<string> CommandsCacheFolders { get; protected set; }

    private Dictionary<string, string> m_dictRedirections = new Dictionary<string, string>();

    /// <summary>
    /// Creating path redirector
    /// </summary>
    /// <param name="path">path to the configuration file</param>
    public PathRedirector(string path)
    {
      if (!SnapshotManager.IsSnapshotMode)
      {
        Load(Path.Combine(ProductFolder.CommonDataFolder,
          ProductFolder.SpecialFile.Redirection));
      }
      // Loaded last so its entries win. A missing file at either path is skipped, while malformed
      // XML throws out of the constructor.
      Load(path);
    }

    private void Load(string strPath)
    {
      if (File.Exists(strPath))
      {
        XmlDocument doc = new XmlDocument();
        // A null resolver stops the document from fetching external DTDs or entities.
        doc.XmlResolver = null;
        doc.Load(strPath);
        XmlNodeList rItems = doc.SelectNodes(s_Redirections);
        if (rItems != null)
        {
          foreach (XmlNode node in rItems)
          {
            // Container names match ignoring case, but other names are stored as written and
            // looked up case-sensitively, so an element named lockdown would not answer Lockdown.
            if (string.Compare(node.Name, s_PowerPacksFolderContainer, true) == 0)
            {
              PowerPacksFolders = ReadFolders(node);
            }
            else if (string.Compare(node.Name, s_CommandsCacheFolderContainer, true) == 0)
            {
              CommandsCacheFolders = ReadFolders(node);
            }
            else
            {
              // InnerText joins all text under the element, so any nested markup flattens into the
              // path.
              m_dictRedirections[node.Name] = node.InnerText;
            }
          }
        }
      }
    }

    private static List<string> ReadFolders(XmlNode node)
    {
      List<string> list = new List<string>();
      string strPath;
      // Only direct Folder children are read. Empty and repeated paths are skipped, the repeat
      // check is case-sensitive, and first-seen order is kept.
      foreach (XmlNode subNode in node.SelectNodes(s_Folder))
      {
        strPath = subNode.InnerText;
        if (!string.IsNullOrEmpty(strPath)
          && !list.Contains(strPath))
        {
          list.Add(strPath);
        }
      }
      return list;
    }

    /// <summary>
    /// Returns the redirect path by name
    /// </summary>
    public string GetRedirect(string strName)
    {
      string strRedirect;
      if (m_dictRedirections.TryGetValue(strName, out strRedirect))
      {
        return strRedirect;
      }
      // Null, not an empty string, signals that there is no redirect, for Lockdown and MainPage as
      // well.
      return null;
    }
  }
}
