using System;
using System.Collections.Generic;
using ActiproSoftware.SyntaxEditor;
using FenreRix.ScriptEditor.Shared;

namespace FenreRix.SDK
{
    /// <summary>
    /// Snippets collection
    /// </summary>
    public class SnippetCollection : System.Collections.ObjectModel.ReadOnlyCollection<Snippet>
    {
        private readonly List<Snippet> _snippets;

        /// <summary>
        /// Collects every snippet from the snippet folder and its subfolders, sorted by title for
        /// the indexer's binary search.
        /// </summary>
        internal static SnippetCollection Create()
        {
            List<Snippet> snippets = new List<Snippet>();
            AddFolder(snippets, PSSyntaxEditorSnippetProvider.CreateSnippetFolder(ProductFolder.PGSnippetPath));
            // The sort must use the same title comparer as the indexer, or BinarySearch gives
            // wrong results.
            snippets.Sort(new TitleComparer(null));
            return new SnippetCollection(snippets);
        }

        private static void AddFolder(List<Snippet> snippets, CodeSnippetFolder folder)
        {
            foreach (CodeSnippet original in folder.CodeSnippets)
            {
                snippets.Add(new Snippet(original));
            }
            foreach (CodeSnippetFolder subFolder in folder.ChildFolders)
            {
                AddFolder(snippets, subFolder);
            }
        }

        private SnippetCollection(List<Snippet> snippets) : base(snippets)
        {
            _snippets = snippets;
        }

        /// <summary>
        /// Lookup snippet by title. Returns null if no matching snippet is found.
        /// </summary>
        /// <param name="title">Title of the snippet</param>
        /// <returns>Snippet with the matching title or null if no matching snippet is found.</returns>
        public Snippet this[string title]
        {
            get 
            {
                // A null element stands for the searched title inside the comparer, so no
                // temporary Snippet is needed; with duplicate titles any match may be returned.
                int index = _snippets.BinarySearch(null, new TitleComparer(title));
                if (index >= 0)
                {
                    return _snippets[index];
                }
                return null;
            }
        }

        /// <summary>
        /// A naive comparer sorting snippets by title.
        /// </summary>
        private class TitleComparer : IComparer<Snippet>
        {
            string _title;
            internal TitleComparer(string title)
            {
                _title = title;
            }

            public int Compare(Snippet x, Snippet y)
            {
                // Null sides compare as _title; e.g. searching "if" against a snippet titled "If"
                // returns 0 because case is ignored.
                return String.Compare((x == null) ? _title : x.Title, (y == null) ? _title : y.Title,
                    StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
