/*
 * Modal prompt for an activation key: the key box gets focus once the window loads, and Enter or
 * OK closes it with DialogResult true while Cancel closes it with false; the caller then reads
 * LicenseKey.
 */
using System.Windows;
using System.Windows.Input;

namespace NorsaVio
{
    public partial class LicenseKeyDialog : Window
    {
        /// <summary>
        /// The key as typed; the caller refuses a blank one.
        /// </summary>
        public string? LicenseKey => KeyBox.Text;

        public LicenseKeyDialog()
        {
            InitializeComponent();
            Loaded += (_, __) => KeyBox.Focus();
            KeyDown += (_, e) =>
            {
                // Enter calls the OK handler directly, so both paths set the same result and close
                // the window the same way.
                if (e.Key == Key.Enter)
                    Ok_Click(this, new RoutedEventArgs());
            };
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
