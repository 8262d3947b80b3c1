// Stand-in for the commercial SyntaxEditor control, written from the project's callers:
// edit commands and the key bindings that run them.
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using ActiproSoftware.SyntaxEditor.Commands;
using ActiproSoftware.WinUICore.Input;

namespace ActiproSoftware.SyntaxEditor.Commands
{
    /// <summary>
    /// Edit commands run against a context that reaches the editor and its selected view, while key
    /// bindings pair modifier flags with a key and match a Windows Forms key value only when it
    /// equals the key combined with the Keys bits for those modifiers.
    /// </summary>
    public class EditCommandContext
    {
        public EditCommandContext(SyntaxEditor syntaxEditor)
        {
            SyntaxEditor = syntaxEditor;
        }

        public SyntaxEditor SyntaxEditor { get; private set; }
        public EditorView View { get { return SyntaxEditor.SelectedView; } }
    }

    public abstract class EditCommand
    {
        public abstract void Execute(EditCommandContext context);
    }
}

namespace ActiproSoftware.WinUICore.Input
{
    public enum ModifierKeys
    {
        None = 0,
        Control = 1,
        Shift = 2,
        Alt = 4,
        ControlShift = Control | Shift,
        ControlAlt = Control | Alt
    }
}

namespace ActiproSoftware.WinUICore.Commands
{
    /// <summary>A key with modifiers.</summary>
    public class KeyBinding
    {
        public KeyBinding(ModifierKeys modifiers, Keys key)
        {
            Modifiers = modifiers;
            Key = key;
        }

        public ModifierKeys Modifiers { get; private set; }
        public Keys Key { get; private set; }

        internal bool Matches(Keys keyData)
        {
            Keys mods = ((Modifiers & ModifierKeys.Control) != 0 ? Keys.Control : 0)
                | ((Modifiers & ModifierKeys.Shift) != 0 ? Keys.Shift : 0)
                | ((Modifiers & ModifierKeys.Alt) != 0 ? Keys.Alt : 0);
            return keyData == (Key | mods);
        }
    }

    /// <summary>Runs a command when its key binding is pressed in the editor.</summary>
    public class CommandLink
    {
        public CommandLink(EditCommand command, KeyBinding keyBinding)
        {
            Command = command;
            KeyBinding = keyBinding;
        }

        public EditCommand Command { get; private set; }
        public KeyBinding KeyBinding { get; private set; }
    }

    public class CommandLinkCollection : IEnumerable
    {
        private readonly List<CommandLink> _links = new List<CommandLink>();

        public int Count { get { return _links.Count; } }

        public void Add(CommandLink link)
        {
            _links.Add(link);
        }

        public void Remove(CommandLink link)
        {
            _links.Remove(link);
        }

        public IEnumerator GetEnumerator()
        {
            return _links.ToArray().GetEnumerator();
        }
    }
}
