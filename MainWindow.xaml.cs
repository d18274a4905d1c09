/*
 * Runs the main dashboard window of a remote-tool blocker. It keeps one SecurityConfig in memory,
 * saves it after each change, and redraws every status control from it in RefreshUi. While
 * protection is on, turning protection off, exiting and changing settings all need the Guardian
 * PIN. Two DispatcherTimers share the _serviceInstalled and _serviceRunning flags. A 5 second
 * health timer polls the named Windows service, and a 2 second watchdog kills blocked processes
 * from inside the app while that service is not running. Blocks reported by the service arrive
 * through an AlertWatcher callback. Closing the window only hides it to the tray; the tray Exit
 * item sets the flags that let the close go through.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace NorsaVio
{
    [SupportedOSPlatform("windows")]
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Name the service is looked up by, both for the health checks here and in
        /// SystemCheckWindow.
        /// </summary>
        private const string GuardianServiceName = "NorsaVio Service";

        /// <summary>
        /// Used only by the watchdog tick to find and kill blocked processes when the service is
        /// not doing it.
        /// </summary>
        private readonly RemoteToolBlocker _blocker = new();
        /// <summary>
        /// The in-memory config every handler reads and saves. It is reassigned from
        /// SecurityConfig.Load after a system check, so keep no other long-lived reference to an
        /// older instance.
        /// </summary>
        private SecurityConfig _cfg;
        /// <summary>
        /// Two-second in-app fallback that kills blocked tools. It runs only while the service is
        /// not running and is stopped as soon as it is seen running.
        /// </summary>
        private DispatcherTimer? _watchdogTimer;
        /// <summary>
        /// Five-second poll that keeps the service flags current and starts or stops the watchdog
        /// to match.
        /// </summary>
        private DispatcherTimer? _serviceHealthTimer;
        /// <summary>
        /// True only during the 30 second startup delay. It stops the health timer from starting
        /// the watchdog early.
        /// </summary>
        private bool _watchdogDelayPending;
        /// <summary>
        /// Time of the last alert shown by the watchdog. It starts at MinValue, so the first kill
        /// always gets an alert.
        /// </summary>
        private DateTime _lastWarnTime = DateTime.MinValue;

        /// <summary>
        /// Once true, Window_Closing lets the close go through without asking for the PIN again.
        /// </summary>
        private bool _allowClose;
        /// <summary>
        /// Written only by RefreshServiceState. It is always false when _serviceInstalled is false.
        /// </summary>
        private bool _serviceRunning;
        private bool _serviceInstalled;

        /// <summary>
        /// Receives blocked-tool signals from the service; it is disposed when the app really
        /// exits.
        /// </summary>
        private AlertWatcher? _alertWatcher;
        /// <summary>
        /// False by default, which turns every ordinary close into a hide; ExitFromTray sets it.
        /// </summary>
        private bool _forceExit;

        /// <summary>
        /// Stays null if the tray resource could not be loaded, and each use checks for that.
        /// </summary>
        private Hardcodet.Wpf.TaskbarNotification.TaskbarIcon? _tray;
        /// <summary>
        /// Set while code itself writes ChkStartWithWindows.IsChecked, so the Checked and Unchecked
        /// handlers ignore changes that did not come from the user.
        /// </summary>
        private bool _suppressStartupToggleEvents;

        /// <summary>
        /// The order of steps matters. The config is loaded and synced first, the service state is
        /// read before the watchdog start is decided, and the UI is drawn last, once every flag is
        /// known.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            _cfg = SecurityConfig.Load();
            // Makes the stored StartWithWindows flag match the real run-at-login state before
            // anything reads it.
            SyncDashboardStartupSettingFromRegistry();

            // A stored key that no longer checks out (for example on another machine, or after the
            // config was edited) turns protection off and wipes the license fields before the UI
            // is shown.
            if (!string.IsNullOrWhiteSpace(_cfg.LicenseKey) &&
                !LicenseManager.IsLicensed(_cfg))
            {
                _cfg.IsProtected = false;
                _cfg.LicenseKey = null;
                _cfg.LicenseActivatedUtc = null;
                _cfg.Save();

                EventLogger.Write(
                    "Invalid or tampered license state detected at startup. License was cleared.");
            }

            // Any failure while getting or wiring the tray icon is logged, and the window keeps
            // running without tray features.
            try
            {
                _tray = (Hardcodet.Wpf.TaskbarNotification.TaskbarIcon)
                    System.Windows.Application.Current.Resources["TrayIcon"];

                _tray.TrayMouseDoubleClick += (_, __) => ShowFromTray();
                InitTrayMenu();
            }
            catch (Exception ex)
            {
                EventLogger.Write(
                    "TrayIcon resource not found or failed to load. Tray features disabled.");

                EventLogger.Write("Tray error: " + ex.Message);
            }

            // Not logged here, because this is the starting state and not a change.
            RefreshServiceState(false);

            // The watchdog timer always exists, so the health timer can start it when a service
            // that was running at construction stops later.
            _watchdogTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(2)
            };

            // While the service is running, nothing below starts this timer. Only the health tick
            // starts it later, if the service stops.
            _watchdogTimer.Tick += WatchdogTimer_Tick;

            if (_serviceRunning)
            {
                EventLogger.Write("NorsaVio Service detected. UI watchdog disabled.");
            }
            else
            {
                // Until it ticks, the health timer leaves the watchdog alone.
                _watchdogDelayPending = true;

                // One-shot timer: its tick stops itself first, so the body runs once.
                DispatcherTimer startTimer = new()
                {
                    Interval = TimeSpan.FromSeconds(30)
                };

                startTimer.Tick += (_, __) =>
                {
                    startTimer.Stop();
                    _watchdogDelayPending = false;

                    // The service may have come up during the 30 seconds. In that case the
                    // watchdog stays off and the service keeps enforcing.
                    if (!_serviceRunning)
                    {
                        _watchdogTimer?.Start();
                        EventLogger.Write("UI watchdog enabled (delayed start).");
                    }
                };

                startTimer.Start();

                if (_serviceInstalled)
                {
                    EventLogger.Write(
                        "NorsaVio Service installed but not running. UI watchdog will start after delay.");
                }
                else
                {
                    EventLogger.Write(
                        "NorsaVio Service NOT detected. UI watchdog will start after delay.");
                }
            }

            _serviceHealthTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(5)
            };

            _serviceHealthTimer.Tick += ServiceHealthTimer_Tick;
            _serviceHealthTimer.Start();

            // The callback does nothing while protection is off, so service signals received while
            // unprotected show no alert.
            _alertWatcher =
                new AlertWatcher(blockedText =>
                {
                    if (!_cfg.IsProtected)
                        return;

                    // Dispatcher.Invoke runs the work on the window's UI thread, so the callback
                    // may come from any thread. The second Invoke holds the calling thread until
                    // the alert dialog is closed.
                    Dispatcher.Invoke(() =>
                    {
                        TxtLastBlocked.Text =
                            $"{blockedText} ({DateTime.Now:hh:mm tt})";
                    });

                    EventLogger.Write(
                        "Service signaled blocked tool(s): " + blockedText);

                    Dispatcher.Invoke(() =>
                    {
                        ScamAlertWindow win =
                            new ScamAlertWindow(_cfg, blockedText)
                            {
                                Owner = this
                            };

                        win.ShowDialog();
                    });
                });

            RefreshUi();
        }

        /// <summary>
        /// Runs every 5 seconds. It logs and redraws only when the service flags change, then makes
        /// sure that only one of the service and the watchdog is enforcing.
        /// </summary>
        private void ServiceHealthTimer_Tick(object? sender, EventArgs e)
        {
            if (RefreshServiceState(true))
                RefreshUi();

            if (_serviceRunning)
            {
                // The service takes over, so the in-app fallback stops to avoid killing the same
                // processes twice.
                if (_watchdogTimer?.IsEnabled == true)
                {
                    _watchdogTimer.Stop();

                    EventLogger.Write(
                        "UI watchdog stopped because NorsaVio Service is now running.");
                }
            }
            else
            {
                // All four conditions must hold. Protection is on, the startup delay is over, the
                // timer exists, and it is not already ticking. Without the enabled check, a log
                // line would be written every 5 seconds.
                if (_cfg.IsProtected &&
                    !_watchdogDelayPending &&
                    _watchdogTimer != null &&
                    !_watchdogTimer.IsEnabled)
                {
                    _watchdogTimer.Start();

                    EventLogger.Write(
                        "UI watchdog started because NorsaVio Service is not running.");
                }
            }
        }

        /// <summary>
        /// Re-reads both service flags and returns true if either one changed. For example, going
        /// from installed and running to installed but stopped returns true and, when logIfChanged
        /// is set, writes the "installed but not running" line.
        /// </summary>
        private bool RefreshServiceState(bool logIfChanged)
        {
            bool oldInstalled = _serviceInstalled;
            bool oldRunning = _serviceRunning;

            _serviceInstalled =
                ServiceDetector.IsServiceInstalled(
                    GuardianServiceName);

            // Whether it is running is asked only when it is installed, so a missing service is
            // never probed.
            _serviceRunning =
                _serviceInstalled &&
                ServiceDetector.IsServiceRunning(
                    GuardianServiceName);

            bool serviceHealthChanged =
                oldInstalled != _serviceInstalled ||
                oldRunning != _serviceRunning;

            if (serviceHealthChanged && logIfChanged)
            {
                if (_serviceInstalled && _serviceRunning)
                {
                    EventLogger.Write(
                        "Service health change detected: NorsaVio Service is installed and running.");
                }
                else if (_serviceInstalled)
                {
                    EventLogger.Write(
                        "Service health change detected: NorsaVio Service is installed but not running.");
                }
                else
                {
                    EventLogger.Write(
                        "Service health change detected: NorsaVio Service is not installed or not accessible.");
                }
            }

            return serviceHealthChanged;
        }

        /// <summary>
        /// The run-at-login state reported by StartupManager wins over the config. The config is
        /// saved and logged only when the two differ, so calling this on every refresh costs
        /// nothing when they already agree.
        /// </summary>
        private void SyncDashboardStartupSettingFromRegistry()
        {
            bool runAtLogin = StartupManager.IsRunAtLoginEnabled();

            if (_cfg.StartWithWindows != runAtLogin)
            {
                _cfg.StartWithWindows = runAtLogin;
                _cfg.Save();

                EventLogger.Write(
                    "Dashboard startup sync: config updated to " +
                    (runAtLogin ? "enabled" : "disabled") +
                    " from registry.");
            }
        }

        /// <summary>
        /// The tray items call the same click handlers as the window buttons, with a fresh
        /// RoutedEventArgs. That way the PIN, license and activation rules are the same from either
        /// place.
        /// </summary>
        private void InitTrayMenu()
        {
            if (_tray == null) return;

            ContextMenu menu = new();

            MenuItem open = new() { Header = "Open NorsaVio" };
            open.Click += (_, __) => ShowFromTray();

            MenuItem toggle = new() { Header = "Toggle Protection" };
            toggle.Click += (_, __) =>
                BtnToggle_Click(this, new RoutedEventArgs());

            MenuItem activate = new() { Header = "Activate License" };
            activate.Click += (_, __) =>
                BtnActivate_Click(this, new RoutedEventArgs());

            MenuItem buy = new() { Header = "Buy Activation Key" };
            buy.Click += (_, __) =>
                BtnBuyLicense_Click(this, new RoutedEventArgs());

            MenuItem check = new() { Header = "System Check" };
            check.Click += (_, __) =>
                BtnSystemCheck_Click(this, new RoutedEventArgs());

            MenuItem exit = new()
            {
                Header = "Exit (PIN required)"
            };

            exit.Click += (_, __) => ExitFromTray();

            menu.Items.Add(open);
            menu.Items.Add(toggle);
            menu.Items.Add(activate);
            menu.Items.Add(buy);
            menu.Items.Add(check);
            menu.Items.Add(new Separator());
            menu.Items.Add(exit);

            _tray.ContextMenu = menu;
        }

        /// <summary>
        /// Show alone would leave a minimized window minimized. Restoring the state and calling
        /// Activate bring the hidden dashboard back to the front.
        /// </summary>
        private void ShowFromTray()
        {
            Show();
            WindowState = WindowState.Normal;
            Activate();
        }

        /// <summary>
        /// A protected app with no PIN set cannot exit this way at all. The user has to set a PIN
        /// first.
        /// </summary>
        private void ExitFromTray()
        {
            if (_cfg.IsProtected)
            {
                if (_cfg.HasPin())
                {
                    PinDialog dlg =
                        new("Enter Guardian PIN to exit NorsaVio:")
                        {
                            Owner = this
                        };

                    bool? ok = dlg.ShowDialog();

                    if (ok != true ||
                        !_cfg.VerifyPin(dlg.PinText))
                    {
                        MessageBox.Show(
                            "Incorrect PIN. NorsaVio will remain running.",
                            "Denied",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);

                        return;
                    }
                }
                else
                {
                    MessageBox.Show(
                        "NorsaVio is protected. Set a Guardian PIN before exiting.",
                        "PIN Required",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    return;
                }
            }

            // Both flags are set before Close, so Window_Closing neither hides the window again
            // nor asks for the PIN a second time.
            _forceExit = true;
            _allowClose = true;

            // Each step is guarded on its own, so one failing disposal does not stop the others or
            // the Close.
            try { _serviceHealthTimer?.Stop(); } catch { }
            try { _alertWatcher?.Dispose(); } catch { }
            try { _tray?.Dispose(); } catch { }

            Close();
        }

        /// <summary>
        /// Stores a key that checks out but leaves protection off. The user then turns protection
        /// on with the toggle, which needs the license.
        /// </summary>
        private void BtnActivate_Click(
            object sender,
            RoutedEventArgs e)
        {
            LicenseKeyDialog dlg =
                new()
                {
                    Owner = this
                };

            bool? result = dlg.ShowDialog();

            if (result != true)
                return;

            // A dialog with no key text counts as empty and gets the "enter a key" prompt.
            string key = dlg.LicenseKey ?? "";

            if (string.IsNullOrWhiteSpace(key))
            {
                MessageBox.Show(
                    "Please enter a license key.",
                    "Activation",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            bool valid =
                LicenseManager.Verify(key);

            if (!valid)
            {
                MessageBox.Show(
                    "That product key is invalid or does not match this machine.",
                    "Activation Failed",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            // The key is trimmed when stored. Activation time is kept in UTC and converted to
            // local time only for display in RefreshUi.
            _cfg.LicenseKey = key.Trim();
            _cfg.LicenseActivatedUtc = DateTime.UtcNow;
            _cfg.IsProtected = false;
            _cfg.Save();

            MessageBox.Show(
                "NorsaVio activated successfully.",
                "Activated",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            RefreshUi();
        }

        /// <summary>
        /// UseShellExecute is required so the operating system opens the page in the default
        /// handler instead of treating it as a program to run.
        /// </summary>
        private void BtnBuyLicense_Click(
            object sender,
            RoutedEventArgs e)
        {
            try
            {
                Process.Start(
                    new ProcessStartInfo
                    {
                        FileName =
                            "https://vendor-store.example/pages/buy-now",
                        UseShellExecute = true
                    });
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Unable to open the buy page.\n\n" +
                    ex.Message,
                    "NorsaVio",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Copies the same machine hash that RefreshUi shows in TxtMachineId. Any exception,
        /// including clipboard access failures, ends in one generic warning.
        /// </summary>
        private void BtnCopyMachineId_Click(
            object sender,
            RoutedEventArgs e)
        {
            try
            {
                Clipboard.SetText(
                    MachineFingerprint.GetMachineHash());

                MessageBox.Show(
                    "Activation ID copied to clipboard.\n\n" +
                    "Email it to support@vendor-store.example after purchase so we can generate your activation key.",
                    "Copied",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch
            {
                MessageBox.Show(
                    "Could not copy Activation ID.",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Turning protection off needs the PIN only if one is set; with no PIN, it turns off
        /// without a prompt. Turning it on needs a valid license but no PIN. The watchdog is not
        /// started here; the next health tick starts it if the service is not running.
        /// </summary>
        private void BtnToggle_Click(
            object sender,
            RoutedEventArgs e)
        {
            if (_cfg.IsProtected)
            {
                if (_cfg.HasPin())
                {
                    PinDialog dlg =
                        new("Enter Guardian PIN to disable protection:")
                        {
                            Owner = this
                        };

                    bool? ok = dlg.ShowDialog();

                    if (ok != true ||
                        !_cfg.VerifyPin(dlg.PinText))
                    {
                        MessageBox.Show(
                            "Incorrect PIN. Protection remains ON.",
                            "Denied",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);

                        return;
                    }
                }

                _cfg.IsProtected = false;
            }
            else
            {
                // Checked against the current config, so a key cleared at startup or never
                // activated blocks turning protection on.
                if (!LicenseManager.IsLicensed(_cfg))
                {
                    MessageBox.Show(
                        "Protection requires a valid product key.\n\n" +
                        "Already purchased a key? Click Activate License.\n" +
                        "Need a key? Click Buy Activation Key.",
                        "Activation Required",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    return;
                }

                _cfg.IsProtected = true;
            }

            _cfg.Save();
            RefreshUi();
        }

        /// <summary>
        /// Sets a first PIN or changes an existing one. A change needs the current PIN to be
        /// verified up front, then checked again by TryChangePin. Cancelling any dialog leaves the
        /// PIN as it was.
        /// </summary>
        private void BtnSetPin_Click(
            object sender,
            RoutedEventArgs e)
        {
            string? currentPin = null;

            if (_cfg.HasPin())
            {
                PinDialog cur =
                    new("Enter CURRENT Guardian PIN to change it:")
                    {
                        Owner = this
                    };

                bool? okCur = cur.ShowDialog();

                if (okCur != true)
                    return;

                currentPin = cur.PinText;

                if (!_cfg.VerifyPin(currentPin))
                {
                    MessageBox.Show(
                        "Incorrect current PIN. PIN was not changed.",
                        "Denied",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    return;
                }
            }

            PinDialog dlg =
                new(_cfg.HasPin()
                    ? "Enter a NEW 4–8 digit Guardian PIN:"
                    : "Set a 4–8 digit Guardian PIN:")
                {
                    Owner = this
                };

            bool? ok1 = dlg.ShowDialog();

            if (ok1 != true)
                return;

            string? p1 = dlg.PinText;

            // Only blankness and length are checked at this point. For example, "12ab" is 4
            // characters and passes, while "123" fails.
            if (string.IsNullOrWhiteSpace(p1) ||
                p1.Length < 4 ||
                p1.Length > 8)
            {
                MessageBox.Show(
                    "PIN must be 4 to 8 characters.",
                    "Invalid PIN",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            PinDialog dlg2 =
                new("Re-enter the NEW PIN to confirm:")
                {
                    Owner = this
                };

            bool? ok2 = dlg2.ShowDialog();

            if (ok2 != true)
                return;

            string? p2 = dlg2.PinText;

            if (p1 != p2)
            {
                MessageBox.Show(
                    "PINs do not match.",
                    "Mismatch",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            // currentPin was filled in the first step whenever a PIN existed. If it is blank, the
            // change stops here and is never handed to TryChangePin.
            if (_cfg.HasPin())
            {
                if (string.IsNullOrWhiteSpace(currentPin))
                {
                    MessageBox.Show(
                        "Current PIN is required to change the PIN.",
                        "Denied",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    return;
                }

                if (!_cfg.TryChangePin(
                        currentPin,
                        p1,
                        out string msg))
                {
                    MessageBox.Show(
                        msg,
                        "Denied",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    return;
                }
            }
            else
            {
                // For a first PIN no old PIN is needed. SecurityConfig handles how the value is
                // stored.
                _cfg.SetPinPlaintext(p1);
            }

            _cfg.Save();

            MessageBox.Show(
                "Guardian PIN saved.",
                "Saved",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            RefreshUi();
        }

        private void ChkStartWithWindows_Checked(
            object sender,
            RoutedEventArgs e)
        {
            HandleDashboardStartupToggle(true);
        }

        private void ChkStartWithWindows_Unchecked(
            object sender,
            RoutedEventArgs e)
        {
            HandleDashboardStartupToggle(false);
        }

        /// <summary>
        /// Applies a check box change to both the config and the run-at-login setting. It stops
        /// early if both already match the request, which also covers the event fired when the box
        /// is set to its current value.
        /// </summary>
        private void HandleDashboardStartupToggle(bool enable)
        {
            if (_suppressStartupToggleEvents)
                return;

            // The run-at-login state before any change. A denied PIN puts the check box back to
            // this value.
            bool current = StartupManager.IsRunAtLoginEnabled();

            if (current == enable && _cfg.StartWithWindows == enable)
                return;

            if (_cfg.IsProtected)
            {
                if (_cfg.HasPin())
                {
                    PinDialog dlg =
                        new(enable
                            ? "Enter Guardian PIN to allow the dashboard to open when you sign in:"
                            : "Enter Guardian PIN to stop the dashboard from opening when you sign in:")
                        {
                            Owner = this
                        };

                    bool? ok = dlg.ShowDialog();

                    if (ok != true || !_cfg.VerifyPin(dlg.PinText))
                    {
                        MessageBox.Show(
                            "Incorrect PIN. Dashboard startup setting was not changed.",
                            "Denied",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);

                        RevertStartupToggle(current);
                        return;
                    }
                }
                else
                {
                    MessageBox.Show(
                        "Protection is enabled. Set a Guardian PIN before changing dashboard startup behavior.",
                        "PIN Required",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    RevertStartupToggle(current);
                    return;
                }
            }

            // The write is followed by a read-back, and the config stores the read-back value. For
            // example, if enabling is requested but SetRunAtLogin does not take effect, actual is
            // false, so both the config and the check box end up unchecked.
            _cfg.StartWithWindows = enable;
            _cfg.Save();

            StartupManager.SetRunAtLogin(enable);

            bool actual = StartupManager.IsRunAtLoginEnabled();
            _cfg.StartWithWindows = actual;
            _cfg.Save();

            EventLogger.Write(
                actual
                    ? "Dashboard startup enabled: NorsaVio dashboard will open when the user signs in."
                    : "Dashboard startup disabled: NorsaVio dashboard will not open automatically when the user signs in.");

            // Shows the state that actually holds, not the one the user clicked.
            RevertStartupToggle(actual);
        }

        /// <summary>
        /// The suppress flag stops this programmatic IsChecked change from re-entering
        /// HandleDashboardStartupToggle. Resetting it in finally keeps user clicks working even if
        /// setting the box throws.
        /// </summary>
        private void RevertStartupToggle(bool state)
        {
            _suppressStartupToggleEvents = true;

            try
            {
                if (ChkStartWithWindows != null)
                    ChkStartWithWindows.IsChecked = state;
            }
            finally
            {
                _suppressStartupToggleEvents = false;
            }
        }

        /// <summary>
        /// The text is read and normalized before the PIN gate. When the PIN is denied, RefreshUi
        /// refills both boxes from the config, which throws away the unsaved edits.
        /// </summary>
        private void BtnSaveGuardian_Click(
            object sender,
            RoutedEventArgs e)
        {
            string name =
                (TxtGuardianName?.Text ?? "").Trim();

            string phone =
                NormalizePhone(
                    (TxtGuardianPhone?.Text ?? "").Trim());

            if (_cfg.IsProtected)
            {
                if (_cfg.HasPin())
                {
                    PinDialog dlg =
                        new("Enter Guardian PIN to change guardian contact information:")
                        {
                            Owner = this
                        };

                    bool? ok = dlg.ShowDialog();

                    if (ok != true || !_cfg.VerifyPin(dlg.PinText))
                    {
                        MessageBox.Show(
                            "Incorrect PIN. Guardian contact was not changed.",
                            "Denied",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);

                        RefreshUi();
                        return;
                    }
                }
                else
                {
                    MessageBox.Show(
                        "Protection is enabled. Set a Guardian PIN before changing guardian contact information.",
                        "PIN Required",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    RefreshUi();
                    return;
                }
            }

            // Blank values are stored as null, so clearing a box removes the saved contact instead
            // of storing an empty string.
            _cfg.GuardianName =
                string.IsNullOrWhiteSpace(name)
                    ? null
                    : name;

            _cfg.GuardianPhone =
                string.IsNullOrWhiteSpace(phone)
                    ? null
                    : phone;

            _cfg.Save();

            EventLogger.Write(
                "Guardian contact saved: " +
                _cfg.GuardianName + " / " +
                _cfg.GuardianPhone);

            MessageBox.Show(
                "Guardian contact saved.",
                "Saved",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            RefreshUi();
        }

        /// <summary>
        /// Hands the dialog this window, the current config and the service name. Afterwards the
        /// config is reloaded with SecurityConfig.Load, so _cfg matches what is stored once the
        /// dialog has closed.
        /// </summary>
        private void BtnSystemCheck_Click(
            object sender,
            RoutedEventArgs e)
        {
            SystemCheckWindow win =
                new(this, _cfg, GuardianServiceName)
                {
                    Owner = this
                };

            win.ShowDialog();

            _cfg = SecurityConfig.Load();
            RefreshUi();
        }

        /// <summary>
        /// Public way for another window to make this one reload the stored config and redraw.
        /// </summary>
        public void RefreshFromSystemCheck()
        {
            _cfg = SecurityConfig.Load();
            RefreshUi();
        }

        /// <summary>
        /// Redraws every dashboard control from _cfg and the service flags. The run-at-login and
        /// service state are refreshed first, without logging, so what is drawn is current even
        /// when called from a button handler.
        /// </summary>
        private void RefreshUi()
        {
            SyncDashboardStartupSettingFromRegistry();
            RefreshServiceState(false);

            // Setting IsChecked fires Checked or Unchecked. The flag makes
            // HandleDashboardStartupToggle ignore it, so a redraw never opens a PIN prompt.
            _suppressStartupToggleEvents = true;

            try
            {
                if (ChkStartWithWindows != null)
                    ChkStartWithWindows.IsChecked =
                        _cfg.StartWithWindows;
            }
            finally
            {
                _suppressStartupToggleEvents = false;
            }

            if (TxtGuardianName != null)
                TxtGuardianName.Text =
                    _cfg.GuardianName ?? "";

            if (TxtGuardianPhone != null)
                TxtGuardianPhone.Text =
                    _cfg.GuardianPhone ?? "";

            if (TxtMachineId != null)
                TxtMachineId.Text =
                    MachineFingerprint.GetMachineHash();

            // Computed once and used for every license-dependent control below, so all of them
            // agree within one redraw.
            bool licensed = LicenseManager.IsLicensed(_cfg);

            if (TxtLicenseStatus != null)
            {
                TxtLicenseStatus.Text =
                    licensed
                        ? "Activated"
                        : "Not Activated";
            }

            if (TxtLicenseDetail != null)
            {
                if (licensed)
                {
                    TxtLicenseDetail.Text =
                        !_cfg.LicenseActivatedUtc.HasValue
                            ? "Valid product key detected."
                            : $"Activated {_cfg.LicenseActivatedUtc.Value.ToLocalTime():g}";
                }
                else
                {
                    TxtLicenseDetail.Text =
                        "Already purchased a key? Click Activate License. Need a key? Click Buy Activation Key.";
                }
            }

            // With protection on, the status text has three states chosen by the flags: running,
            // installed but not running, and missing. The dot, banner and icon brushes have only
            // two, running and not running.
            if (_cfg.IsProtected)
            {
                if (_serviceRunning)
                {
                    TxtStatus.Text =
                        "Protection ON • Service enforced";
                }
                else if (_serviceInstalled)
                {
                    TxtStatus.Text =
                        "Protection ON • Service not running";
                }
                else
                {
                    TxtStatus.Text =
                        "Protection ON • Service missing";
                }

                BtnToggle.Content =
                    "Turn Protection OFF";

                if (_serviceRunning)
                {
                    StatusDot.Fill =
                        new System.Windows.Media.SolidColorBrush(
                            System.Windows.Media.Color.FromRgb(
                                34,
                                197,
                                94));
                }
                else
                {
                    StatusDot.Fill =
                        new System.Windows.Media.SolidColorBrush(
                            System.Windows.Media.Color.FromRgb(
                                245,
                                158,
                                11));
                }

                if (ProtectionBanner != null)
                {
                    if (_serviceRunning)
                    {
                        ProtectionBanner.Background =
                            new System.Windows.Media.SolidColorBrush(
                                System.Windows.Media.Color.FromRgb(
                                    11,
                                    59,
                                    46));

                        ProtectionBanner.BorderBrush =
                            new System.Windows.Media.SolidColorBrush(
                                System.Windows.Media.Color.FromRgb(
                                    20,
                                    83,
                                    45));
                    }
                    else
                    {
                        ProtectionBanner.Background =
                            new System.Windows.Media.SolidColorBrush(
                                System.Windows.Media.Color.FromRgb(
                                    69,
                                    26,
                                    3));

                        ProtectionBanner.BorderBrush =
                            new System.Windows.Media.SolidColorBrush(
                                System.Windows.Media.Color.FromRgb(
                                    146,
                                    64,
                                    14));
                    }
                }

                if (ProtectionBannerIconWrap != null)
                {
                    if (_serviceRunning)
                    {
                        ProtectionBannerIconWrap.Background =
                            new System.Windows.Media.SolidColorBrush(
                                System.Windows.Media.Color.FromRgb(
                                    6,
                                    78,
                                    59));

                        ProtectionBannerIconWrap.BorderBrush =
                            new System.Windows.Media.SolidColorBrush(
                                System.Windows.Media.Color.FromRgb(
                                    16,
                                    185,
                                    129));
                    }
                    else
                    {
                        ProtectionBannerIconWrap.Background =
                            new System.Windows.Media.SolidColorBrush(
                                System.Windows.Media.Color.FromRgb(
                                    120,
                                    53,
                                    15));

                        ProtectionBannerIconWrap.BorderBrush =
                            new System.Windows.Media.SolidColorBrush(
                                System.Windows.Media.Color.FromRgb(
                                    245,
                                    158,
                                    11));
                    }
                }

                if (ProtectionBannerIcon != null)
                {
                    ProtectionBannerIcon.Text =
                        _serviceRunning ? "✓" : "!";

                    ProtectionBannerIcon.Foreground =
                        _serviceRunning
                            ? new System.Windows.Media.SolidColorBrush(
                                System.Windows.Media.Color.FromRgb(
                                    167,
                                    243,
                                    208))
                            : new System.Windows.Media.SolidColorBrush(
                                System.Windows.Media.Color.FromRgb(
                                    253,
                                    224,
                                    71));
                }

                if (TxtProtectionBannerTitle != null)
                {
                    TxtProtectionBannerTitle.Text =
                        _serviceRunning
                            ? "NorsaVio Protection Active"
                            : "NorsaVio Protection Active • Service Attention Needed";
                }

                if (TxtProtectionBannerDetail != null)
                {
                    if (_serviceRunning)
                    {
                        TxtProtectionBannerDetail.Text =
                            "Remote-access blocking is active and enforced by the NorsaVio service.";
                    }
                    else if (_serviceInstalled)
                    {
                        TxtProtectionBannerDetail.Text =
                            "NorsaVio protection is active, but the background service is not running. The app fallback is protecting this PC for now, but full protection is strongest when the NorsaVio service is running.";
                    }
                    else
                    {
                        TxtProtectionBannerDetail.Text =
                            "NorsaVio protection is active, but the background service could not be found. The app fallback is protecting this PC for now, but full protection is strongest when the NorsaVio service is installed and running.";
                    }
                }
            }
            else
            {
                // With protection off, the colors and text depend only on the license, not on the
                // service. The last-blocked text is reset on every redraw.
                TxtStatus.Text =
                    licensed
                        ? "Protection OFF • Ready to enable"
                        : "Protection OFF • License required";

                BtnToggle.Content =
                    "Turn Protection ON";

                TxtLastBlocked.Text =
                    "No blocked remote tools yet";

                StatusDot.Fill =
                    licensed
                        ? new System.Windows.Media.SolidColorBrush(
                            System.Windows.Media.Color.FromRgb(
                                245,
                                158,
                                11))
                        : new System.Windows.Media.SolidColorBrush(
                            System.Windows.Media.Color.FromRgb(
                                239,
                                68,
                                68));

                if (ProtectionBanner != null)
                {
                    ProtectionBanner.Background =
                        licensed
                            ? new System.Windows.Media.SolidColorBrush(
                                System.Windows.Media.Color.FromRgb(
                                    69,
                                    26,
                                    3))
                            : new System.Windows.Media.SolidColorBrush(
                                System.Windows.Media.Color.FromRgb(
                                    59,
                                    11,
                                    22));

                    ProtectionBanner.BorderBrush =
                        licensed
                            ? new System.Windows.Media.SolidColorBrush(
                                System.Windows.Media.Color.FromRgb(
                                    146,
                                    64,
                                    14))
                            : new System.Windows.Media.SolidColorBrush(
                                System.Windows.Media.Color.FromRgb(
                                    127,
                                    29,
                                    29));
                }

                if (ProtectionBannerIconWrap != null)
                {
                    ProtectionBannerIconWrap.Background =
                        licensed
                            ? new System.Windows.Media.SolidColorBrush(
                                System.Windows.Media.Color.FromRgb(
                                    120,
                                    53,
                                    15))
                            : new System.Windows.Media.SolidColorBrush(
                                System.Windows.Media.Color.FromRgb(
                                    69,
                                    10,
                                    10));

                    ProtectionBannerIconWrap.BorderBrush =
                        licensed
                            ? new System.Windows.Media.SolidColorBrush(
                                System.Windows.Media.Color.FromRgb(
                                    245,
                                    158,
                                    11))
                            : new System.Windows.Media.SolidColorBrush(
                                System.Windows.Media.Color.FromRgb(
                                    239,
                                    68,
                                    68));
                }

                if (ProtectionBannerIcon != null)
                {
                    ProtectionBannerIcon.Text = "!";

                    ProtectionBannerIcon.Foreground =
                        licensed
                            ? new System.Windows.Media.SolidColorBrush(
                                System.Windows.Media.Color.FromRgb(
                                    253,
                                    224,
                                    71))
                            : new System.Windows.Media.SolidColorBrush(
                                System.Windows.Media.Color.FromRgb(
                                    252,
                                    165,
                                    165));
                }

                if (TxtProtectionBannerTitle != null)
                {
                    TxtProtectionBannerTitle.Text =
                        licensed
                            ? "Protection Ready to Enable"
                            : "Protection Disabled";
                }

                if (TxtProtectionBannerDetail != null)
                {
                    TxtProtectionBannerDetail.Text =
                        licensed
                            ? "NorsaVio is licensed and ready. Click Turn Protection ON to secure this PC."
                            : "Activate a valid license and turn protection on to secure this PC.";
                }
            }

            // Replaces an empty or "(none)" value with the standard placeholder.
            if (string.IsNullOrWhiteSpace(TxtLastBlocked.Text) ||
                TxtLastBlocked.Text == "(none)")
            {
                TxtLastBlocked.Text =
                    "No blocked remote tools yet";
            }

            if (BtnSetPin != null)
            {
                BtnSetPin.Content =
                    _cfg.HasPin()
                        ? "Change Guardian PIN"
                        : "Set Guardian PIN";
            }

            if (BtnActivate != null)
            {
                BtnActivate.Content =
                    licensed
                        ? "License Activated"
                        : "Activate License";
            }

            if (BtnBuyLicense != null)
            {
                // The buy button is disabled once licensed. The activate button stays enabled,
                // with a label that shows the state.
                BtnBuyLicense.IsEnabled = !licensed;
            }

            if (BtnSystemCheck != null)
            {
                BtnSystemCheck.IsEnabled = true;
            }
        }

        /// <summary>
        /// The in-app fallback, ticking every 2 seconds. It stops itself once the service runs,
        /// does nothing while protection is off, and otherwise kills blocked processes and alerts
        /// the user.
        /// </summary>
        private void WatchdogTimer_Tick(
            object? sender,
            EventArgs e)
        {
            // A change seen here is logged and drawn, as the health timer will not see it again.
            if (RefreshServiceState(true))
                RefreshUi();

            if (_serviceRunning)
            {
                _watchdogTimer?.Stop();
                return;
            }

            if (!_cfg.IsProtected)
                return;

            // When environment variable NORSAVIO_DISABLE equals exactly "1", killing is skipped
            // for this tick. Any other value, including "true", has no effect.
            if (Environment.GetEnvironmentVariable(
                    "NORSAVIO_DISABLE") == "1")
            {
                return;
            }

            // Returns the names of what was killed. An empty list means nothing matched on this
            // tick.
            IReadOnlyList<string> killed =
                _blocker.KillBlockedProcesses(_cfg);

            if (killed.Count == 0)
                return;

            // Killing still happens on every tick, but alerts are held to at most one every 10
            // seconds. For example, a kill at 12:00:00 shows an alert, a kill at 12:00:05 is
            // silent and not logged, and a kill at 12:00:11 alerts again.
            if ((DateTime.Now - _lastWarnTime)
                .TotalSeconds < 10)
            {
                return;
            }

            _lastWarnTime = DateTime.Now;

            string names =
                string.Join(", ", killed);

            TxtLastBlocked.Text =
                $"{names} ({DateTime.Now:hh:mm tt})";

            EventLogger.Write(
                "Blocked remote tool(s): " + names);

            ScamAlertWindow win =
                new(_cfg, names)
                {
                    Owner = this
                };

            // ShowDialog runs a nested message loop, so later ticks keep firing while the alert is
            // open. The 10 second gate limits how often another alert is stacked on top.
            win.ShowDialog();
        }

        /// <summary>
        /// An ordinary close (title bar, Alt+F4 and similar) is cancelled and the window is hidden
        /// to the tray. Only a close with _forceExit set goes further.
        /// </summary>
        private void Window_Closing(
            object? sender,
            System.ComponentModel.CancelEventArgs e)
        {
            if (!_forceExit)
            {
                e.Cancel = true;
                Hide();

                EventLogger.Write(
                    "NorsaVio minimized to tray.");

                return;
            }

            // When the close came from ExitFromTray, the PIN was already checked there and cleanup
            // already done, so nothing more is needed.
            if (_allowClose)
                return;

            // On this path the close goes through only after the same PIN gate as the tray exit.
            // Once it passes, the timers, watcher and tray icon are released before the window
            // closes.
            if (_cfg.IsProtected)
            {
                if (_cfg.HasPin())
                {
                    PinDialog dlg =
                        new("Enter Guardian PIN to exit NorsaVio:")
                        {
                            Owner = this
                        };

                    bool? ok = dlg.ShowDialog();

                    if (ok != true ||
                        !_cfg.VerifyPin(dlg.PinText))
                    {
                        MessageBox.Show(
                            "Incorrect PIN. NorsaVio will remain open.",
                            "Denied",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);

                        e.Cancel = true;
                        return;
                    }
                }
                else
                {
                    MessageBox.Show(
                        "NorsaVio is protected. Set a Guardian PIN before closing.",
                        "PIN Required",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    e.Cancel = true;
                    return;
                }
            }

            try
            {
                _serviceHealthTimer?.Stop();
            }
            catch { }

            try
            {
                _alertWatcher?.Dispose();
            }
            catch { }

            try
            {
                _tray?.Dispose();
            }
            catch { }

            // Marks the close as approved, so a later Closing call is let through without asking
            // again.
            _allowClose = true;
        }

        /// <summary>
        /// Keeps digits (char.IsDigit also accepts other Unicode decimal digits), plus, minus,
        /// parentheses and spaces, drops every other character, then trims. For example, "ph.
        /// 12-34x5" becomes " 12-345" after filtering and "12-345" after trimming.
        /// </summary>
        private static string NormalizePhone(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
                return "";

            // Starts with the input length as capacity, because the output is never longer than
            // the input.
            StringBuilder sb =
                new(input.Length);

            foreach (char ch in input)
            {
                if (char.IsDigit(ch) ||
                    ch == '+' ||
                    ch == '-' ||
                    ch == '(' ||
                    ch == ')' ||
                    ch == ' ')
                {
                    sb.Append(ch);
                }
            }

            return sb.ToString().Trim();
        }
    }
}
