using System;
using FenreRix.Engine.Shell.Host;

namespace FenreRix.ScriptEditor.Shared
{
	/// <summary>
	/// Debug callback carrying a breakpoint location either as an offset into the script or as a
	/// line, an offset in that line and a script name. Fields the chosen constructor leaves unset
	/// keep -1 or empty.
	/// </summary>
	public class HostDebugParameter : HostCallbackParameter
	{
		public override HostCallbackParameterTypeEnum Type
		{
			get { return HostCallbackParameterTypeEnum.Debug; }
		}

		/// <summary>
		/// Offset of current script where breakpoint was hit
		/// </summary>
		private int _offset = -1;
		/// <summary>
		/// Line number of current script where breakpoint was hit
		/// </summary>
		private int _nLine = -1;
		/// <summary>
		/// Offset from current line start where breakpoint was hit
		/// </summary>
		private int _nOffsetInLine = -1;
		/// <summary>
		/// Script Name
		/// </summary>
		private string _strScriptName = String.Empty;
		/// <summary>
		/// Debug message text
		/// </summary>
		private string _debugMsg = String.Empty;

		/// <summary>
		/// Constructor for for offset in script break message
		/// </summary>
		/// <param name="nOffset">Offset of current script where breakpoint was hit</param>
		internal HostDebugParameter(int nOffset)
		{
			// Line and OffsetInLine stay -1 and ScriptName stays empty for this form.
			_offset = nOffset;
		}

		/// <summary>
		/// Constructor for Line + offset in line break message
		/// </summary>
		/// <param name="nLine">Line number of current script where breakpoint was hit</param>
		/// <param name="nOffsetInLine">Offset from current line start where breakpoint was hit</param>
		/// <param name="strScriptName">Script Name</param>
		internal HostDebugParameter(int nLine, int nOffsetInLine, string strScriptName)
		{
			// Offset stays -1 for this form.
			_nLine = nLine;
			_nOffsetInLine = nOffsetInLine;
			_strScriptName = strScriptName;
		}

		/// <summary>
		/// Getter for _offset field
		/// </summary>
		public int Offset { get { return _offset; } }
		/// <summary>
		/// Getter for _nLine field
		/// </summary>
		public int Line { get { return _nLine; } }
		/// <summary>
		/// Getter for _nOffsetInLine field
		/// </summary>
		public int OffsetInLine { get { return _nOffsetInLine; } }
		
		/// <summary>
		/// Getter for _debugMsg field
		/// </summary>
		public string DebugMessage { get { return _debugMsg; } }
		/// <summary>
		/// Getter/Setter for _strScriptName field
		/// </summary>
		public string ScriptName { get { return _strScriptName; } set { _strScriptName = value; } }
	}
}
