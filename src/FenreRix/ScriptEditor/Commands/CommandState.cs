/*
 * Visibility and enablement values: 0 is visible and enabled (also named None), 2 is visible but
 * disabled, and 3 is hidden and disabled. The helpers compare these exact values.
 */
using System;

namespace FenreRix.ScriptEditor.Commands
{
	[Flags]
	public enum CommandState
	{
		None = VisibleEnabled,
		VisibleEnabled = 0,
		VisibleNotEnabled = 1 << 1,
		NotVisibleNotEnabled = 1 | VisibleNotEnabled
	}

	public static class CommandStateUtils
	{
		public static bool IsVisible( this CommandState cs )
		{
			return cs == CommandState.VisibleEnabled || cs == CommandState.VisibleNotEnabled;
		}

		public static bool IsEnabled( this CommandState cs )
		{
			return cs == CommandState.None;
		}
	}
}
