/*
 * A command exposes per-attribute states, which SetAttributeState fills, and computes its overall
 * state.
 */
using System;
using System.Collections.Generic;

namespace FenreRix.ScriptEditor.Commands
{
	public interface ICommandBase
	{
		Dictionary<Attribute, CommandState> Attribute2CommandState { get; }
		CommandState CalculateCommandState();
	}
}
