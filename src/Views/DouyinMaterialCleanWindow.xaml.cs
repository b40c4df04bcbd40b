/*
 * A WPF window that uses one DouyinMaterialService to find material-space items with no product
 * reference or with duplicate copies, shows the counts and rows, and can move those items to the
 * recycle bin or empty the bin. The constructor routes the service's log and progress events to
 * the UI thread and loads any saved report for the cookie path. The scan, clean and purge handlers
 * share _busy, _cts and _last. SetBusy turns all three buttons off while a run is going. _last is
 * set only by ShowResult, and clean checks it before doing anything.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using KuaishouUploader.Services;

namespace KuaishouUploader.Views
{
    /// <summary>
    /// 抖店素材空间 → 素材管理：清理（无商品引用图）、重复（同图多份）。
    /// </summary>
    public partial class DouyinMaterialCleanWindow : Window
    {
        private readonly DouyinMaterialService _service = new();
        private readonly ObservableCollection<MaterialCleanItem> _rows = new();
        private readonly string _shopName;
        private readonly string _cookiePath;
        /// <summary>
        /// Replaced on each scan, clean or purge run, so closing the window cancels only the most
        /// recent run.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// The latest displayed result, from the cache or a fresh scan. While it is null, or its
        /// Eligible is 0, the clean button only shows a prompt.
        /// </summary>
        private MaterialScanResult? _last;
        /// <summary>
        /// Set only by SetBusy. Only the scan handler checks it; the other handlers rely on their
        /// disabled buttons.
        /// </summary>
        private bool _busy;

        public DouyinMaterialCleanWindow(string shopName, string cookiePath)
        {
            InitializeComponent();
            _shopName = shopName;
            _cookiePath = cookiePath;
            LblShop.Text = shopName;
            GridItems.ItemsSource = _rows;

            // BeginInvoke queues each update on the Dispatcher, so controls are only touched on
            // the UI thread, whatever thread raises the event.
            _service.LogMessage += line => Dispatcher.BeginInvoke(() => AppendLog(line));
            _service.ProgressChanged += (pct, msg) => Dispatcher.BeginInvoke(() =>
            {
                Bar.Value = pct;
                LblStage.Text = msg;
            });

            // 打开即尝试载入上次扫描结果，免去用户重复扫描
            var cached = _service.LoadReport(DouyinMaterialService.ReportPathFor(cookiePath));
            // When LoadReport returns null, the grid and labels start empty and _last stays null.
            if (cached != null) ShowResult(cached, fromCache: true);
        }

        private async void BtnScan_Click(object sender, RoutedEventArgs e)
        {
            // This check runs before the busy check, so a missing login file shows the warning
            // even while a run is active.
            if (!File.Exists(_cookiePath))
            {
                MessageBox.Show("找不到该店铺的抖店登录态：\n" + _cookiePath + "\n请先在「抖店上货」页点「登录抖店」。",
                    "素材空间清理", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (_busy) return;
            SetBusy(true, "扫描中…");
            // The grid is cleared before awaiting. If the scan then fails, the grid stays empty
            // while _last still holds the previous result.
            _rows.Clear();
            AppendLog($"=== 开始扫描（{_shopName}）===");

            var only = OnlyValue;
            // Blank, non-numeric, zero or negative text becomes 0 (see ParseInt).
            var minAge = ParseInt(TxtMinAge.Text);
            try
            {
                _cts = new CancellationTokenSource();
                // The fourth argument comes from the refresh check box. A null result means
                // failure, and the reason is read from LastError.
                var result = await _service.ScanAsync(_cookiePath, only, minAge, ChkRefresh.IsChecked == true, _cts.Token);
                if (result == null) { AppendLog("扫描失败：" + _service.LastError); return; }
                ShowResult(result, fromCache: false);
                AppendLog($"报告：{result.ReportPath}");
            }
            catch (Exception ex) { AppendLog("扫描异常：" + ex.Message); }
            finally { SetBusy(false); }
        }

        private async void BtnClean_Click(object sender, RoutedEventArgs e)
        {
            if (_last == null || _last.Eligible == 0)
            {
                MessageBox.Show("还没有可清理项，请先「开始扫描」。", "素材空间清理", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var only = OnlyValue;
            var minAge = ParseInt(TxtMinAge.Text);
            // The scope or age may have changed since the scan, and the recycle below follows the
            // boxes: pick the set again from the saved report (no requests), so the count
            // confirmed is the set moved.
            try
            {
                // The rescan runs only if the report file still exists; otherwise _last keeps the
                // counts from the earlier scan. It passes CancellationToken.None and runs without
                // SetBusy, so it cannot be cancelled by closing the window.
                if (File.Exists(_last.ReportPath)
                    && await _service.ScanAsync(_cookiePath, only, minAge, false, CancellationToken.None) is { } current)
                    ShowResult(current, fromCache: false);
            }
            catch (Exception ex) { AppendLog("清理异常：" + ex.Message); return; }
            // Checked again because ShowResult may just have replaced _last with counts for the
            // current scope and age.
            if (_last.Eligible == 0)
            {
                MessageBox.Show("当前范围和天数下没有可清理项。", "素材空间清理", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var msg = $"把扫描出的 {_last.Eligible:N0} 条素材（{_last.EligibleMb:N0} MB）移入抖店素材回收站？\n\n" +
                      "· 移入回收站可随时在抖店后台恢复\n· 被商品引用的图片不会出现在清单里\n\n确认执行？";
            if (MessageBox.Show(msg, "素材空间清理", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
                return;

            SetBusy(true, "清理中…");
            AppendLog("=== 移入回收站 ===");
            try
            {
                _cts = new CancellationTokenSource();
                // This passes the same scope and age values as the rescan above, so the confirmed
                // count matches the set that is moved.
                var ok = await _service.ApplyAsync(_cookiePath, "recycle", only, minAge, 0, _cts.Token);
                AppendLog(ok ? "已全部移入回收站。" : "有失败项：" + _service.LastError);
                if (ok)
                {
                    MessageBox.Show("已移入回收站。\n\n容量可能不会立即释放（回收站仍占位）。\n" +
                                    "确认店铺一切正常后，再点「彻底删除回收站」真正释放容量。",
                        "素材空间清理", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex) { AppendLog("清理异常：" + ex.Message); }
            finally { SetBusy(false); }
        }

        private async void BtnPurge_Click(object sender, RoutedEventArgs e)
        {
            const string msg = "把回收站里的素材全部彻底删除？\n\n这一步不可恢复，删除后才能真正释放素材空间容量。\n\n确认执行？";
            if (MessageBox.Show(msg, "素材空间清理", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
                return;

            SetBusy(true, "彻底删除中…");
            AppendLog("=== 彻底删除回收站 ===");
            try
            {
                _cts = new CancellationTokenSource();
                // Purge ignores the scope box and the age box by passing "all" and 0, and it does
                // not need _last.
                var ok = await _service.ApplyAsync(_cookiePath, "purge-bin", "all", 0, 0, _cts.Token);
                AppendLog(ok ? "回收站已清空。" : "有失败项：" + _service.LastError);
            }
            catch (Exception ex) { AppendLog("清理异常：" + ex.Message); }
            finally { SetBusy(false); }
        }

        /// <summary>
        /// Keeps result as the basis for the clean button's count check and replaces every grid row
        /// with result.Items.
        /// </summary>
        private void ShowResult(MaterialScanResult result, bool fromCache)
        {
            _last = result;
            LblCap.Text = $"容量：{result.UsedGb:F2} GB / {result.LimitGb:F2} GB · 素材 {result.MaterialNum:N0} 个 · 商品 {result.Products:N0} 个";
            // Total size is converted from MB to GB by dividing by 1024.0. For example, a
            // TotalSizeMb of 3072 is shown as 3.00 GB.
            LblTotal.Text = $"{result.Scanned:N0} 条 / {result.TotalSizeMb / 1024.0:F2} GB（去重后 {result.UniqueImages:N0} 张图）";
            LblOrphan.Text = $"{result.Orphan:N0} 条 / {result.OrphanMb:N0} MB";
            LblDup.Text = $"{result.Duplicate:N0} 条 / {result.DuplicateMb:N0} MB";
            LblEligible.Text = $"{result.Eligible:N0} 条 / {result.EligibleMb:N0} MB";
            _rows.Clear();
            foreach (var item in result.Items) _rows.Add(item);
            if (fromCache)
                AppendLog($"已载入上次扫描结果（{result.Items.Count:N0} 条）。点「开始扫描」可刷新。");
        }

        /// <summary>
        /// Index 0, any other index, and -1 (nothing selected) all map to "all".
        /// </summary>
        private string OnlyValue => CmbOnly.SelectedIndex switch
        {
            1 => "orphan",
            2 => "duplicate",
            _ => "all",
        };

        /// <summary>
        /// Trims the text, then parses it. For example, " 30 " gives 30, while "-5", "0" or "abc"
        /// give 0.
        /// </summary>
        private static int ParseInt(string? s) =>
            int.TryParse(s?.Trim(), out var v) && v > 0 ? v : 0;

        private void SetBusy(bool busy, string? stage = null)
        {
            _busy = busy;
            BtnScan.IsEnabled = !busy;
            BtnClean.IsEnabled = !busy;
            BtnPurge.IsEnabled = !busy;
            // Ending a run resets the bar and clears the stage text. Starting a run with no stage
            // keeps the old stage text.
            if (!busy) { Bar.Value = 0; LblStage.Text = ""; }
            else if (stage != null) LblStage.Text = stage;
        }

        private void AppendLog(string line)
        {
            TxtLog.AppendText(line + Environment.NewLine);
            TxtLog.ScrollToEnd();
        }

        protected override void OnClosed(EventArgs e)
        {
            // Any exception from Cancel, such as one thrown by a registered callback, is swallowed
            // so that the base close still runs.
            try { _cts?.Cancel(); } catch { }
            base.OnClosed(e);
        }
    }
}
