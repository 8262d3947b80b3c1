using System;
using System.Diagnostics;
using System.IO;
using FenreRix.Interfaces;
using FenreRix.ScriptEditor.Shared;

namespace FenreRix
{
    /// <summary>
    /// Writes the program's log through a TraceSource into a text file. The last logger created is
    /// kept for code that has no settings at hand; one is created on first use when there is none.
    /// </summary>
    public class Logger : ILogger
    {
        private static Logger s_LastCreated;

        private readonly TraceSource m_Source = new TraceSource("ScriptEditor", SourceLevels.Warning);
        private readonly TextWriterTraceListener m_Listener;
        private readonly string m_LogFile;

        public Logger() : this(Path.Combine(ProductFolder.UserDataFolder, ProductFolder.SpecialFile.Log))
        {
        }

        public Logger(string logFile)
        {
            m_LogFile = logFile;
            // The listener opens the file on its first write, so a logger that writes nothing
            // leaves no file behind.
            m_Listener = new TextWriterTraceListener(logFile);
            m_Source.Listeners.Add(m_Listener);
            s_LastCreated = this;
        }

        public static Logger StaticLastCreatedLogger
        {
            get { return s_LastCreated ?? new Logger(); }
        }

        public static void StaticLogError(Exception ex)
        {
            StaticLastCreatedLogger.LogError(ex);
        }

        public static void StaticLogWarning(Exception ex)
        {
            StaticLastCreatedLogger.Log(TraceEventType.Warning, ex);
        }

        public bool EraseLogOnExit { get; set; }

        public SourceLevels SourceLevel
        {
            get { return m_Source.Switch.Level; }
            set { m_Source.Switch.Level = value; }
        }

        public void Log(string text)
        {
            Log(TraceEventType.Information, text);
        }

        public void Log(TraceEventType type, string text)
        {
            m_Source.TraceEvent(type, 0, "{0:s} {1}", DateTime.Now, text);
            m_Listener.Flush();
        }

        public void Log(TraceEventType type, Exception ex)
        {
            Log(type, ex.ToString());
        }

        public void LogError(Exception ex)
        {
            Log(TraceEventType.Error, ex);
        }

        /// <summary>
        /// Logs the calling method on entry and, with the time taken, on exit.
        /// </summary>
        public IDisposable LogScope()
        {
            var method = new StackFrame(1).GetMethod();
            return new TimedScope(this, method == null ? "?" : method.DeclaringType + "." + method.Name);
        }

        public void Dispose()
        {
            m_Source.Listeners.Remove(m_Listener);
            m_Listener.Close();
            if (s_LastCreated == this)
            {
                s_LastCreated = null;
            }
            if (EraseLogOnExit && File.Exists(m_LogFile))
            {
                File.Delete(m_LogFile);
            }
        }

        internal class TimedScope : IDisposable
        {
            private readonly Logger m_Logger;
            private readonly string m_Name;
            private readonly Stopwatch m_Watch = Stopwatch.StartNew();

            public TimedScope(Logger logger, string name)
            {
                m_Logger = logger;
                m_Name = name;
                m_Logger.Log(TraceEventType.Verbose, "Enter " + m_Name);
            }

            public void Dispose()
            {
                m_Logger.Log(TraceEventType.Verbose, string.Format("Leave {0} ({1} ms)", m_Name, m_Watch.ElapsedMilliseconds));
            }
        }
    }

    /// <summary>
    /// Times a named block (in a using statement) and logs the time taken when it ends.
    /// </summary>
    public class GlobalTimeLogger : IDisposable
    {
        private readonly IDisposable m_Scope;

        public GlobalTimeLogger(string name)
        {
            m_Scope = new Logger.TimedScope(Logger.StaticLastCreatedLogger, name);
        }

        public void Dispose()
        {
            m_Scope.Dispose();
        }
    }
}
