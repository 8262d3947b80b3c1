/*
 * Builds one snippet folder tree from a semicolon-separated list of directories, which may contain
 * environment variables; entries that don't expand to an existing directory are skipped. Each
 * .snippet file reported by the walk is loaded, and its snippets go into a folder that mirrors the
 * file's directory relative to its search directory. Folders are cached by relative path across
 * all search directories, so same-named subfolders from different directories merge into one node.
 * Errors are logged instead of thrown, and the tree built so far is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;


namespace FenreRix.ScriptEditor.Shared
{
    public static class PSSyntaxEditorSnippetProvider
    {
        /// <summary>
        /// Gives a directory's key relative to a search directory: "\\" for the search directory
        /// itself, otherwise the rest of the path without outer backslashes. For example,
        /// C:\Snips\Ps\Loops under C:\Snips gives "Ps\Loops". The comparison ignores case.
        /// </summary>
        private static string GetRelativeKey(DirectoryInfo fsi, DirectoryInfo mainDI)
        {
            string strMainDI = mainDI.FullName.Trim('\\');
            if (strMainDI.Equals(fsi.FullName.Trim('\\'), StringComparison.InvariantCultureIgnoreCase))
            {
                return "\\";
            }
            else
            {
                return fsi.FullName.Substring(mainDI.FullName.Length).Trim('\\');
            }
        }

        public static ActiproSoftware.SyntaxEditor.CodeSnippetFolder CreateSnippetFolder(string strPaths)
        {
            ActiproSoftware.SyntaxEditor.CodeSnippetFolder root = new ActiproSoftware.SyntaxEditor.CodeSnippetFolder("Root");

            try
            {
                HashSet<string> relativePathSet = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
                Dictionary<string, ActiproSoftware.SyntaxEditor.CodeSnippetFolder> fsi2ParentCodeSnippet = new Dictionary<string, ActiproSoftware.SyntaxEditor.CodeSnippetFolder>(StringComparer.InvariantCultureIgnoreCase);
                // The search directory's own key maps to the root node, which is where
                // GetParentFolder's recursion stops.
                fsi2ParentCodeSnippet["\\"] = root;

                string[] rgPaths = strPaths.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
                foreach (DirectoryInfo mainDI in rgPaths.Select(s => Environment.ExpandEnvironmentVariables(s)).Where(s => Directory.Exists(s)).Select(s => new DirectoryInfo(s)))
                {
                    // relativePathSet spans all search directories, while this set covers only the
                    // current one. A key already taken by an earlier directory is skipped, but
                    // repeats inside the same directory are all added. So with "A;B", a snippet at
                    // the same relative key in both keeps only A's copy.
                    HashSet<string> currentDirectorySnippetSet = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
                    mainDI.WalkFiles("*.snippet", (fsi) =>
                    {
                        try
                        {
                            ActiproSoftware.SyntaxEditor.CodeSnippetFolder parentFolder = GetParentFolder(fsi, mainDI, root, ref fsi2ParentCodeSnippet);

                            foreach (ActiproSoftware.SyntaxEditor.CodeSnippet cs in ActiproSoftware.SyntaxEditor.CodeSnippet.LoadFromXml(fsi.FullName))
                            {
                                // The key is the relative directory key followed directly by the
                                // snippet title.
                                string strFullRelativePath = GetRelativeKey(fsi.GetParent(), mainDI) + cs.Title;
                                if (!relativePathSet.Contains(strFullRelativePath) || currentDirectorySnippetSet.Contains(strFullRelativePath))
                                {
                                    relativePathSet.Add(strFullRelativePath);
                                    currentDirectorySnippetSet.Add(strFullRelativePath);

                                    parentFolder.CodeSnippets.Add(cs);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A file that cannot be read or parsed is skipped; the walk goes on.
                            Logger.StaticLogError(ex);
                        }
                    });
                }
            }
            catch (System.Exception ex)
            {
                // A failure outside the per-file handler, such as a null path list, ends the scan;
                // the root with whatever was already added is still returned.
                Logger.StaticLogError(ex);
            }

            return root;
        }

        /// <summary>
        /// Finds or creates the folder node for the directory that GetParent returns, recursing
        /// upward until a cached key is hit. Each new node is named after its directory, added
        /// under its parent's node and cached by relative key, so later files in the same directory
        /// reuse it.
        /// </summary>
        private static ActiproSoftware.SyntaxEditor.CodeSnippetFolder GetParentFolder(FileSystemInfo fsi, DirectoryInfo mainDI, ActiproSoftware.SyntaxEditor.CodeSnippetFolder root, ref Dictionary<string, ActiproSoftware.SyntaxEditor.CodeSnippetFolder> folderCache)
        {
            DirectoryInfo relativeToRootParentDI = fsi.GetParent();

            ActiproSoftware.SyntaxEditor.CodeSnippetFolder folder;
            if (!folderCache.TryGetValue(GetRelativeKey(relativeToRootParentDI, mainDI), out folder))
            {
                folder = new ActiproSoftware.SyntaxEditor.CodeSnippetFolder(relativeToRootParentDI.Name);
                GetParentFolder(relativeToRootParentDI, mainDI, root, ref folderCache).ChildFolders.Add(folder);
                folderCache[GetRelativeKey(relativeToRootParentDI, mainDI)] = folder;
            }
            return folder;
        }

    }
}
