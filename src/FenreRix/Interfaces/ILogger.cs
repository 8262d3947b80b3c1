using System;
using System.Diagnostics;

namespace FenreRix.Interfaces
{
    public interface ILogger: IDisposable
    {
        void Log(string text);
        
        void Log(TraceEventType type, string text);
        
        void Log(TraceEventType type, Exception ex);

        void LogError(Exception ex);

        /// <summary>
        /// Disposing the returned object ends the scope.
        /// </summary>
        IDisposable LogScope();

        /// <summary>
        /// Defines whether a log should be cleared on exit.
        /// </summary>
        bool EraseLogOnExit { get; set; }
        /// <summary>
        /// Filters which trace levels are written.
        /// </summary>
        SourceLevels SourceLevel { get; set; }
    }
}
