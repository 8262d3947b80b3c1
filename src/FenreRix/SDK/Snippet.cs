using System;
using ActiproSoftware.SyntaxEditor;
using FenreRix.Interfaces;
using FenreRix.ScriptEditor;
using FenreRix.ScriptEditor.Shared;

namespace FenreRix.SDK
{
    /// <summary>
    /// Snippet is a ready-made segment of code in PowerShell editor.
    /// </summary>
    public class Snippet
    {
        private readonly CodeSnippet _originalSnippet;

        internal Snippet(CodeSnippet originalSnippet)
        {
            if (originalSnippet == null)
            {
                throw new ArgumentNullException("originalSnippet");
            }
            _originalSnippet = originalSnippet;
        }

        /// <summary>
        /// Get the path of the snippet
        /// </summary>
        public string Path
        {
            get
            {
                return _originalSnippet.SourceFile;
            }
        }

        /// <summary>
        /// Get the title of the snippet
        /// </summary>
        public string Title
        {
            get
            {
                return _originalSnippet.Title;
            }
        }

        /// <summary>
        /// Get the shortcut of the snippet
        /// </summary>
        public string Shortcut
        {
            get
            {
                return _originalSnippet.Shortcut;
            }
        }
        
        /// <summary>
        /// Invoke the snippet in the current document.
        /// </summary>
        public void Invoke()
        {
            // Snippets only work on an active document; with no tab selected this throws
            // InvalidOperationException.
            TabWindow curTabWindow = ScriptEditorFactory.CurrentInstance.SelectedTabWindow;
            if (curTabWindow == null)
            {
                throw new InvalidOperationException();
            }
            curTabWindow.PSControl.IntelliPrompt.CodeSnippets.Activate(_originalSnippet);
        }

        /// <summary>
        /// Override underline method to show the title directly
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return Title;
        }
    }
}
