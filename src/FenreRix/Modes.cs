using System.Globalization;

namespace FenreRix
{
    /// <summary>
    /// Snapshot mode: the program runs from its install folder's settings and writes none of its
    /// own. The program's start sets it.
    /// </summary>
    public static class SnapshotManager
    {
        public static bool IsSnapshotMode { get; set; }
    }
}

namespace FenreRix.Engine
{
    /// <summary>
    /// The culture of the user interface that the host language follows.
    /// </summary>
    public static class SystemUICulture
    {
        public static string Name
        {
            get { return CultureInfo.CurrentUICulture.Name; }
        }
    }
}
