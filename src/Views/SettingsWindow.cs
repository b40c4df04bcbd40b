using System.Windows;
using KuaishouUploader.Services;

namespace KuaishouUploader.Views;

/// <summary>
/// Plain host window of SettingsPage (a Page needs a Window or Frame). The page saves its settings
/// when this window closes, and its own save button closes it.
/// </summary>
public class SettingsWindow : Window
{
    public SettingsWindow(UploadSettingsService settingsService)
    {
        Title = "设置";
        Width = 820;
        Height = 720;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Content = new SettingsPage(settingsService);
    }
}
