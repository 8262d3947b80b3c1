using System;
using System.Collections.Generic;

namespace FenreRix.ScriptEditor.Commands
{
    public partial class BarButtonCommandBase
    {
        /// <summary>
        /// The command under its full name ("Category.Name"), with no attribute states yet.
        /// </summary>
        public BarButtonCommandBase(string fullName)
            : base(fullName)
        {
            _Attribute2CommandState = new Dictionary<Attribute, CommandState>();
        }
    }
}
