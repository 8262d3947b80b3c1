using System;
using System.IO;

namespace FenreRix.ScriptEditor.Shared
{
    /// <summary>
    /// The program's folders and the names of its files. The folders are read from the
    /// environment on each use: user data under the user's application data folder, common data
    /// under the common application data folder, and the execute folder where the program is.
    /// </summary>
    public static class ProductFolder
    {
        private const string FolderName = "ScriptEditor";

        public static class SpecialFile
        {
            public const string Redirection = "Redirection.xml";
            public const string OldRedirection = "Redirection.config";
            public const string ConsoleConfig = "Console.xml";
            public const string OldConsoleConfig = "Console.config";
            public const string Lockdown = "ControlLockdown.xml";
            public const string OldLockdown = "ControlLockdown.config";
            public const string AdminLockdown = "ControlLockdown.Admin.xml";
            public const string ConsolePersistent = "ConsolePersistent.xml";
            public const string UpdateManifest = "update.xml";
            public const string Log = "ScriptEditor.log";
            public const string EditorWorkSpace = "WorkSpace.xml";
        }

        public static class SpecialFolder
        {
            public const string PowerPacks = "PowerPacks";
            public const string CommandsCache = "IntelliSenseCache";
            public const string Snippets = "snippets";
        }

        public static class SpecialExtension
        {
            public const string Backup = ".bak";
        }

        public static string UserDataFolder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), FolderName); }
        }

        public static string CommonDataFolder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), FolderName); }
        }

        public static string ExecuteFolder
        {
            get { return Path.GetDirectoryName(typeof(ProductFolder).Assembly.Location); }
        }

        public static string CommandsPathCommon
        {
            get { return Path.Combine(CommonDataFolder, SpecialFolder.CommandsCache); }
        }

        public static string CommandsPathUser
        {
            get { return Path.Combine(UserDataFolder, SpecialFolder.CommandsCache); }
        }

        /// <summary>
        /// The folders the editor's code snippets are read from, separated by ";": the snippets
        /// that ship beside the program.
        /// </summary>
        public static string PGSnippetPath
        {
            get { return Path.Combine(ExecuteFolder, SpecialFolder.Snippets); }
        }

        /// <summary>
        /// The editor's workspace file (breakpoints kept between sessions).
        /// </summary>
        public static string EditorWorkSpace
        {
            get { return Path.Combine(UserDataFolder, SpecialFile.EditorWorkSpace); }
        }

        public static string ConsolePersistentConfig
        {
            get { return Path.Combine(UserDataFolder, SpecialFile.ConsolePersistent); }
        }

        /// <summary>
        /// Where the product update check saves the downloaded manifest.
        /// </summary>
        public static string UPDATE_MANIFEST
        {
            get { return Path.Combine(UserDataFolder, SpecialFile.UpdateManifest); }
        }

        /// <summary>
        /// The administrator's lockdown file, which can only take permissions away.
        /// </summary>
        public static string Console_Lockdown_AdminMode
        {
            get { return Path.Combine(CommonDataFolder, SpecialFile.AdminLockdown); }
        }
    }
}
