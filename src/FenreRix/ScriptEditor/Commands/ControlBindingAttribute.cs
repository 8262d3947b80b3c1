/*
 * Command attribute whose SetAttributeState does nothing, so it never records a state.
 */
namespace FenreRix.ScriptEditor.Commands
{
	public sealed class ControlBindingAttribute : CommandBaseAttribute
	{
		public override void SetAttributeState( ICommandBase obj, object value )
		{
		}
	}
}
