using System;
using System.IO;
using System.Text;

namespace FenreRix.ScriptEditor.Shared
{
    /// <summary>
    /// Languages supported by the editor
    /// </summary>
    public enum SupportedLanguage
    {
        PowerShellScripts,
        Xml
    }

    /// <summary>
    /// Common operations of a syntax editor
    /// </summary>
    public interface IPGSyntaxEditor
    {
        /// <summary>
        /// Both overloads return the Encoding for the loaded text.
        /// </summary>
        Encoding LoadFile(string fileName);

        Encoding LoadFile(string filename, Stream fileStream);

        SupportedLanguage SupportedLanguage { get; }

        bool ReadOnly { get; set; }

        bool LineNumbering { get; set; }

        bool HorizontalSplit { get; set; }

        bool VerticalSplit { get; set; }

        event EventHandler ReadOnlyChanged;
    }
}
