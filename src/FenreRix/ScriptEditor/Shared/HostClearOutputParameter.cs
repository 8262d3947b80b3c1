/*
 * Callback parameter carrying only its Type, ClearOutput; MonadHostRowUI sends it for a
 * whole-screen clear.
 */
using System;
using FenreRix.Engine.Shell.Host;

namespace FenreRix.ScriptEditor.Shared
{
	internal class HostClearOutputParameter : HostCallbackParameter
	{
		public override HostCallbackParameterTypeEnum Type
		{
			get { return HostCallbackParameterTypeEnum.ClearOutput; }
		}
	}
}
