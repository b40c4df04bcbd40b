using System.Windows;
using KuaishouUploader.Services;
using KuaishouUploader.Views;

namespace KuaishouUploader;

public partial class App : Application
{
    /// <summary>
    /// The sign-in comes first: a saved session goes on only when the server still accepts it;
    /// otherwise AuthWindow must return true. Explicit shutdown is kept until the main window takes
    /// over, so closing the sign-in dialog does not end the application too early.
    /// </summary>
    private async void Application_Startup(object sender, StartupEventArgs e)
    {
        var authService = new AuthService();
        var signedIn = authService.LoadSession() != null
                       && (await authService.ValidateCachedSessionAsync()).Success
                       && authService.CurrentSession != null;
        if (signedIn)
            UserDataService.Configure(authService.CurrentSession);
        else if (new AuthWindow(authService).ShowDialog() != true)
        {
            Shutdown();
            return;
        }

        var mainWindow = new MainWindow(authService);
        MainWindow = mainWindow;
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        mainWindow.Show();
        await mainWindow.CheckForUpdatesOnStartupAsync();
    }
}
