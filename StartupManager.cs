/*
 * Turns run-at-login on or off for the current user. Enabling writes a named value pointing at
 * this executable under the per-user Run registry key; disabling removes that value. Errors while
 * setting are logged rather than thrown, and the check reports false on any error.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace NorsaVio
{
    public static class StartupManager
    {
        private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string AppName = "NorsaVioDashboard";

        public static void SetRunAtLogin(bool enable)
        {
            try
            {
                // Resolved before the key is opened; GetExePath never throws, because it falls
                // back to a path in the base directory.
                string exePath = GetExePath();

                using RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKeyPath, true)
                                       ?? Registry.CurrentUser.CreateSubKey(RunKeyPath, true);

                if (key == null) return;

                if (enable)
                {
                    // The path is quoted so that a path containing spaces is read as a single
                    // command.
                    key.SetValue(AppName, $"\"{exePath}\"", RegistryValueKind.String);
                }
                else
                {
                    // A missing value is not treated as an error, so disabling twice is harmless.
                    key.DeleteValue(AppName, throwOnMissingValue: false);
                }
            }
            catch (Exception ex)
            {
                EventLogger.Write("StartupManager error: " + ex.Message);
            }
        }

        public static bool IsRunAtLoginEnabled()
        {
            try
            {
                using RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKeyPath, false);
                if (key == null) return false;

                var value = key.GetValue(AppName) as string;
                // Any non-blank value counts as enabled, even one that points at a different path.
                return !string.IsNullOrWhiteSpace(value);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Falls back to NorsaVio.exe in the base directory when MainModule is null or throws.
        /// </summary>
        private static string GetExePath()
        {
            try
            {
                return Process.GetCurrentProcess().MainModule?.FileName
                       ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NorsaVio.exe");
            }
            catch
            {
                return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NorsaVio.exe");
            }
        }
    }
}
