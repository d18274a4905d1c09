/*
 * Scans every running process once per call, closes those judged to be remote-control tools and
 * returns a label for each one closed. A process is chosen in one of two ways: its name is in the
 * blocked-name set, or, when the portable rule is on, its executable sits in a user folder such as
 * Downloads or Temp and its file name contains a keyword. This process and names in the never-kill
 * set are skipped first. Executables under the Windows or Program Files folders are never chosen
 * by the portable rule. Closing tries the main window first and falls back to killing the whole
 * process tree.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;

namespace NorsaVio
{
    [SupportedOSPlatform("windows")]
    public sealed class RemoteToolBlocker
    {
        /// <summary>
        /// Matched against Process.ProcessName, which carries no .exe extension, so entries are
        /// bare names; the comparison ignores case.
        /// </summary>
        private static readonly HashSet<string> BlockedProcessNames = new(StringComparer.OrdinalIgnoreCase)
        {
            "anydesk", "teamviewer", "teamviewer_service", "ultraviewer", "supremo", "ammyyadmin",
            "aa_v3", "aeroadmin", "remoting_host", "remoting_desktop", "chrome_remote_desktop",
            "rustdesk", "logmein", "logmeinui", "logmeingui", "logmeinrescue", "gotomypc",
            "gotoassist", "gotoconnect", "gotoopener", "splashtop", "splashtop_streamer",
            "splashtop_service", "screenconnect", "screenconnect.clientservice", "clientservice",
            "connectwisecontrol", "vncviewer", "vncserver", "winvnc", "tvnserver", "tightvnc",
            "realvnc", "uvnc_service", "ultravnc", "remoteutilities", "rutserv", "rutview",
            "dwagent", "isllight", "islalwayson", "jumpdesktop", "jumpclient",
            "iperius", "iperiusremote", "bomgar", "beyondtrust", "remotepc", "idrive",
            "idrive_remote", "dameware", "dwrcc", "dwrcc64", "dwrcs",
            "getscreen", "getscreenme", "fixmeit", "techinline", "fastviewer", "anyplace",
            "ateraagent", "action1", "action1_agent", "manageengine", "desktopcentral"
        };

        /// <summary>
        /// Checked before the blocked list, so a name here is spared even if it also appeared
        /// there. The set ignores case, so mixed-case entries still match.
        /// </summary>
        private static readonly HashSet<string> NeverKillProcessNames = new(StringComparer.OrdinalIgnoreCase)
        {
            "explorer", "svchost", "services", "lsass", "winlogon", "csrss", "smss", "dwm",
            "spoolsv", "audiodg", "conhost", "taskmgr", "runtimebroker", "system", "idle",
            "sihost", "shellExperienceHost", "startMenuExperienceHost", "searchHost", "searchApp", "searchUI",
            "textInputHost", "applicationFrameHost", "securityHealthSystray", "securityHealthService",
            "wininit", "fontdrvhost",
            "NorsaVio", "NorsaVio.Service"
        };

        /// <summary>
        /// Substrings tested against the executable's file name by the portable rule. A keyword
        /// match alone closes nothing; the location test must also pass.
        /// </summary>
        private static readonly string[] SuspiciousExeNameKeywords = new[]
        {
            "anydesk", "teamviewer", "splashtop", "screenconnect", "connectwise", "logmein",
            "gotomypc", "gotoassist", "rustdesk", "aeroadmin", "ammyy", "supremo", "ultraview",
            "dwagent", "helpdesk", "rescue", "vnc", "bomgar", "beyondtrust", "dameware",
            "remotepc", "getscreen", "fixme", "remote", "support", "assist"
        };

        /// <summary>
        /// Returns one entry per closed process, with the executable file name when it can be read,
        /// deduplicated ignoring case. Setting NORSAVIO_DISABLE to exactly "1" skips the scan
        /// and returns an empty list. A null cfg turns off only the portable rule.
        /// </summary>
        public IReadOnlyList<string> KillBlockedProcesses(SecurityConfig cfg)
        {
            var killed = new List<string>();

            if (Environment.GetEnvironmentVariable("NORSAVIO_DISABLE") == "1")
            {
                return killed;
            }

            // Both the id and the name are compared, so another running copy under this program's
            // process name is skipped as well.
            int selfPid = Environment.ProcessId;
            string selfName = Process.GetCurrentProcess().ProcessName;
            // The portable rule also needs an interactive session. When
            // Environment.UserInteractive is false, as in a service, only the name list applies.
            bool usePortableLockdown = cfg != null && cfg.PortableLockdown && Environment.UserInteractive;

            foreach (var p in Process.GetProcesses())
            {
                string name;
                // Reading ProcessName can throw if the process has exited since the snapshot; such
                // entries are skipped.
                try { name = p.ProcessName; }
                catch { continue; }

                try { if (p.Id == selfPid) continue; } catch { }
                if (string.Equals(name, selfName, StringComparison.OrdinalIgnoreCase)) continue;
                if (NeverKillProcessNames.Contains(name)) continue;

                bool kill = BlockedProcessNames.Contains(name);

                string exeForLog = null;

                if (!kill && usePortableLockdown)
                {
                    // When the main module can't be read, the helper returns null and the portable
                    // rule does not choose the process.
                    exeForLog = TryGetMainModuleFileName(p);

                    if (!string.IsNullOrWhiteSpace(exeForLog))
                    {
                        // Example: an executable under Program Files is left alone here even if
                        // its file name contains "remote".
                        if (IsWindowsOrProgramFiles(exeForLog))
                        {
                            kill = false;
                        }
                        else
                        {
                            bool suspiciousLocation = IsSuspiciousPortableLocation(exeForLog);
                            bool suspiciousName = FileNameLooksSuspicious(exeForLog);

                            // Both tests must hold. A keyword-named file in Downloads is closed,
                            // but the same file in a non-Temp AppData folder is not, and neither
                            // is a plain-named file in Downloads.
                            if (suspiciousLocation && suspiciousName)
                            {
                                kill = true;
                            }
                        }
                    }
                }

                if (!kill)
                {
                    // Processes that are not chosen are disposed here; chosen ones are disposed in
                    // the finally below.
                    try { p.Dispose(); } catch { }
                    continue;
                }

                try
                {
                    if (string.Equals(name, "explorer", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // CloseMainWindow returns false when there is no main window, so windowless
                    // processes are killed at once. Windowed ones get 1200 ms to exit after the
                    // close request before they are killed.
                    bool closed = p.CloseMainWindow();

                    if (!closed)
                    {
                        // entireProcessTree also ends child processes the tool has started.
                        p.Kill(entireProcessTree: true);
                    }
                    else
                    {
                        if (!p.WaitForExit(1200))
                        {
                            p.Kill(entireProcessTree: true);
                        }
                    }

                    // Name-list matches have not read the path yet, so it is read now for the
                    // label. This can fail after the kill, in which case the label falls back to
                    // the bare name.
                    if (string.IsNullOrWhiteSpace(exeForLog))
                    {
                        exeForLog = TryGetMainModuleFileName(p);
                    }

                    if (!string.IsNullOrWhiteSpace(exeForLog))
                    {
                        killed.Add($"{name} ({Path.GetFileName(exeForLog)})");
                    }
                    else
                    {
                        killed.Add(name);
                    }
                }
                catch
                {
                }
                finally
                {
                    try { p.Dispose(); } catch { }
                }
            }

            // Several instances of one tool give identical labels, which collapse here into a
            // single entry.
            return killed
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Returns null when the module can't be read; callers treat null and blank alike as path
        /// unknown.
        /// </summary>
        private static string TryGetMainModuleFileName(Process p)
        {
            try
            {
                return p.MainModule?.FileName;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Only the file name is searched, not the folders, so a keyword in a folder name does not
        /// count. Any exception yields false.
        /// </summary>
        private static bool FileNameLooksSuspicious(string exePath)
        {
            try
            {
                string file = Path.GetFileName(exePath);

                return SuspiciousExeNameKeywords.Any(k =>
                    file.Contains(k, StringComparison.OrdinalIgnoreCase));
            }
            catch
            {
                return false;
            }
        }

        private static bool IsWindowsOrProgramFiles(string exePath)
        {
            try
            {
                // All paths are normalised to backslashes and compared as case-insensitive
                // prefixes.
                string full = Path.GetFullPath(exePath).Replace('/', '\\');

                string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows).Replace('/', '\\');
                string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles).Replace('/', '\\');
                string programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86).Replace('/', '\\');

                if (full.StartsWith(windows, StringComparison.OrdinalIgnoreCase)) return true;
                if (full.StartsWith(programFiles, StringComparison.OrdinalIgnoreCase)) return true;
                // GetFolderPath returns an empty string for ProgramFilesX86 on 32-bit Windows. An
                // empty prefix would match every path, hence the blank check.
                if (!string.IsNullOrWhiteSpace(programFilesX86) &&
                    full.StartsWith(programFilesX86, StringComparison.OrdinalIgnoreCase)) return true;

                return false;
            }
            catch
            {
                return false;
            }
        }

        private static bool IsSuspiciousPortableLocation(string exePath)
        {
            try
            {
                string full = exePath.Replace('/', '\\');

                string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).Replace('/', '\\');
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory).Replace('/', '\\');
                // Downloads is taken as the folder of that name directly under the user profile.
                string downloads = Path.Combine(userProfile, "Downloads");
                string documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments).Replace('/', '\\');

                string temp = Path.GetTempPath().Replace('/', '\\');
                string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData).Replace('/', '\\');
                string roamingAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData).Replace('/', '\\');

                if (full.StartsWith(downloads, StringComparison.OrdinalIgnoreCase)) return true;
                if (full.StartsWith(desktop, StringComparison.OrdinalIgnoreCase)) return true;
                if (full.StartsWith(documents, StringComparison.OrdinalIgnoreCase)) return true;
                // GetTempPath ends with a separator, so this prefix does not match sibling folders
                // that only share the start of the name.
                if (full.StartsWith(temp, StringComparison.OrdinalIgnoreCase)) return true;

                // Inside the app-data folders, only paths with a \Temp\ segment count, for example
                // ...\AppData\Local\Temp\x.exe. Per-user installs elsewhere in AppData are not
                // treated as portable.
                if (full.StartsWith(localAppData, StringComparison.OrdinalIgnoreCase) &&
                    full.Contains("\\Temp\\", StringComparison.OrdinalIgnoreCase))
                    return true;

                if (full.StartsWith(roamingAppData, StringComparison.OrdinalIgnoreCase) &&
                    full.Contains("\\Temp\\", StringComparison.OrdinalIgnoreCase))
                    return true;

                return false;
            }
            catch
            {
                return false;
            }
        }
    }
}
