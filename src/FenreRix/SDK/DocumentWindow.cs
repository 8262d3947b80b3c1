using System;

using FenreRix.ScriptEditor;

using Resources = FenreRix.SDK.Properties.Resources;

namespace FenreRix.SDK
{
	/// <summary>
	/// Reference tor an inline document window (document tab window)
	/// </summary>
	/// <remarks>
	/// This object represents a script tab window currently open in PowerGUI. 
	/// It can be used to control the tab window by scripts.
	/// </remarks>
	/// <status>Completed, not tested</status>
	/// <example>
	/// Close all scripts currently open, potentially asking before discarding each modified one:
	/// <code>foreach (var window in SDK.Application.DocumentWindows) { window.Close(); }</code>
	/// </example>
	/// <example>
	/// Save All Scripts:
	/// <code>foreach (var window in SDK.Application.DocumentWindows) { window.Document.SaveCmd.Execute(); }</code>
	/// </example>
	public class DocumentWindow : Window<TabWindow>
	{
		/// <summary>
		/// Created on first access and reused, so repeated reads of Document return the same
		/// object.
		/// </summary>
		Document _content; // Holds the cached instance returned with DocumentSurface property

		/// <summary>
		/// Create a new instance of this object based on the original object.
		/// </summary>
		/// <param name="orgWin">The backing object to create the SDK object for</param>
		/// <exception cref="System.InvalidOperationException">
		/// Another object with the same backing object already exists</exception>
		internal static DocumentWindow GetDocument(TabWindow orgWin)
		{
			// Same single-wrapper rule as for tool windows: reuse the wrapper stored in Tag, and
			// return null for a null window.
			return
				orgWin != null ?
				(orgWin.Tag as DocumentWindow ?? new DocumentWindow(orgWin))
				: null;
		}

		/// <summary>
		/// Creates a SDK wrapper for a given document.
		/// </summary>
		/// <param name="orgWin">The script window</param>
		private DocumentWindow(TabWindow orgWin)
			: base(orgWin)
		{
		}

		/// <summary>
		/// Returns the current title of the document.
		/// </summary>
		/// <exception cref="System.Collections.Generic.KeyNotFoundException">
		/// Thrown when the document has been destroyed already.
		/// </exception>
		public string Title
		{
			get { CheckWindowValid(); return OriginalWindow.Text;  }
		}

		/// <summary>
		/// Returns a reference to the actual document behind the document window.
		/// </summary>
		/// <exception cref="System.Collections.Generic.KeyNotFoundException">
		/// Thrown when the document has been destroyed already.
		/// </exception>
		public Document Document {
			get {
				CheckWindowValid();
				// The Document wrapper is built lazily from the window's script control and then
				// kept for the life of this wrapper.
				return _content ?? (_content = new Document(OriginalWindow.PSControl));
			}
		}

		/// <summary>
		/// Make this document the active document in PowerGUI
		/// </summary>
		public void Activate()
		{
			SDK.Invoke(new System.Windows.Forms.MethodInvoker(
				delegate { ((ActiproSoftware.UIStudio.Dock.TabbedMdiWindow)OriginalWindow).Activate(true); }));
		}

		/// <summary>
		/// Close the view ("inline document window").
		/// </summary>
		/// <remarks>
		/// This method calls Close(OperationMode.Interactive) to get the editor into a well
		/// defined state before the document window is destroyed. 
		/// </remarks>
		/// <exception cref="System.OperationCanceledException">
		/// Thrown when the user decides to abort closing the document or
		/// PowerGUI stays open due to other documents.
		/// </exception>
		public void Close()
		{
			Close(OperationMode.Interactive);
		}

        /// <summary>
        /// Close the view ("inline document window").
        /// </summary>
        /// <param name="mode">An OperationMode value controlling the behaviour of the edit</param>
        /// <remarks>
        /// This method tells the script editor to close the document window. If specified, it
        /// will asks before saving an modified script and before aborting a running debug
        /// session.
        /// 
        /// If the window was the only document currently open. PowerGUI might leave the scripting
        /// model depending on the mode given.
        /// </remarks>
		/// <exception cref="System.OperationCanceledException">
		/// Thrown when the user decides to abort closing the document or
		/// PowerGUI stays open due to other documents.
		/// </exception>
		/// <exception cref="System.InvalidOperationException">
		/// Thrown when the script editor refuses to close the document.
		/// </exception>
		/// <example>
		/// Discard Scripts:
		/// <code>foreach (var window in SDK.Application.DocumentWindows) { window.Close(OperationMode.Silent); }</code>
		/// </example>
		public void Close(OperationMode mode)
		{
			CheckWindowValid();
			switch (mode) {
			    // The interactive close may show prompts that the user can cancel.
			    case OperationMode.Interactive:
			        ScriptEditorFactory.CurrentInstance.CloseDocument(OriginalWindow);

			        // User might cancel closing the document.
			        // So we check whether the document has been removed...
			        if (!OriginalWindow.IsDisposed)
			            throw new OperationCanceledException();
			        break;
			    default:
			        // Silent mode refuses to throw away unsaved changes; Force passes this check
			        // and discards them.
			        if (mode == OperationMode.Silent && OriginalWindow.Modified)
			            throw new InvalidOperationException();
			        // Debugging is stopped before the document is closed silently.
			        if (ScriptEditorFactory.CurrentInstance.Debugging(this.OriginalWindow))
			            ScriptEditorFactory.CurrentInstance.StopDebug();
			        ScriptEditorFactory.CurrentInstance.CloseDocumentSilently(this.OriginalWindow);
			        break;
			}
			// Reached only after the window has really closed, so the wrapper is not detached from
			// a window that is still open.
			Detach();
		}
		
        /// <summary>
        /// Provide a String representing this object.
        /// </summary>
        /// <remarks>Returns the current value of the Title property</remarks>
        /// <returns>The title of the document</returns>
		public override string ToString()
		{
			return Title;
		}
	}
}
