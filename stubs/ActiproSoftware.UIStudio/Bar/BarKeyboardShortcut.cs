// Stand-in for the commercial bar controls (keyboard shortcuts), written from the project's callers.
using System.Collections.ObjectModel;
using System.Windows.Forms;

namespace ActiproSoftware.UIStudio.Bar
{
    public enum BarShortcutValidationType
    {
        Always
    }

    /// <summary>
    /// A key, or a chord key followed by a key, that clicks its command. The stand-in applies
    /// every shortcut in every mode.
    /// </summary>
    public class BarKeyboardShortcut
    {
        public BarKeyboardShortcut(string mode, Keys chordKey, Keys key)
        {
            ChordKey = chordKey;
            Key = key;
        }

        public BarKeyboardShortcut(string mode, BarShortcutValidationType validationType, int keys)
            : this(mode, Keys.None, (Keys)keys)
        {
        }

        public Keys ChordKey { get; private set; }

        public Keys Key { get; private set; }

        public override string ToString()
        {
            KeysConverter converter = new KeysConverter();
            string key = converter.ConvertToString(Key);
            return ChordKey == Keys.None ? key : converter.ConvertToString(ChordKey) + ", " + key;
        }
    }

    /// <summary>
    /// A command's shortcuts; a new one shows at once in the command's links.
    /// </summary>
    public class BarKeyboardShortcutCollection : Collection<BarKeyboardShortcut>
    {
        private readonly BarCommand _command;

        internal BarKeyboardShortcutCollection(BarCommand command)
        {
            _command = command;
        }

        protected override void InsertItem(int index, BarKeyboardShortcut item)
        {
            base.InsertItem(index, item);
            _command.OnChanged();
        }
    }
}
