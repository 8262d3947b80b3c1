/*
 * Three SyntaxEditor edit commands that each hand their work to the editor in the command context:
 * moving to the next view, to the previous view, or to a line. Each expects that editor to be a
 * PSSyntaxEditorControl.
 */
using ActiproSoftware.SyntaxEditor;
using ActiproSoftware.SyntaxEditor.Commands;

namespace FenreRix.ScriptEditor.Shared
{
    public class SelectNextView : EditCommand
    {
        public override void Execute(EditCommandContext context)
        {
            var control = context.SyntaxEditor as PSSyntaxEditorControl;
            control.SelectNextView();
        }
    }

    public class SelectPreviousView : EditCommand
    {
        public override void Execute(EditCommandContext context)
        {
            var control = context.SyntaxEditor as PSSyntaxEditorControl;
            control.SelectPreviousView();
        }
    }

    public class GotoLineCommand : EditCommand
    {
        public override void Execute(EditCommandContext context)
        {
            var control = context.SyntaxEditor as PSSyntaxEditorControl;
            control.GoToLine();
        }
    }
}
