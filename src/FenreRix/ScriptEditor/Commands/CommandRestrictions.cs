/*
 * Maps a value to a CommandState from three lists, checked in priority order: hidden first, then
 * disabled, then enabled. Exact membership is tried first, then bit containment for [Flags] types.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenreRix.ScriptEditor.Commands
{
	public class CommandRestrictions<T>
	{
		public IEnumerable<T> VisibleNotEnabledStates { get; set; }
		public IEnumerable<T> NotVisibleNotEnabledStates { get; set; }
		public IEnumerable<T> VisibleEnabledStates { get; set; }

		public CommandState GetCommandState( T value )
		{
			if( NotVisibleNotEnabledStates.Ensure().Contains( value ) )
				return CommandState.NotVisibleNotEnabled;
			if( VisibleNotEnabledStates.Ensure().Contains( value ) )
				return CommandState.VisibleNotEnabled;
			if( VisibleEnabledStates.Ensure().Contains( value ) )
				return CommandState.None;
			// Flags is looked up on the value's runtime type, or on T when value is null. Example:
			// value 6 matches a listed 2, since 2 & 6 == 2. A listed 0 matches any value.
			var flags = ((FlagsAttribute) Attribute.GetCustomAttribute( value == null ? typeof( T ) : value.GetType(), typeof( FlagsAttribute ), false ));

			if( flags != null )
			{
				var val = Convert.ToInt32( value );
				if( NotVisibleNotEnabledStates.Ensure().Where( x => (Convert.ToInt32( x ) & val) == Convert.ToInt32( x ) ).Count() > 0 )
					return CommandState.NotVisibleNotEnabled;
				if( VisibleNotEnabledStates.Ensure().Where( x => (Convert.ToInt32( x ) & val) == Convert.ToInt32( x ) ).Count() > 0 )
					return CommandState.VisibleNotEnabled;
				if( VisibleEnabledStates.Ensure().Where( x => (Convert.ToInt32( x ) & val) == Convert.ToInt32( x ) ).Count() > 0 )
					return CommandState.None;
			}

			// If the enabled list is empty, unlisted values stay enabled (None). If it has
			// entries, unlisted values become VisibleNotEnabled.
			return VisibleEnabledStates.Ensure().Count() == 0 ? CommandState.None : CommandState.VisibleNotEnabled;
		}
	}
}
