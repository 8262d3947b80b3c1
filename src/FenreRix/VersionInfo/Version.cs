/*
 * Gathers product constants and resource-backed images, icons and strings into one static class,
 * so other code reads them from a single place. Most properties forward each read to the generated
 * Resources class. The four mutex-name properties return fixed literal strings.
 * HostFactorySettings forwards to the struct's Instance, so every read yields a fresh copy of the
 * same two values.
 */
using System.Drawing;
using FenreRix.VersionInfo.Properties;
namespace FenreRix.VersionInfo
{
    public static class Version
    {
        #region License Info
        /// <summary>
        /// These are const, so their values are compiled into any assembly that reads them, and a
        /// change reaches those callers only after they are rebuilt.
        /// </summary>
        public const string Company = "Quest Software"; 
        public const string Copyright = "© 2013 Quest Software, Inc. ALL RIGHTS RESERVED.";
        #endregion License Info

        #region General Product Info
        public const string ProductName = "PowerGUI";
        public const string ProductVersion = "3.8.0.129";
        public const string Title = "";
        public const string Trademark = "";
        public const string Description = "";
        public const string Culture = "";
        /// <summary>
        /// Being const, any branch that tests this flag is settled at compile time.
        /// </summary>
        public const bool IsProVersion = true;
        public const string ProductUpdateURL = "http://downloads.product-site.example/update.xml";
        
        #endregion General Product Info

        #region Product Links

        public const string BrandName = "Quest Software";
  
        public const string ProductLink = "http://www.product-site.example/";
        public const string DownloadsLink = "http://www.product-site.example/downloads.jspa";

        #endregion Product Links

        #region 3rd Party Product Version
        public const string PowerPackVersion = "2.4";
        public const string ChartPresetsVersion = "1.0";

        #endregion 3rd Party Product Version

        #region Property
        /// <summary>
        /// The getters in this region hold no data of their own, so changing an image, icon or text
        /// means editing the resource file rather than this class.
        /// </summary>
        public static Image AboutBackground
        {
            get
            {
                return Resources.aboutbg;
            }
        }

        public static Image FilterBackground
        {
            get
            {
                return Resources.FilterBg;
            }
        }

        public static Image SplashScreen
        {
            get
            {
                return Resources.Sim;
            }
        }
        
        public static Icon MainIcon
        {
            get
            {
                return Resources.mainicon;
            }
        }

        public static Icon ScriptEditorIcon
        {
            get
            {
                return Resources.ScriptEditorIcon;
            }
        }

        public static Icon Ps1FilesIcon
        {
            get
            {
                return Resources.PS1_files;

            }
        }
        

        public static string MailSubject
        {
            get
            {
                return Resources.MailSubject;
            }
        }

        public static string MailBody
        {
            get
            {
                return Resources.MailBody;
            }
        }


        public static string StartScriptEditor
        {
            get
            {
                return Resources.StartScriptEditor;
            }
        }

        public static string HtmlSaveTitle
        {
            get
            {
                return Resources.HTML_SAVED_TITLE;
            }
        }

        public static string PrintTitle
        {
            get
            {
                return Resources.PrintedByPowerGUI;
            }
        }

        /// <summary>
        /// This reads the same resource as the product name, so changing that text also changes the
        /// editor window title.
        /// </summary>
        public static string ScriptEditorWindowTitle
        {
            get
            {
                return Resources.ProductName;
            }
        }

        public static string AdminConsoleWindowTitle
        {
            get
            {
                return Resources.AdminConsoleWindowTitle;
            }
        }

        public static string StartConsoleMenuTitle
        {
            get
            {
                return Resources.PG;
            }
        }

         /// <summary>
         /// This name and AdminConsoleMutex have no Global\ prefix, so as Windows kernel object
         /// names they fall in the per-session namespace, unlike the two names below.
         /// </summary>
         public static string ScriptEditorMutexGUID 
        { 
            get 
            { 
                return "{Editor_F6C5C537-5BD1-4b6f-AA02-6347FD5BD869}"; 
            } 
        }

        public static string AdminConsoleMutex 
        { 
            get 
            { 
                return "Console_47ACD0F4-94C5-445d-82D7-1DBC42D445AE"; 
            } 
        }

        public static string ProductConfigMutexGUID 
        { 
            get 
            { 
                // In this regular literal, "\\" is one backslash, so the result has the same
                // Global\ form as the verbatim @ string in SetupMutexGUID.
                return "Global\\Config_3B089287-E91F-4873-B5C0-CFBEAB8D9540"; 
            } 
        }

        public static string SetupMutexGUID 
        { 
            get 
            { 
                return @"Global\Setup_BCC5B0DE-7D51-42b3-839F-E1203508BA5F"; 
            } 
        }
        #endregion

        /// <summary>
        /// The property has the same name as its type, and C# still resolves
        /// HostFactorySettings.Instance to the struct's static member.
        /// </summary>
        public static HostFactorySettings HostFactorySettings
        {
            get { return HostFactorySettings.Instance; }
        }

    }
}
