using FenreRix.ScriptEditor;

namespace FenreRix.SDK
{
	/// <summary>
	/// Operation mode to perform a certain operation, e.g. closing a document.
	/// </summary>
	public enum OperationMode
	{
		/// <summary>
		/// Uses information from other components and interacts with users if required
		/// </summary>
		Interactive,
		
		/// <summary>
		/// Fails if the given operation is not executable without user interaction.
		/// </summary>
		Silent,
		
		/// <summary>
		/// Overrides any security flags and forcefully attempts to execute the given command.
		/// </summary>
		Force
	}

	/// <summary>
	/// State of the script debugger.
	/// </summary>
	public enum DebuggerState
	{
		/// <summary>
		/// No script is being debugged.
		/// </summary>
		Stopped = 0,

		/// <summary>
		/// The debugger is paused.
		/// </summary>
		Paused = 1,

		/// <summary>
		/// Executing while the debugger is paused.
		/// </summary>
		ExecWhenPaused = 2,

		/// <summary>
		/// The script is running.
		/// </summary>
		Running = 3
	}
}
