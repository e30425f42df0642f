// Stands in for the maker's logging library (Rendario.Logging.Log): appends to a plain text file.
using System;
using System.Globalization;
using System.IO;

namespace Rendario.Logging
{
    /// <summary>
    /// Appends tab-separated lines (time, severity, category, source, message and exception) to
    /// <see cref="LogFileName"/> in <see cref="LogDirectory"/>; the bug report collects that folder. Logging never throws.
    /// </summary>
    public static class Log
    {
        private static readonly object Sync = new object();
        private static string logDirectory;

        public const string LogFileName = "Perseus.log";

        /// <summary>
        /// The log folder. Unless set, it follows PERSEUS_APPDATA at each write, so a test that
        /// points the application data elsewhere finds the log there too.
        /// </summary>
        public static string LogDirectory
        {
            get
            {
                if (logDirectory != null)
                    return logDirectory;
                string appData = Environment.GetEnvironmentVariable("PERSEUS_APPDATA");
                if (string.IsNullOrEmpty(appData))
                    appData = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Perseus");
                return System.IO.Path.Combine(appData, "Logs");
            }
            set { logDirectory = value; }
        }

        public static void Write(string message)
        {
            Write(message, LogSeverity.Information, EventId.Notification.ToString(), null);
        }

        public static void Write(Exception ex)
        {
            WriteException(ex?.Message, EventId.InternalError.ToString(), null, ex);
        }

        public static void Write(string message, LogSeverity severity, string category, string source)
        {
            Append(severity, category, source, message);
        }

        public static void WriteException(string message, string category, string source, Exception ex)
        {
            Append(LogSeverity.Error, category, source, message + (ex == null ? "" : Environment.NewLine + ex));
        }

        private static void Append(LogSeverity severity, string category, string source, string text)
        {
            string line = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss.fff}\t{1}\t{2}\t{3}\t{4}{5}",
                DateTime.Now, severity, category, source, text, Environment.NewLine);
            try
            {
                lock (Sync)
                {
                    string directory = LogDirectory;
                    Directory.CreateDirectory(directory);
                    File.AppendAllText(System.IO.Path.Combine(directory, LogFileName), line);
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
