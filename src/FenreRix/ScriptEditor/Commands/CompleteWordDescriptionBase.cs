/*
 * Declares the EditCommand.CompleteWord command description entirely through attributes; the class
 * adds no members of its own.
 */
using System.Windows.Forms;
using FenreRix.ScriptEditor.Shared;
using FenreRix.UI.Controls.Base.Commands;

namespace FenreRix.ScriptEditor.Commands
{
    [FullNameCommand("EditCommand.CompleteWord")]
    [ContextMenuNotVisible]
    [ControlBinding]
    public class CompleteWordDescriptionBase : CommandDescription
    {
    }
}
