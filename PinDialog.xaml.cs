/*
 * Modal PIN entry window. The caller shows it with ShowDialog and reads PinText only when the
 * result is true. It must check the PIN itself, since the dialog only verifies that something
 * non-blank was typed.
 */
using System.Windows;
using System.Windows.Input;

namespace NorsaVio
{
    public partial class PinDialog : Window
    {
        public string PinText => PinBox.Password;

        public PinDialog(string prompt)
        {
            InitializeComponent();
            TxtPrompt.Text = prompt;
            // Focus is set on Loaded, after the controls exist, so the user can type straight
            // away.
            Loaded += (_, __) => PinBox.Focus();
            KeyDown += PinDialog_KeyDown;
        }

        private void PinDialog_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Enter goes through the OK path, so a blank PIN shows the same prompt instead of
                // closing the dialog.
                Ok_Click(this, new RoutedEventArgs());
            }
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(PinBox.Password))
            {
                MessageBox.Show("Please enter your Guardian PIN.", "PIN Required", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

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
