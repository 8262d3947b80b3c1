/*
 * Declares the delegate types the editor uses for file-name changes, help and output-information
 * requests, breakpoint toggling, and supplying extra snap-ins.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using FenreRix.Engine.Shell;

namespace FenreRix.ScriptEditor.Shared
{
    public delegate void FileNameChangedHandler(Control sender, string filePath);

    public delegate ICollection<SnapinInfo> GetExternalSnapinsDelegate();

    public delegate void HelpRequestedHandler(object sender, string topicRequested);

    public delegate void RequestOutputInformationHandler(object sender, string infoRequested);

    public delegate void ToggleBreakpointEventHandler(object sender, ToggleBreakpointEventArgs e);
}
