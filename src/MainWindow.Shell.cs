using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using KuaishouUploader.Views;

namespace KuaishouUploader;

// Title-bar actions, page switching and the log panel.
public partial class MainWindow
{
    private LogWindow? _logWindow;

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        // SettingsPage saves when its host closes and its own save button closes the host.
        var window = new SettingsWindow(_settingsService) { Owner = this };
        window.ShowDialog();
        // Pricing settings show in the summaries of both upload pages.
        RefreshPriceSummary();
        RefreshDyPriceSummary();
        StatusBarText.Text = "设置已保存";
    }

    private void ShowLog_Click(object sender, RoutedEventArgs e)
    {
        // One log window at a time: a second click brings the open one forward.
        if (_logWindow != null)
        {
            _logWindow.Activate();
            return;
        }
        _logWindow = new LogWindow { Owner = this };
        _logWindow.Closed += (_, _) => _logWindow = null;
        _logWindow.Show();
    }

    private void ToggleLogPanel_Click(object sender, RoutedEventArgs e)
    {
        var show = InlineLogPanel.Visibility != Visibility.Visible;
        InlineLogPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        LogPanelToggle.Content = show ? "隐藏日志栏" : "显示日志栏";
        // OnLogAdded only scrolls while the panel is visible, so it is brought to the end here.
        if (show && _logService.Logs.Count > 0)
            InlineLogList.ScrollIntoView(_logService.Logs[^1]);
    }

    private void RootTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from every ComboBox, ListBox and DataGrid inside the pages;
        // only a change of the tab control's own page counts here.
        if (!ReferenceEquals(e.OriginalSource, RootTabControl)) return;

        if (TopNavList.SelectedIndex != RootTabControl.SelectedIndex)
            TopNavList.SelectedIndex = RootTabControl.SelectedIndex;

        // The Douyin pages work on Douyin shops, every other page on Kuaishou shops.
        var page = RootTabControl.SelectedItem;
        var douyinPage = ReferenceEquals(page, DyTabItem) || ReferenceEquals(page, DyManagedTabItem) || ReferenceEquals(page, DyOrderTabItem);
        KsShopPanelRoot.Visibility = douyinPage ? Visibility.Collapsed : Visibility.Visible;
        DyShopPanelRoot.Visibility = douyinPage ? Visibility.Visible : Visibility.Collapsed;

        // The JST card lists Douyin shops on the Douyin upload page and bound shops elsewhere.
        RefreshJstAccountList();
    }

    /// <summary>
    /// The nearest element of type T from child upwards, child included; null when there is none.
    /// Text elements (Run, Hyperlink) are not visuals, so their parent comes from the logical tree.
    /// </summary>
    private static T? FindParent<T>(DependencyObject? child) where T : DependencyObject
    {
        while (child != null)
        {
            if (child is T found) return found;
            child = child is Visual or Visual3D
                ? VisualTreeHelper.GetParent(child)
                : LogicalTreeHelper.GetParent(child);
        }
        return null;
    }
}
