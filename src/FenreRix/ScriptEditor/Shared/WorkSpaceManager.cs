/*
 * Loads and saves the editor workspace as XML at one fixed location, through a shared static
 * instance. Load replaces the held WorkSpaceInfo with what _Load reads; Save writes whichever
 * instance is held then.
 */
using System;

namespace FenreRix.ScriptEditor.Shared
{
    /// <summary>
    /// Purpose this class to save/restore workspace
    /// </summary>
    public class WorkSpaceManager
    {
        private WorkSpaceInfo m_WorkSpaceInfo = new WorkSpaceInfo();

        public WorkSpaceManager(){}

        public WorkSpaceInfo WorkSpaceInfo
        {
            get { return m_WorkSpaceInfo; }
        }

        public void Load(bool LoadEmpty)
        {
           // Replaces the instance, so references obtained earlier from WorkSpaceInfo no longer
           // see later changes.
           m_WorkSpaceInfo = _Load(LoadEmpty);  
        }

        public void Save()
        {
            _Save(WorkSpaceInfo);
        }

        static WorkSpaceInfo _Load(bool LoadEmpty)
        {
            WorkSpaceInfo info = new WorkSpaceInfo();
            info.Version = WorkSpaceInfo.CurrentVersion;

            XmlUtils.CreateEmptyConfigFile<WorkSpaceInfo>(ProductFolder.EditorWorkSpace, LoadEmpty, info);

            WorkSpaceInfo loaded = new WorkSpaceInfo();

            //We need this to resolve issues with x64 literals
            try
            {
                loaded = XmlUtils.LoadConfiguration<WorkSpaceInfo>(ProductFolder.EditorWorkSpace, null);
            }
            catch (FormatException)
            {
                // On a FormatException, CreateEmptyConfigFile is called again with true and the
                // default instance, then the file is read once more; a second FormatException is
                // not caught and leaves _Load.
                XmlUtils.CreateEmptyConfigFile<WorkSpaceInfo>(FenreRix.ScriptEditor.Shared.ProductFolder.EditorWorkSpace, 
                    true, 
                    info);

                loaded = XmlUtils.LoadConfiguration<WorkSpaceInfo>(ProductFolder.EditorWorkSpace, null);
            }

            return loaded;
        }

        static void _Save(WorkSpaceInfo info)
        {
            XmlUtils.SaveConfiguration<WorkSpaceInfo>(ProductFolder.EditorWorkSpace, info);
        }

        //Make instance of WorkSpaceManager
        public static WorkSpaceManager WorkSpace = new WorkSpaceManager();
    }
}
