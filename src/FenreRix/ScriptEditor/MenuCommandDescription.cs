using System.Windows.Forms;
using FenreRix.ScriptEditor.Commands;

namespace FenreRix.ScriptEditor
{
    /// <summary>
    /// A main window command given by its full name ("Category.Name"), its menu text and its
    /// shortcut (Keys.None for none).
    /// </summary>
    public class MenuCommandDescription : CommandDescription
    {
        private readonly string _fullName;

        public MenuCommandDescription(string fullName, string text, Keys keys)
        {
            _fullName = fullName;
            TextFunc = () => text;
            if (keys != Keys.None)
            {
                ShortCuts.Add(new ShortcutDescription(null, (int)keys));
            }
        }

        public override string GetFullName()
        {
            return _fullName;
        }
    }
}
