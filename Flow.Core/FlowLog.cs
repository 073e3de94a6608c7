using System;
using System.Diagnostics;
using System.IO;

namespace Flow.Core
{
    public enum Severity { Info, Error }

    /// <summary>
    /// Writes one line an entry to %TEMP%\Flow\{process name}_{process id}.log. Lines are buffered
    /// and reach the file when the buffer fills or SaveOnExit runs.
    /// </summary>
    public static class FlowLog
    {
        static readonly object sync = new object();
        static StreamWriter writer;

        public static void Log(string source, Severity severity, string message)
        {
            lock (sync)
            {
                if (writer == null)
                {
                    var process = Process.GetCurrentProcess();
                    string folder = Path.Combine(Path.GetTempPath(), "Flow");
                    Directory.CreateDirectory(folder);
                    writer = new StreamWriter(Path.Combine(folder, process.ProcessName + "_" + process.Id + ".log"), true);
                }
                writer.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}: {3}", DateTime.Now, severity, source, message);
            }
        }

        public static void Log(string source, Severity severity, Exception ex)
        {
            Log(source, severity, ex.GetType().FullName + ": " + ex.Message);
        }

        public static void Log(string source, Severity severity, string message, Exception ex)
        {
            Log(source, severity, message + ex.GetType().FullName + ": " + ex.Message);
        }

        /// <summary>
        /// Writes the buffered lines to the file and closes it; a later Log opens it again.
        /// </summary>
        public static void SaveOnExit()
        {
            lock (sync)
            {
                writer?.Dispose();
                writer = null;
            }
        }
    }
}
