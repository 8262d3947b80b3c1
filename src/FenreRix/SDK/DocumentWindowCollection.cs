using FenreRix.ScriptEditor;
using ActiproSoftware.UIStudio.Dock;
using System;

namespace FenreRix.SDK
{
    /// <summary>
    /// Collection of document windows currently open in PowerGUI.
    /// </summary>
    /// <status>Completed</status>
    /// <example>
    /// List the names of all documents:
    /// <code>foreach (var doc in SDK.Application.DocumentWindows) {WriteOutput(doc.Title);}</code>
    /// </example>
    /// <see cref="DocumentWindow"/>
    public class DocumentWindowCollection : ReadOnlyProxyCollection<ActiproSoftware.UIStudio.Dock.DocumentWindowCollection, DocumentWindow, ActiproSoftware.UIStudio.Dock.DocumentWindow>
    {
		/// <summary>
		/// The dock collection may hold other kinds of document windows; the cast gives null for
		/// anything that is not a script tab.
		/// </summary>
		private static GetBoundInstanceFn<DocumentWindow, ActiproSoftware.UIStudio.Dock.DocumentWindow>
		            GetDocWinProxy = (ActiproSoftware.UIStudio.Dock.DocumentWindow d)
		                 => DocumentWindow.GetDocument(d as TabWindow);
		/// <summary>
		/// Hides every document window that is not a script tab, so the proxy maps only windows the
		/// cast above accepts.
		/// </summary>
		private static Filter KeepDocsOnly = x => x is TabWindow;
		private static Func<ActiproSoftware.UIStudio.Dock.DocumentWindowCollection, int, ActiproSoftware.UIStudio.Dock.DocumentWindow>
		        GetAtIndex = (ActiproSoftware.UIStudio.Dock.DocumentWindowCollection coll, int idx) => coll[idx];

        internal DocumentWindowCollection(ActiproSoftware.UIStudio.Dock.DocumentWindowCollection docsCollection)
            : base(docsCollection, GetDocWinProxy, KeepDocsOnly, GetAtIndex)
        {
        }
		
	    /// <summary>
	    /// Open the script at the given path.
	    /// </summary>
	    /// <remarks>
	    /// PowerGUIs window manager will create a new tab window.
	    /// </remarks>
	    /// <param name="path">An absolute path to the script file</param>
	    /// <returns>A reference to the newly created document</returns>
        public DocumentWindow Add(string path)
        {
            // The editor creates and opens the tab; the wrapper comes from the same Tag lookup, so
            // an existing wrapper is reused.
            return DocumentWindow.GetDocument(ScriptEditorFactory.CurrentInstance.CreateDocument(path));
        }
		
        /// <summary>Check wether the given window is part of this collection.</summary>
        /// <param name="window">The window to check</param>
        /// <returns>True, when the window is part of the collection, false otherwise.</returns>
        public bool Contains(DocumentWindow window)
        {
            // A null wrapper, or one with no backing window, counts as not contained instead of
            // throwing.
            return window != null && window.OriginalWindow != null && _sourceCollection.Contains(window.OriginalWindow);
        }
		
		/// <summary>Closes the window.</summary>
		/// <param name="window">The document window to close.</param>
		/// <exception cref="System.ArgumentNullException">window</exception>
        public void Remove(DocumentWindow window)
        {
            SDK.CheckArgumentNull(window);
			// Uses the interactive close, so the user may be asked and the call may throw
			// OperationCanceledException.
			window.Close();
        }

        /// <summary>
        /// Helper for the generated SDK documentation.
        /// </summary>
        public DocumentWindow this[int index]
        {
            get { return  base[index]; }
        }
    }
}
