using System;
using System.IO;

namespace NorsaVio
{
    /// <summary>
    /// Appends timestamped lines to log.txt beside config.json in the all-users NorsaVio folder.
    /// </summary>
    public static class EventLogger
    {
        private static readonly object Sync = new();

        /// <summary>
        /// Never throws, since callers write from inside catch blocks; a line that cannot be
        /// written is dropped.
        /// </summary>
        public static void Write(string message)
        {
            try
            {
                lock (Sync)
                {
                    Directory.CreateDirectory(SecurityConfig.ConfigDir);
                    File.AppendAllText(Path.Combine(SecurityConfig.ConfigDir, "log.txt"),
                        $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
                }
            }
            catch
            {
            }
        }
    }
}
