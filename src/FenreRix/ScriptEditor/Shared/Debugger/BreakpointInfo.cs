/*
 * Describes a PowerShell breakpoint in a form that can be saved as XML attributes and turned into
 * script commands. Instances come from a live Breakpoint through the copy constructor, from the
 * factory methods for line and command breakpoints, or from XML through the parameterless
 * constructor and the String* properties. The String* properties return null for values that don't
 * apply to the breakpoint's type, so those attributes are left out of the XML; the other public
 * properties are XmlIgnore. CommandSet builds a Set-PSBreakpoint call from the stored fields, and
 * the enable, disable and remove commands address the breakpoint by Id.
 */
using System;
using System.Xml.Serialization;
using System.Management.Automation;

namespace FenreRix.ScriptEditor.Shared.Debugger
{
    public class BreakpointInfoEventArgs : EventArgs
    {
        private BreakpointInfoEventArgs(BreakpointInfo breakpointInfo)
        {
            this.BreakpointInfo = breakpointInfo;
        }

        /// <summary>
        /// Gets or sets a BreakpointInfo object.
        /// </summary>
        private BreakpointInfo BreakpointInfo { get; set; }
    }

    /// <summary>
    /// Holds information about breakpoint.
    /// </summary>
    [Serializable]
    public class BreakpointInfo
    {
        /// <summary>
        /// Each cmdlet carries its module prefix, so PowerShell resolves that module's cmdlet
        /// rather than a function or alias of the same name. Passing -WhatIf:$false and
        /// -Confirm:$false keeps preference settings from turning the call into a dry run or a
        /// prompt.
        /// </summary>
        private const string c_RemoveBreakpointPowerShellTmpl = "Microsoft.PowerShell.Utility\\Get-PSBreakpoint -Id {0} | Microsoft.PowerShell.Utility\\Remove-PSBreakpoint -WhatIf:$false -Confirm:$false;";
        private const string c_EnableBreakpointPowerShellTmpl = "Microsoft.PowerShell.Utility\\Enable-PSBreakpoint -Id {0} -WhatIf:$false -Confirm:$false";
        private const string c_DisableBreakpointPowerShellTmpl = "Microsoft.PowerShell.Utility\\Disable-PSBreakpoint -Id {0} -WhatIf:$false -Confirm:$false";

        private bool _internal = false;
        private bool _temp = false;
        /// <summary>
        /// Every instance gets a new Guid, including deserialized ones, because guid is not written
        /// to XML.
        /// </summary>
        private Guid _guid = Guid.NewGuid();

        private Breakpoint.BreakpointType _type = Breakpoint.BreakpointType.None;
        /// <summary>
        /// -1 means no offset is known; the offset setters clamp any negative value back to -1.
        /// </summary>
        private int? _startOffset = -1;
        private int? _endOffset = -1;
        private bool _enabled = true;
        /// <summary>
        /// Remains -1 until it is copied from a live breakpoint or set through Id. The Id-based
        /// commands format whatever value is here.
        /// </summary>
        private int _id = -1;
        private string _script = null;
        private string _action = null;
        private int? _column = null;
        private int? _line = null;

        private VariableAccessMode? _accessmode = null;
        private string _variable = null;

        private string _command = null;

        /// <summary>
        /// Empty constructor is required.
        /// </summary>
        public BreakpointInfo()
        {

        }

        /// <summary>
        /// Offsets keep -1 and a new Guid is assigned. Breakpoint reports fields outside its own
        /// type as empty strings, so _variable and _command are empty here rather than null.
        /// </summary>
        public BreakpointInfo(Breakpoint breakpoint)
        {
            _internal = false;
            _temp = false;

            _type = breakpoint.Type;
            _enabled = breakpoint.Enabled;
            _id = breakpoint.Id;
            _script = breakpoint.Script;
            _action = breakpoint.Action;
            _column = breakpoint.Column;
            _line = breakpoint.Line;
            _accessmode = breakpoint.AccessMode;
            _variable = breakpoint.Variable;
            _command = breakpoint.Command;
        }

        public static BreakpointInfo CreateBreakpointLine(string script, int line)
        {
            return CreateBreakpointLine(script, line, null);
        }
        
        public static BreakpointInfo CreateBreakpointLine(string script, int line, int? column)
        {
            // A null column is left out of both the command and the XML.
            return new BreakpointInfo() { _internal = true, _temp = false, _type = Breakpoint.BreakpointType.Line, _script = script, _line = line, _column = column };
        }

        public static BreakpointInfo CreateBreakpointCommand(string script, string command)
        {
            return new BreakpointInfo() { _internal = true, _temp = false, _type = Breakpoint.BreakpointType.Command, _script = script, _command = command };
        }

        /// <summary>
        /// True if breakpoint is created and used by the debugger and should not be exposed to the user.
        /// </summary>
        [XmlIgnore]
        public bool IsInternal
        {
            get { return _internal; }
        }

        [XmlIgnore]
        public Guid guid
        {
            get { return _guid; }
            set { _guid = value; }
        }

        [XmlIgnore]
        public bool temp
        {
            get { return _temp; }
            set { _temp = value; }
        }

        [XmlIgnore]
        public Breakpoint.BreakpointType Type
        {
            get { return _type; }
        }

        [XmlIgnore]
        public int Id
        {
            get { return _id; }
            set { _id = value; }
        }

        [XmlIgnore]
        public int Line
        {
            // Reads 0 when no line is set; the nullable line property tells unset apart from 0.
            get { return _line ?? 0; }
        }

        [XmlIgnore]
        public int? line
        {
            get { return _line; }
            // Negative input is stored as null, so setting -1 clears the line.
            set { _line = value < 0 ? null : value; }
        }

        [XmlIgnore]
        public int Column
        {
            get { return _column ?? 0; }
        }

        [XmlIgnore]
        public int? column
        {
            get { return _column; }
            set { _column = value < 0 ? null : value; }
        }

        /// <summary>
        /// Enable the breakpoint.
        /// </summary>
        public string CommandEnable()
        {
            return string.Format(c_EnableBreakpointPowerShellTmpl, _id.ToString());
        }

        /// <summary>
        /// Disable the breakpoint.
        /// </summary>
        public string CommandDisable()
        {
            return string.Format(c_DisableBreakpointPowerShellTmpl, _id.ToString());
        }

        /// <summary>
        /// Set the breakpoint.
        /// </summary>
        public string CommandSet()
        {
            string result = string.Empty;

            result = "Microsoft.PowerShell.Utility\\Set-PSBreakpoint";

            if (!String.IsNullOrEmpty(_script))
            {
                string str = _script.Replace("'", "''");
                str = str.Replace("[", "`[");
                str = str.Replace("]", "`]");
                result = string.Format("{0} -Script '{1}'", result, str);
            }

            if (_type == Breakpoint.BreakpointType.Command)
            {
                // A command breakpoint needs a non-null _command here, since Replace is called on
                // it directly.
                result = string.Format("{0} -Command '{1}'", result, _command.Replace("'", "''"));
            }
            else if (_type == Breakpoint.BreakpointType.Line)
            {
                // A line breakpoint needs a line here, because .Value is read without a check. A
                // column of 0 is treated the same as no column.
                result = string.Format("{0} -Line {1}", result, _line.Value.ToString());
                if (_column.HasValue && _column.Value != 0)
                    result = string.Format("{0} -Column {1}", result, _column.Value.ToString());
            }
            else if (_type == Breakpoint.BreakpointType.Variable)
            {
                // A variable breakpoint needs a non-null _variable here. The access mode is
                // written by its enum name.
                result = string.Format("{0} -Variable '{1}'", result, _variable.Replace("'", "''"));
                if (_accessmode.HasValue)
                    result = string.Format("{0} -AccessMode {1}", result, _accessmode.Value.ToString());
            }

            if (!string.IsNullOrEmpty(_action))
            {
                // The action is appended unquoted, because it is expected to be script-block text
                // in braces, as Breakpoint.Action produces.
                result = string.Format("{0} -Action {1}", result, _action);
            }

            if (!string.IsNullOrEmpty(result))
            {
                // The result always starts with the cmdlet name, so it is never empty here and the
                // semicolon is always appended.
                result += ";";
            }

            return result;
        }

        /// <summary>
        /// Remove the breakpoint.
        /// </summary>
        public string CommandRemove()
        {
            return string.Format(c_RemoveBreakpointPowerShellTmpl, _id.ToString());
        }

        [XmlAttribute("internal")]
        public string StringInternal
        {
            get { return _internal.ToString(); }
            // Null or empty text gives false; any other text that is not a boolean makes
            // Boolean.Parse throw FormatException.
            set { _internal = (!String.IsNullOrEmpty(value) && Boolean.Parse(value)); }
        }

        [XmlAttribute("type")]
        public string StringType
        {
            get { return _type.ToString(); }
            // Parsing ignores case, so "line" gives Line; an unknown name throws
            // ArgumentException.
            set { _type = (Breakpoint.BreakpointType)Enum.Parse(typeof(Breakpoint.BreakpointType), value, true); }
        }

        [XmlAttribute("enabled")]
        public string StringEnabled
        {
            get { return _enabled.ToString(); }
            set { _enabled = (!String.IsNullOrEmpty(value) && Boolean.Parse(value)); }
        }

        [XmlAttribute("script")]
        public string StringScript
        {
            get { return String.IsNullOrEmpty(_script) ? null : _script; }
            set { _script = value; }
        }

        [XmlAttribute("action")]
        public string StringAction
        {
            get { return String.IsNullOrEmpty(_action) ? null : _action; }
            set { _action = value; }
        }

        [XmlAttribute("line")]
        public string StringLine
        {
            // Omitted from the XML unless this is a line breakpoint with a non-zero line.
            get { return (_type == Breakpoint.BreakpointType.Line && _line.HasValue && _line.Value != 0) ? _line.Value.ToString() : null; }
            // Unlike the line setter, this does not turn negative values into null, and text that
            // is not a number throws FormatException.
            set { _line = Int32.Parse(value); }
        }

        [XmlAttribute("column")]
        public string StringColumn
        {
            get { return (_type == Breakpoint.BreakpointType.Line && _column.HasValue && _column.Value != 0) ? _column.Value.ToString() : null; }
            set { _column = Int32.Parse(value); }
        }

        [XmlAttribute("variable")]
        public string StringVariable
        {
            get { return (_type == Breakpoint.BreakpointType.Variable && !string.IsNullOrEmpty(_variable)) ? _variable : null; }
            set { _variable = value; }
        }

        [XmlAttribute("accessmode")]
        public string StringAccessMode
        {
            get { return (_type == Breakpoint.BreakpointType.Variable && _accessmode.HasValue) ? _accessmode.Value.ToString() : null; }
            // Parsing ignores case; an unknown mode name throws ArgumentException.
            set { _accessmode = (VariableAccessMode)Enum.Parse(typeof(VariableAccessMode), value, true); }
        }

        [XmlAttribute("command")]
        public string StringCommand
        {
            get { return (_type == Breakpoint.BreakpointType.Command && !string.IsNullOrEmpty(_command)) ? _command : null; }
            set { _command = value; }
        }

        [XmlIgnore]
        public int startOffset
        {
            get { return _startOffset ?? -1; }
            set { _startOffset = value < 0 ? -1 : value; }
        }

        [XmlAttribute("startOffset")]
        public string StringStartOffset
        {
            // Written only for a line breakpoint with a non-negative offset, so the default -1 is
            // never saved.
            get { return (_type == Breakpoint.BreakpointType.Line && _startOffset.HasValue && _startOffset.Value >= 0) ? _startOffset.Value.ToString() : null; }
            set { int v = Int32.Parse(value); _startOffset = v < 0 ? -1 : v; }
        }

        [XmlIgnore]
        public int endOffset
        {
            get { return _endOffset ?? -1; }
            set { _endOffset = value < 0 ? -1 : value; }
        }

        [XmlAttribute("endOffset")]
        public string StringEndOffset
        {
            get { return (_type == Breakpoint.BreakpointType.Line && _endOffset.HasValue && _endOffset.Value >= 0) ? _endOffset.Value.ToString() : null; }
            set { int v = Int32.Parse(value); _endOffset = v < 0 ? -1 : v; }
        }

    }
}
