using System.Windows;
using KuaishouUploader.Models;

namespace KuaishouUploader;

// The motion (动销) feature is not provided. These members exist because the window's wiring and
// its start and close call them: the handlers say so, the settings members load and save nothing.
public partial class MainWindow
{
    private void QueryMotionProducts_Click(object sender, RoutedEventArgs e) =>
        MessageBox.Show("该功能未提供", "动销", MessageBoxButton.OK, MessageBoxImage.Information);

    private void StartMotion_Click(object sender, RoutedEventArgs e) =>
        MessageBox.Show("该功能未提供", "动销", MessageBoxButton.OK, MessageBoxImage.Information);

    private void StopMotion_Click(object sender, RoutedEventArgs e) =>
        MessageBox.Show("该功能未提供", "动销", MessageBoxButton.OK, MessageBoxImage.Information);

    private void PaymentSelectAll_Click(object sender, RoutedEventArgs e) =>
        MessageBox.Show("该功能未提供", "支付管理", MessageBoxButton.OK, MessageBoxImage.Information);

    private void RegisterMotionSettingsEvents()
    {
    }

    private void LoadMotionSettings()
    {
    }

    private void SaveMotionSettings()
    {
    }

    private void InitializeMotionData()
    {
    }

    private void RefreshMotionProductState(KuaishouProductItem product)
    {
    }
}
