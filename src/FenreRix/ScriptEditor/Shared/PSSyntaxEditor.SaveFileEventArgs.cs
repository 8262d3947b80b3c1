/*
 * Event data for a save, pairing the new file name with the old one; derived classes may reassign
 * either name.
 */
using System;

namespace FenreRix.ScriptEditor.Shared
{
    public class SaveFileEventArgs : EventArgs
    {
        public SaveFileEventArgs(string newFilename, string oldFilename)
        {
            this.NewFilename = newFilename;
            this.OldFilename = oldFilename;
        }
        public string NewFilename { get; protected set;}

        public string OldFilename { get; protected set; }
    }
}
