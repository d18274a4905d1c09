/*
 * Alert window that shows the blocked item and the guardian's contact details, and resists
 * closing. Window_Closing cancels every close until Dismiss_Click sets the allow flag. When a PIN
 * exists, that flag is set only after the PIN dialog returns true and the config verifies the PIN.
 */
using System;
using System.Windows;

namespace NorsaVio
{
    public partial class ScamAlertWindow : Window
    {
        /// <summary>
        /// Must not be null, because the constructor reads it through BuildGuardianText.
        /// </summary>
        private readonly SecurityConfig _cfg;
        private bool _allowClose;

        public ScamAlertWindow(SecurityConfig cfg, string blockedText)
        {
            InitializeComponent();
            _cfg = cfg;

            TxtBlocked.Text = blockedText;
            TxtGuardianInfo.Text = BuildGuardianText();
        }

        private string BuildGuardianText()
        {
            // A blank field becomes a placeholder line, so the text always has two lines: name,
            // then phone.
            string name = string.IsNullOrWhiteSpace(_cfg.GuardianName) ? "No guardian name has been set" : _cfg.GuardianName.Trim();
            string phone = string.IsNullOrWhiteSpace(_cfg.GuardianPhone) ? "No guardian phone number has been set" : _cfg.GuardianPhone.Trim();
            return name + "\n" + phone;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Activate();
            Focus();
        }

        private void Dismiss_Click(object sender, RoutedEventArgs e)
        {
            if (_cfg.HasPin())
            {
                var dlg = new PinDialog("Enter Guardian PIN to dismiss Scam Alert:")
                {
                    Owner = this
                };

                bool? result = dlg.ShowDialog();

                // A cancelled dialog gets the same denial as a wrong PIN, and the alert stays
                // open.
                if (result != true || !_cfg.VerifyPin(dlg.PinText))
                {
                    MessageBox.Show("Incorrect PIN.", "Denied", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }
            else
            {
                // Without a PIN, anyone can dismiss the alert; this message only advises setting
                // one.
                MessageBox.Show(
                    "A Guardian PIN has not been set yet. Set a Guardian PIN in NorsaVio for stronger protection.",
                    "PIN Not Set",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }

            _allowClose = true;
            Close();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!_allowClose)
            {
                e.Cancel = true;
            }
        }
    }
}
