/*
 * Base for command attributes that turn a value into a CommandState. A constructor puts its values
 * into one of three restriction lists. SetAttributeState then stores the resulting state in the
 * command's dictionary, keyed by this attribute instance.
 */
using System;
using System.Linq;

namespace FenreRix.ScriptEditor.Commands
{
	public abstract class CommandBaseAttribute : Attribute
	{
		protected CommandRestrictions<object> _Restriction { get; set; }
		
		protected CommandBaseAttribute()
		{
			_Restriction = new CommandRestrictions<object>();
		}

		/// <summary>
		/// CommandState.None equals VisibleEnabled (both 0), so passing None also fills
		/// VisibleEnabledStates.
		/// </summary>
		protected CommandBaseAttribute( CommandState retrictionName, params object[] restriction )
		{
			_Restriction = new CommandRestrictions<object>
			{
				VisibleEnabledStates = retrictionName == CommandState.VisibleEnabled ? restriction.ToList() : Enumerable.Empty<object>(),
				VisibleNotEnabledStates =
					retrictionName == CommandState.VisibleNotEnabled ? restriction.ToList() : Enumerable.Empty<object>(),
				NotVisibleNotEnabledStates =
					retrictionName == CommandState.NotVisibleNotEnabled ? restriction.ToList() : Enumerable.Empty<object>()
			};
		}

		public virtual void SetAttributeState( ICommandBase obj, object value )
		{
			obj.Attribute2CommandState[this] = _Restriction.GetCommandState( value );
		}
	}
}
