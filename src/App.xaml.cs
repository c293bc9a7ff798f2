/*
 * Checks the license before anything else: when LicensingService reports no license, the license
 * dialog must be confirmed and the re-read status must not be expired. Otherwise the application
 * shuts down before any main window is created.
 */
using System.Windows;
using BroadcasterPro.Services;

namespace BroadcasterPro
{
    public partial class App : Application
    {
        private void App_Startup(object sender, StartupEventArgs e)
        {
            var status = LicensingService.GetStatus();
            if (!status.IsLicensed)
            {
                if (new LicenseWindow(status).ShowDialog() != true) { Shutdown(); return; }
                status = LicensingService.GetStatus();
                if (status.IsExpired) { Shutdown(); return; }
            }
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            MainWindow = new MainWindow(status);
            MainWindow.Show();
        }
    }
}
