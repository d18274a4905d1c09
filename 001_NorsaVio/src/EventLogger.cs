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
                string dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NorsaVio");

                lock (Sync)
                {
                    Directory.CreateDirectory(dir);
                    File.AppendAllText(Path.Combine(dir, "log.txt"),
                        $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
                }
            }
            catch
            {
            }
        }
    }
}
