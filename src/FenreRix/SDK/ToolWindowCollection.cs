using FenreRix.ScriptEditor;
using ActiproSoftware.UIStudio.Dock;
using System;

namespace FenreRix.SDK
{
    /// <summary>
    /// Collection of tool windows in PowerGUI.
    /// </summary>
    /// <remarks>
    /// Tool windows in PowerGUI are floating windows that can be visible or hidden
    /// but (most of them) can not be closed (like The "Output" window in Visual Studio).
    /// Every window can be found using the name as identifier. Accessing a window using
    /// an invalid name is considered as an error (and will throw an exception).
    /// </remarks>
    /// <status>Completed</status>
    /// <example>
    /// List all available tool windows (including those not yet created...):
    /// <code>foreach (var wallpaper in SDK.Application.Toolwindows) {WriteOutput(wallpaper.Name);}</code>
    /// </example>
    /// <see cref="ToolWindow"/>
    public class ToolWindowCollection : ReadOnlyProxyCollection<ActiproSoftware.UIStudio.Dock.ToolWindowCollection, ToolWindow, ActiproSoftware.UIStudio.Dock.ToolWindow>
    {
        internal ToolWindowCollection(ActiproSoftware.UIStudio.Dock.ToolWindowCollection toolWins)
            : base(toolWins, ToolWindow.GetToolWindow, null, (ActiproSoftware.UIStudio.Dock.ToolWindowCollection coll, int idx) => coll[idx])
        {
        }
        
        /// <summary>
        /// Create / Open a new named tool window.
        /// </summary>
        /// <param name="name">
        /// The name of the new window; must NOT be already in use by another tool window.
        /// </param>
        /// <returns>The newly created tool window</returns>
        public ToolWindow Add(string name)
        {
            return new ToolWindow(name);
        }
        
        /// <summary>Produce a boolean indicating whether a specific tool window is part of the collection.</summary>
        /// <param name="window">The tool window used to perform the search</param>
        /// <returns>A boolean indicating if the item was found</returns>
        public bool Contains(ToolWindow window)
        {
            // A null wrapper, or one with no backing window, counts as not contained instead of
            // throwing.
            return window != null && window.OriginalWindow != null && _sourceCollection.Contains(window.OriginalWindow);
        }

        /// <summary>Produce a boolean indicating whether a specific tool window is part of the collection.</summary>
        /// <param name="name">The window name used to perform the search</param>
        /// <returns>A boolean indicating if the item was found</returns>
        public bool Contains(string name)
        {
            // Matches names ignoring case, the same lookup used for the uniqueness check.
            return GetOriginalToolWindow(name) != null;
        }

        /// <summary>
        /// Destroys the given window.
        /// </summary>
        /// <param name="window">The window to destroy</param>
        /// <exception cref="System.ArgumentNullException">window</exception>
        /// <exception cref="System.Collections.Generic.KeyNotFoundException">
        /// if the window has been removed already</exception>
        /// <remarks>
        /// Removing a window will cause all tool windows currently open to be re-arranged.
        /// This could cause the "current" window to get lost.
        /// Do not use this method unless you know what you are doing.
        /// </remarks>
        public void Remove(ToolWindow window)
        {
            SDK.CheckArgumentNull(window);
            // Destroy disposes the window on the interface thread and throws if it is already
            // gone.
            window.Destroy();
        }

        /// <summary>
        /// Helper for the generated SDK documentation.
        /// </summary>
        public ToolWindow this[int index]
        {
            get { return  base[index]; }
        }

        /// <summary>
        /// Helper for the generated SDK documentation.
        /// </summary>
        public ToolWindow this[string name]
        {
            get
            {
                // An unknown name yields null here, because GetToolWindow passes a null window
                // straight through.
                return ToolWindow.GetToolWindow(GetOriginalToolWindow(name));
            }
        }

        internal ActiproSoftware.UIStudio.Dock.ToolWindow GetOriginalToolWindow(string name)
		{
		    // A linear scan with a case-insensitive key match; the first match wins, which is
		    // enough because names are kept unique.
		    foreach(ActiproSoftware.UIStudio.Dock.ToolWindow x in _sourceCollection)
		    	if (String.Equals(x.Key, name, StringComparison.OrdinalIgnoreCase))
		    		return x;
		    return null;
		}
    }
}
