/*
 * Keeps two break requests, one from the user and one from an executed command, and combines them
 * into a single BreakExecuting switch.
 */
namespace FenreRix.ScriptEditor
{
    public static class DebuggerSettings
    {
        internal static bool BreakExecutingForUser = false;
        internal static bool BreakExecutingForExecuteCommand = false;

        public static bool BreakExecuting
        {
            // True when either flag is set; for example, user false and command true gives true.
            // Setting the property writes the same value to both flags, so setting false clears
            // both requests.
            get { return BreakExecutingForUser | BreakExecutingForExecuteCommand; }
            set { BreakExecutingForUser = BreakExecutingForExecuteCommand = value; }
        }


    }
}
