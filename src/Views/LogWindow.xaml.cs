/*
 * Shows the log collection held by LogService in a list, with level and text filtering, live
 * counts and auto-scroll. The window binds to the collection's default view and subscribes to its
 * changes. On each change it refreshes the visible/total count, the per-level tallies and the
 * scroll position on the UI thread. A change of level choice or search text replaces the view's
 * predicate, and closing the window removes both the subscription and that predicate.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using KuaishouUploader.Services;

namespace KuaishouUploader.Views;

public partial class LogWindow : Window
{
    private readonly LogService _logService = LogService.Instance;
    private ICollectionView? _filteredView;

    public LogWindow()
    {
        InitializeComponent();
        SetupLogView();
        UpdateStats();
    }

    private void SetupLogView()
    {
        _filteredView = CollectionViewSource.GetDefaultView(_logService.Logs);
        LogListView.ItemsSource = _filteredView;

        _logService.Logs.CollectionChanged += Logs_CollectionChanged;
        UpdateLogCount();
    }

    private void Logs_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Changes can be raised off the UI thread; Invoke runs the refresh synchronously on this
        // window's dispatcher before the handler returns.
        Dispatcher.Invoke(() =>
        {
            UpdateLogCount();
            UpdateStats();

            if (AutoScrollCheck.IsChecked == true && _logService.Logs.Count > 0)
            {
                LogListView.ScrollIntoView(_logService.Logs[^1]);
            }
        });
    }

    private void UpdateLogCount()
    {
        var total = _logService.Logs.Count;
        // Enumerating the view yields only the items that pass the filter, so with 30 of 120
        // entries matching, the label reads 30/120; when nothing is hidden it shows just the
        // total.
        var filtered = _filteredView?.Cast<object>().Count() ?? total;
        LogCountText.Text = filtered == total ? $"({total}条)" : $"({filtered}/{total}条)";
    }

    private void UpdateStats()
    {
        var success = _logService.Logs.Count(l => l.Level == LogLevel.Success);
        var error = _logService.Logs.Count(l => l.Level == LogLevel.Error);
        var warning = _logService.Logs.Count(l => l.Level == LogLevel.Warning);

        StatsText.Text = $"成功: {success}  失败: {error}  警告: {warning}";
    }

    private void Filter_Changed(object sender, SelectionChangedEventArgs e)
    {
        ApplyFilter();
    }

    private void Search_TextChanged(object sender, TextChangedEventArgs e)
    {
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        if (_filteredView == null) return;

        // The level index and the trimmed, lowercased search text are captured now, so each change
        // builds a new predicate. Index 0 or any value not listed admits all levels, and the
        // search is a case-insensitive substring match on the message.
        var filterIndex = FilterCombo.SelectedIndex;
        var searchText = SearchBox.Text?.Trim().ToLower() ?? "";

        _filteredView.Filter = obj =>
        {
            if (obj is not LogEntry log) return false;

            var levelMatch = filterIndex switch
            {
                1 => log.Level == LogLevel.Success,
                2 => log.Level == LogLevel.Error,
                3 => log.Level == LogLevel.Warning,
                _ => true
            };

            if (!levelMatch) return false;

            if (string.IsNullOrEmpty(searchText)) return true;

            return log.Message.ToLower().Contains(searchText);
        };

        UpdateLogCount();
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show("确定清空所有日志记录？", "确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            _logService.Clear();
            UpdateStats();
            UpdateLogCount();
        }
    }

    private void OpenLogFolder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var logDir = _logService.GetLogDir();
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(logDir)
            {
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show($"打开日志文件夹失败: {ex.Message}", "错误");
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        // Without this the long-lived service would keep this closed window referenced and keep
        // calling its handler.
        _logService.Logs.CollectionChanged -= Logs_CollectionChanged;
        // The filter sits on the shared default view, which the main window's log lists also show.
        if (_filteredView != null) _filteredView.Filter = null;
        base.OnClosed(e);
    }
}
