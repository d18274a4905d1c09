/*
 * Builds a status window that reports the service, login startup, the protection flag, license,
 * PIN and guardian contact, each as a short label, plus a summary paragraph. The constructor and
 * both buttons all end in RefreshStatus. RefreshStatus re-queries the service and startup state
 * every time but reads the other values from the held config. Both buttons reload the config
 * before refreshing and then ask the main window to refresh as well. The bring-online button turns
 * on login startup and starts the service only where they are off, and reports each action it
 * took.
 */
using System;
using System.Runtime.Versioning;
using System.Text;
using System.Windows;

namespace NorsaVio
{
    // Lightweight setup/status window for users. Shows service, startup, protection, and guardian status,
    // and can bring missing or stopped components online without shutting protection down.
    [SupportedOSPlatform("windows")]
    public partial class SystemCheckWindow : Window
    {
        private readonly MainWindow _mainWindow;
        /// <summary>
        /// Not readonly because both buttons replace it with a freshly loaded copy; RefreshStatus
        /// reads the license, PIN, guardian and protection flag from whatever copy is held here.
        /// </summary>
        private SecurityConfig _cfg;
        private readonly string _serviceName;

        public SystemCheckWindow(MainWindow mainWindow, SecurityConfig cfg, string serviceName)
        {
            InitializeComponent();
            _mainWindow = mainWindow;
            _cfg = cfg;
            _serviceName = serviceName;
            RefreshStatus();
        }

        private void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            _cfg = SecurityConfig.Load();
            RefreshStatus();
            _mainWindow.RefreshFromSystemCheck();
        }

        private void BtnBringOnline_Click(object sender, RoutedEventArgs e)
        {
            var result = new StringBuilder();

            // Startup is only written when it is currently off, and it is re-read after the write
            // so the message reports the state actually found rather than assuming the write
            // worked.
            bool startupEnabled = StartupManager.IsRunAtLoginEnabled();
            if (!startupEnabled)
            {
                StartupManager.SetRunAtLogin(true);
                startupEnabled = StartupManager.IsRunAtLoginEnabled();
                result.AppendLine(startupEnabled
                    ? "Dashboard startup was enabled."
                    : "Dashboard startup could not be enabled.");
            }

            bool serviceInstalled = ServiceDetector.IsServiceInstalled(_serviceName);
            // No install is attempted here; a missing service only produces a message.
            if (!serviceInstalled)
            {
                result.AppendLine("NorsaVio Service is missing. Reinstall or repair NorsaVio as administrator to restore full service-based protection.");
            }
            else
            {
                // The return value is ignored, and the message is appended whatever the outcome
                // was.
                ServiceDetector.TryStartServiceIfStopped(_serviceName, out string serviceMessage);
                result.AppendLine(serviceMessage);
            }

            // Reloaded so the labels show the config as stored after the actions above, not the
            // copy the window was opened with.
            _cfg = SecurityConfig.Load();
            RefreshStatus();
            _mainWindow.RefreshFromSystemCheck();

            TxtActionResult.Text = result.ToString().Trim();
        }

        private void RefreshStatus()
        {
            bool serviceInstalled = ServiceDetector.IsServiceInstalled(_serviceName);
            // Running is only queried when the service is installed, so a missing service counts
            // as not running without a second lookup.
            bool serviceRunning = serviceInstalled && ServiceDetector.IsServiceRunning(_serviceName);
            bool startupEnabled = StartupManager.IsRunAtLoginEnabled();
            bool licensed = LicenseManager.IsLicensed(_cfg);
            bool pinSet = _cfg.HasPin();
            bool guardianSet = !string.IsNullOrWhiteSpace(_cfg.GuardianName) && !string.IsNullOrWhiteSpace(_cfg.GuardianPhone);

            TxtServiceStatus.Text = serviceRunning ? "Running" : (serviceInstalled ? "Installed but not running" : "Missing / not accessible");
            TxtStartupStatus.Text = startupEnabled ? "Enabled" : "Disabled";
            // Combines the config flag with the live service state; for example, IsProtected true
            // with the service stopped shows "ON • App fallback".
            TxtProtectionStatus.Text = _cfg.IsProtected
                ? (serviceRunning ? "ON • Service enforced" : "ON • App fallback")
                : "OFF";
            TxtLicenseStatus.Text = licensed ? "Activated" : "Not activated";
            TxtPinStatus.Text = pinSet ? "Set" : "Not set";
            TxtGuardianStatus.Text = guardianSet ? "Saved" : "Missing";

            var summary = new StringBuilder();
            if (serviceRunning)
            {
                summary.AppendLine("Full service-based protection is online.");
            }
            else if (serviceInstalled)
            {
                summary.AppendLine("NorsaVio protection service exists but is not currently running. NorsaVio can use app fallback protection while the service is brought back online.");
            }
            else
            {
                summary.AppendLine("NorsaVio protection service could not be found. Full protection is strongest when the service is installed and running.");
            }

            if (!startupEnabled)
            {
                summary.AppendLine("Dashboard startup is currently disabled.");
            }

            if (!licensed)
            {
                summary.AppendLine("Protection cannot be enabled without a valid license.");
            }

            if (!pinSet)
            {
                summary.AppendLine("Set a Guardian PIN to protect shutdown, guardian changes, and other critical settings.");
            }

            if (!guardianSet)
            {
                summary.AppendLine("Set a trusted guardian contact so the user has someone safe to call during a scam attempt.");
            }

            // Always appended last, so the summary is never empty even when every check passes.
            summary.AppendLine("Bringing systems online only starts missing or stopped components. It does not stop running protection first.");

            TxtSummary.Text = summary.ToString().Trim();
        }
    }
}
