/*
 * Wraps a PowerShell System.Management.Automation.Breakpoint and exposes its common fields
 * together with the fields of its concrete line, variable or command subtype. The constructor
 * records which of the three subtypes it received. Fields that belong to the other subtypes read
 * as null for numbers and access mode, and as an empty string for names. BreakpointInfo copies
 * these values, so the empty-string and brace conventions here shape the commands it builds.
 */
using System;
using System.Management.Automation;

namespace FenreRix.ScriptEditor.Shared.Debugger
{
    public class Breakpoint
    {
        public enum BreakpointType
        {
            /// <summary>
            /// None remains as the type when the wrapped breakpoint is not one of the three known
            /// subtypes. In that case all subtype fields read as empty.
            /// </summary>
            None = 0,
            Line = 1,
            Variable = 2,
            Command = 3,
        }

        BreakpointType _type;
        System.Management.Automation.Breakpoint _breakpoint;
        LineBreakpoint _line;
        VariableBreakpoint _variable;
        CommandBreakpoint _command;

        #region Constructors

        public Breakpoint(System.Management.Automation.Breakpoint breakpoint)
        {
            _breakpoint = breakpoint;

            // Exactly one of _line, _variable and _command is set for a known subtype; the other
            // two stay null, which the property getters below test.
            if (_breakpoint is LineBreakpoint)
            {
                _line = _breakpoint as LineBreakpoint;
                _type = BreakpointType.Line;
            }
            else if (_breakpoint is VariableBreakpoint)
            {
                _variable = _breakpoint as VariableBreakpoint;
                _type = BreakpointType.Variable;
            }
            else if (_breakpoint is CommandBreakpoint)
            {
                _command = _breakpoint as CommandBreakpoint;
                _type = BreakpointType.Command;
            }
        }

        #endregion

        public BreakpointType Type
        {
            get { return _type; }
        }

        public bool Enabled
        {
            get { return _breakpoint.Enabled; }
        }

        public int HitCount
        {
            get { return _breakpoint.HitCount; }
        }

        public int Id
        {
            get { return _breakpoint.Id; }
        }

        public string Script
        {
            get { return _breakpoint.Script; }
        }

        public string Action
        {
            // A missing action becomes an empty string, so a copied BreakpointInfo drops the
            // action when it builds the command. The script block's text comes without its braces,
            // so they are put back: the command passes the action as a script block.
            get { return _breakpoint.Action == null ? string.Empty : "{" + _breakpoint.Action.ToString() + "}"; }
        }

        public int? Column
        {
            get { return _line == null ? (int?)null : _line.Column; }
        }

        public int? Line
        {
            get { return _line == null ? (int?)null : _line.Line; }
        }

        public VariableAccessMode? AccessMode
        {
            get { return _variable == null ? (VariableAccessMode?)null : _variable.AccessMode; }
        }

        public string Variable
        {
            get { return _variable == null ? string.Empty : _variable.Variable; }
        }

        public string Command
        {
            get { return _command == null ? string.Empty : _command.Command; }
        }
    }
}
