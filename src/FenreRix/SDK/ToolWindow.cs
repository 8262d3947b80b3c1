using System;

using FenreRix.ScriptEditor;

using ActiproSoftware.UIStudio.Dock;

using Resources = FenreRix.SDK.Properties.Resources;

namespace FenreRix.SDK
{
	/// <summary>
	/// A ToolWindow object holds the WinForm representing the actual tool window of PowerGUI.
	/// </summary>
	/// <status>Completed, not tested</status>
	/// <example>
	/// Hide all tool windows:
	/// <code>foreach (var tw in SDK.Application.Toolwindows) { tw.Visible = false; }</code>
	/// </example>
	/// <example>
	/// Show the Variables tool window:
	/// <code>SDK.Application.Toolwindows[ToolWindows.Variables].Visible = true;</code>
	/// </example>
	public class ToolWindow : Window<ActiproSoftware.UIStudio.Dock.ToolWindow>
	{
		/// <summary>
		/// Create a new instance of this object based on the original object.
		/// </summary>
		/// <param name="orgWin">The backing object to create the SDK object for</param>
		/// <exception cref="System.InvalidOperationException">
		/// Another object with the same backing object already exists</exception>
		internal static ToolWindow GetToolWindow(ActiproSoftware.UIStudio.Dock.ToolWindow orgWin)
		{
			// The backing window's Tag carries any wrapper already made, so each window gets at
			// most one wrapper; a null window yields null rather than a wrapper.
			if (orgWin != null)
				return orgWin.Tag as ToolWindow ?? new ToolWindow(orgWin);
			return null;
		}
		
		/// <summary>
		/// Create a SDK wrapper for a given window object.
		/// </summary>
		/// <param name="orgWin">The window</param>
		private ToolWindow(ActiproSoftware.UIStudio.Dock.ToolWindow orgWin)
			: base(orgWin)
		{
		}

		/// <summary>
		/// Opens a new tool window with the given name (and title).
		/// </summary>
		internal ToolWindow(string name)
			: base(ScriptEditorFactory.CurrentInstance.CreateToolWindow(name))
		{
		}
		
		/// <summary>
		/// Looks the name up through the live script editor's tool window list before any rename,
		/// so two tool windows never share a key.
		/// </summary>
		internal static void CheckUniqueness(string name)
		{
			// The lookup ignores case, so "Output" and "output" count as the same name.
			if (
			      ScriptEditorFactory.CurrentInstance.ToolWindows.Contains(name)
			    )
				throw
					new ArgumentException(Resources.EDuplicateToolWindow); 
		}
		
		/// <summary>
		/// Indicate wether the tool window is currently visible
		/// </summary>
		/// <value>
		/// Setting this property to <value>true</value> forces the window to give
		/// focus this window. Setting this value to <value>false</value> causes the
		/// window to close.
		/// </value>
		/// <exception cref="System.Collections.Generic.KeyNotFoundException">
		/// thrown when the window has been destroyed already.</exception>
		public bool Visible
		{
			get { CheckWindowValid(); return OriginalWindow.Active; }
			set
			{
				// Only showing needs a live window here; hiding goes through Close, which does its
				// own handling.
				if (value == true) {
					CheckWindowValid();
					// Activation touches the dock layout, so it is marshalled to the interface
					// thread.
					SDK.Invoke(
					   new System.Windows.Forms.MethodInvoker(OriginalWindow.Activate)
					);
				}
				else { Close(); }
			}
		}

		/// <summary>
		/// The title of the tool window.
		/// </summary>
		/// <exception cref="System.Collections.Generic.KeyNotFoundException">
		/// thrown when the window has been destroyed already.</exception>
		public string Title
		{
			get { CheckWindowValid(); return OriginalWindow.Text; }
			set
			{
				CheckWindowValid();
				SDK.Invoke(new System.Windows.Forms.MethodInvoker(
				delegate { OriginalWindow.Text = value; }));
			}
		}

		/// <summary>
		/// The name of the tool window
		/// </summary>
		/// <remarks>
		/// Use the name of the tool window to locate it in a window collection.
		/// This name must be uniqure for all tool windows in PowerGUI. It will be
		/// checked when you attempt to change the property
		/// </remarks>
		/// <exception cref="System.Collections.Generic.KeyNotFoundException">
		/// thrown when the window has been destroyed already.</exception>
		/// <exception cref="System.ArgumentException">
		/// The name is already in use.</exception>
		public string Name
		{
			get { CheckWindowValid(); return OriginalWindow.Key; }
			set {
				CheckWindowValid();
				// Uniqueness is checked on the calling thread before the rename is queued, so a
				// duplicate name throws before the key changes. The window's own name, in any
				// case, is not a duplicate.
				if (!String.Equals(OriginalWindow.Key, value, StringComparison.OrdinalIgnoreCase))
					CheckUniqueness(value);
				SDK.Invoke(new System.Windows.Forms.MethodInvoker(
				    delegate { OriginalWindow.Key = value; }));
			}
		}

		/// <summary>
		/// The WinForm object that is hosted in the tool window.
		/// </summary>
		/// <exception cref="System.Collections.Generic.KeyNotFoundException">
		/// thrown when the window has been destroyed already.</exception>
		/// <remarks>
		/// All PowerGUI tool windows wrap their visible contents with a TablePanel.
		/// When you set this property, the existing content is being replaced.
		/// However, when the new control is another TabelPanel, the contents of
		/// the original TablePanel is merged into the new Control.
		/// </remarks>
		public System.Windows.Forms.Control Control
		{
			get { CheckWindowValid(); 
				  // The hosted content is taken to be the first child control; an empty window
				  // reports null.
				  return OriginalWindow.Controls.Count != 0 
				     ? OriginalWindow.Controls[0] : null;
				}
			set
			{
				CheckWindowValid();
				SDK.Invoke(new System.Windows.Forms.MethodInvoker(
				delegate {
				    // Detaching the old content first keeps Controls[0] pointing at the new
				    // control once it is added.
				    if (Control != null)
				        Control.Parent = null;
				    if (value != null) {
				        // Fill docking and an explicit Visible make the new content cover the
				        // window even if it was hidden or sized elsewhere.
				        value.Dock    = System.Windows.Forms.DockStyle.Fill;
				        value.Visible = true;
				        value.Parent  = OriginalWindow;
				    }
				}));
		    }
		}

		/// <summary>
		/// Destroys this window object. Use this method with caution.
		/// </summary>
		internal void Destroy()
		{
			CheckWindowValid();
			// Detach runs before Dispose, so the wrapper no longer refers to a window that is
			// being torn down.
			SDK.Invoke(new System.Windows.Forms.MethodInvoker(
			    Detach().Dispose));
		}

		/// <summary>
		/// Provide a String representing this object.
		/// </summary>
		/// <remarks>Returns the name property</remarks>
		/// <returns>The name of the tool window</returns>
		public override string ToString()
		{
			return Name;
		}
	}
}
