/*
 * Event data naming the file being loaded; derived classes may reassign the name.
 */
using System;

namespace FenreRix.ScriptEditor.Shared
{
    public class LoadFileEventArgs : EventArgs
    {
        public LoadFileEventArgs(string filename)
        {
            this.Filename = filename;
        }
        public string Filename { get; protected set; }
    }
}
