/*
 * Writes the agent's activity log. The window and the service write to the same file, so the
 * window's tail reader also shows what the service does; each line is also raised through
 * LogWritten for the window of the same process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace BelreLix
{
    public static class Logger
    {
        public static readonly string LogFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BelreLix", "agent.log");

        public static event Action<string> LogWritten;

        private static readonly object _fileLock = new object();

        public static void Write(string message, EventLogEntryType type)
        {
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{type}] {message}";
            // The line reaches the file before LogWritten is raised, so MainForm.AppendLog can move its
            // tail offset past it and the next tick does not show it twice. FileShare.ReadWrite
            // lets the window's tail reader open the file meanwhile.
            try
            {
                lock (_fileLock)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(LogFilePath));
                    using (var fs = new FileStream(LogFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                    using (var sw = new StreamWriter(fs, new UTF8Encoding(false)))
                        sw.WriteLine(line);
                }
            }
            catch { }
            LogWritten?.Invoke(line);
        }
    }
}
