/*
 * Lists log event kinds; with no explicit values, Clear is 0 and Debug is 5.
 */
namespace FenreRix.Interfaces
{
    public enum LogEventType
    {
        Clear,
        Error,
        Warning,
        Info,
        Verbose,
        Debug
    }
}
