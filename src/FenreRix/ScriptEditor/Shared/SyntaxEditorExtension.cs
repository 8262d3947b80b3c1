using ActiproSoftware.SyntaxEditor;

namespace FenreRix.ScriptEditor.Shared
{
    /// <summary>
    /// Represents extension methods for <see cref="SyntaxEditor"/>.
    /// </summary>
    public static class SyntaxEditorExtension
    {
        /// <summary>
        /// Gets a value indicating whether this instance is markable.
        /// </summary>
        /// <param name="se">Date source.</param>
        /// <returns>Value indicating whether this instance is markable.</returns>
        public static bool IsMarkable(this SyntaxEditor se)
        {
            // Every editor is treated as markable; the parameter is never read.
            return true;
        }
    }
}
