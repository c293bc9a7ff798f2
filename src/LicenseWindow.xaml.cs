/*
 * Reports the licensing state it is given and lets the user submit a product key to
 * LicensingService. An expired or permanent licence hides Continue, leaving activation or closing
 * the window as the way out. Continue and a successful activation both close the dialog with
 * DialogResult true.
 */
using System.Windows;
using BroadcasterPro.Services;

namespace BroadcasterPro
{
    public partial class LicenseWindow : Window
    {
        private readonly LicenseStatus _status;

        public LicenseWindow(LicenseStatus status)
        {
            InitializeComponent();
            _status = status;
            // For an expired licence, the service's own detail text is shown, with a fixed message
            // used when it is null.
            if (status.IsExpired)
            {
                StatusText.Text = status.Detail ?? "The trial has ended. Enter a product key to continue using Primal Broadcaster.";
                ContinueButton.Visibility = Visibility.Collapsed;
            }
            else if (status.IsLicensed)
            {
                StatusText.Text = "Primal Broadcaster is permanently activated. You can paste a replacement key here if needed.";
                ContinueButton.Visibility = Visibility.Collapsed;
            }
            else
            {
                StatusText.Text = $"The 14-day trial is active. {status.DaysRemaining} day(s) remain. Enter a product key to activate permanently, or continue your trial.";
            }
        }

        private void Continue_Click(object sender, RoutedEventArgs e) => DialogResult = true;

        private void Activate_Click(object sender, RoutedEventArgs e)
        {
            // On failure the window stays open, shows the reason, and puts focus back in the key
            // box for another try.
            if (LicensingService.TryActivate(ProductKeyInput.Text, out string detail))
            {
                MessageBox.Show(this, detail, "Primal Broadcaster", MessageBoxButton.OK, MessageBoxImage.Information);
                DialogResult = true;
            }
            else
            {
                StatusText.Text = detail;
                ProductKeyInput.Focus();
            }
        }
    }
}
