using System;

namespace Torritix.Services.PHome.Log
{
    /// <summary>
    /// Severity of a logged event, lowest first.
    /// </summary>
    public enum LogLevel
    {
        TRACE,
        DEBUG,
        INFO,
        WARN,
        ERROR
    }

    /// <summary>
    /// Writes one line per event (time, level, source, message) to standard output.
    /// </summary>
    public class Logger
    {
        // Singleton implementation
        private static readonly Logger ourInstance = new Logger();

        private Logger() { }

        public static Logger GetInstance()
        {
            return ourInstance;
        }

        public void LogEvent(string source, LogLevel level, string message)
        {
            Console.Out.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + level + " [" + source + "] " + message);
        }
    }
}
