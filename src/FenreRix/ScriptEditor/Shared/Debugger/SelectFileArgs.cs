/*
 * Holds the file name to bring into view and the OpenIfNotExist flag, both fixed by the
 * constructor.
 */
using System;

namespace FenreRix.ScriptEditor.Shared.Debugger
{
    public class SelectFileArgs : EventArgs
    {
        public string FileName { get; private set; }
        public bool OpenIfNotExist { get; private set; }

        public SelectFileArgs(string strFileName, bool bNew)
        {
            FileName = strFileName;
            OpenIfNotExist = bNew;
        }
    }
}
