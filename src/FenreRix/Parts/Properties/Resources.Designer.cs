namespace FenreRix.Parts.Properties {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings.
    /// </summary>
    internal class Resources {

        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("FenreRix.Parts.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Details Page.
        /// </summary>
        internal static string MenuItem_DetailsPageTab {
            get {
                return ResourceManager.GetString("MenuItem_DetailsPageTab", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to All files.
        /// </summary>
        internal static string OpenFile_AllFiles {
            get {
                return ResourceManager.GetString("OpenFile_AllFiles", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Web pages.
        /// </summary>
        internal static string OpenFile_WebPages {
            get {
                return ResourceManager.GetString("OpenFile_WebPages", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Details page.
        /// </summary>
        internal static string SnapshotRpt_DetailsPage {
            get {
                return ResourceManager.GetString("SnapshotRpt_DetailsPage", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Details pages.
        /// </summary>
        internal static string SnapshotRpt_DetailsPages {
            get {
                return ResourceManager.GetString("SnapshotRpt_DetailsPages", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Edit Details Page.
        /// </summary>
        internal static string ToolbarBtn_EditDetailsPage {
            get {
                return ResourceManager.GetString("ToolbarBtn_EditDetailsPage", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to New Details Page.
        /// </summary>
        internal static string ToolbarBtn_NewDetailsPage {
            get {
                return ResourceManager.GetString("ToolbarBtn_NewDetailsPage", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Reset Details Page.
        /// </summary>
        internal static string ToolbarBtn_ResetDetailsPage {
            get {
                return ResourceManager.GetString("ToolbarBtn_ResetDetailsPage", resourceCulture);
            }
        }
    }
}
