/*
 * Drives the per-account actions in the main window's JstAccount list: re-login, delete, a
 * right-click menu, quota check, a multi-round quota cleanup, a concurrency setting and shop
 * binding. Most handlers find their account through the clicked element's Tag, call `_jstService`,
 * then call RefreshJstAccountList and update StatusBarText. The quota cleanup is the only
 * long-running flow. It shares `_isJstCleaning` and `_jstCleanupCts` with its polling helpers and
 * with the progress UI, which reuses the upload progress area and the Start and Stop upload
 * buttons. BeginJstCleanupUi and EndJstCleanupUi bracket that flow and return those buttons to the
 * upload service's state.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Media.Animation;
using ModernWpf;
using ModernWpf.Controls;
using KuaishouUploader.Models;
using KuaishouUploader.Services;
using KuaishouUploader.Views;

namespace KuaishouUploader
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Opens the login window for an existing account and adopts the cookie file it produces.
        /// It then checks the session with VerifyAccountAsync, persists the config and refreshes
        /// the list. A cancelled dialog or a missing ResultAccount leaves the account untouched.
        /// </summary>
        private async void JstRelogin_Click(object sender, RoutedEventArgs e)
        {
            JstAccount? account = null;
            // The Button check comes first, but any FrameworkElement with a JstAccount Tag also
            // works. This lets the context menu's re-login item pass along the original
            // right-clicked element.
            if (sender is Button b && b.Tag is JstAccount acc) account = acc;
            else if (sender is FrameworkElement fe && fe.Tag is JstAccount acc2) account = acc2;
            if (account == null) return;

            string prevPath = account.CookieFilePath;

            var win = new JstLoginWindow { Owner = this };
            // Passing the old path lets the login window reuse the account's cookie location
            // instead of creating a new one.
            if (!string.IsNullOrEmpty(prevPath)) win.ForceCookiePath = prevPath;
            if (win.ShowDialog() == true && win.ResultAccount != null)
            {
                string newPath = win.ResultAccount.CookieFilePath;
                // The old cookie file is deleted only when the new path differs, compared
                // case-insensitively as Windows paths are. This keeps the file the account now
                // points to from being deleted.
                if (!string.IsNullOrEmpty(prevPath) &&
                    !string.Equals(prevPath, newPath, StringComparison.OrdinalIgnoreCase))
                {
                    // A missing or locked old cookie file is ignored, so the re-login still
                    // completes.
                    try { if (File.Exists(prevPath)) File.Delete(prevPath); } catch { }
                }
                account.CookieFilePath = newPath;

                // Any exception during verification is treated as offline rather than aborting.
                // The new cookie path is still saved either way.
                try { account.IsOnline = await _jstService.VerifyAccountAsync(account); }
                catch { account.IsOnline = false; }
                account.StatusText = account.IsOnline ? "在线" : "登录失效";
                _jstService.SaveConfig();
                RefreshJstAccountList();
                StatusBarText.Text = account.IsOnline ? $"已重新登录: {account.DisplayName}" : $"已保存 cookie 但校验未通过，请重试: {account.DisplayName}";
            }
        }

        private void JstDelete_Click(object sender, RoutedEventArgs e)
        {
            // With no JstAccount Tag on the sender, this falls back to the first account in the
            // service. It returns null only when there are no accounts at all.
            var account = sender switch
            {
                Button b when b.Tag is JstAccount jacc => jacc,
                FrameworkElement fe when fe.Tag is JstAccount jacc => jacc,
                _ => _jstService.Accounts.FirstOrDefault()
            };
            if (account == null) { MessageBox.Show("请先选择聚水潭账号", "提示"); return; }

            var result = MessageBox.Show($"确认删除聚水潭账号 {account.DisplayName}?", "确认删除",
                MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result == MessageBoxResult.Yes)
            {
                _jstService.RemoveAccount(account);
                RefreshJstAccountList();
                // The account's Douyin shops go with it.
                RefreshDyShopList();
                StatusBarText.Text = $"已删除聚水潭账号: {account.DisplayName}";
            }
        }

        /// <summary>
        /// Builds a fresh context menu on each right-click, so headers such as the current
        /// concurrency and the bound-shop list reflect the account's state at that moment.
        /// </summary>
        private void JstAccount_RightClick(object sender, MouseButtonEventArgs e)
        {
            JstAccount? account = null;
            if (sender is Button b && b.Tag is JstAccount acc) account = acc;
            else if (sender is FrameworkElement fe && fe.Tag is JstAccount acc2) account = acc2;
            if (account == null) return;

            var menu = new ContextMenu();
            var item = new MenuItem { Header = "绑定快手店铺" };
            item.Click += (_, __) => OpenBindShopDialog(account);
            menu.Items.Add(item);

            // 手动配绑店铺（从 BoundShops 列表直接配）
            var manualBindMenu = new MenuItem { Header = "手动配绑店铺" };
            // With no bound shops the submenu stays visible but disabled, instead of showing an
            // empty list.
            if (account.BoundShops.Count == 0)
            {
                manualBindMenu.IsEnabled = false;
            }
            else
            {
                foreach (var bs in account.BoundShops)
                {
                    string kName = string.IsNullOrWhiteSpace(bs.KuaishouShopName) ? "(未配绑)" : bs.KuaishouShopName;
                    var mi = new MenuItem { Header = $"{bs.ShopName}  →  {kName}" };
                    // Each menu item's handler captures its own bound-shop entry, so clicking an
                    // item opens the dialog for that shop.
                    var current = bs;
                    mi.Click += async (_, __) => await OpenManualBindDialogAsync(account, current);
                    manualBindMenu.Items.Add(mi);
                }
            }
            menu.Items.Add(manualBindMenu);

            var concurrencyItem = new MenuItem { Header = $"设置并发 (当前: {account.PerAccountConcurrency})" };
            concurrencyItem.Click += async (_, __) => await OpenConcurrencyDialogAsync(account);
            menu.Items.Add(concurrencyItem);

            var checkQuotaItem = new MenuItem { Header = "检测配额" };
            // Passing a null button means no button is disabled or re-enabled while the
            // menu-triggered check runs.
            checkQuotaItem.Click += async (_, __) => await CheckJstQuotaAsync(account, null);
            menu.Items.Add(checkQuotaItem);

            var cleanupQuotaItem = new MenuItem { Header = "清理配额" };
            cleanupQuotaItem.Click += async (_, __) => await CleanupJstQuotaAsync(account, null);
            menu.Items.Add(cleanupQuotaItem);

            menu.Items.Add(new Separator());

            var reloginItem = new MenuItem { Header = "重新登录" };
            // The original sender is forwarded so JstRelogin_Click can read the same Tag. The menu
            // item itself carries no account.
            reloginItem.Click += (_, __) => JstRelogin_Click(sender, new RoutedEventArgs());
            menu.Items.Add(reloginItem);

            var deleteItem = new MenuItem { Header = "删除账号" };
            deleteItem.Click += (_, __) => DeleteJstAccount(account);
            menu.Items.Add(deleteItem);

            menu.IsOpen = true;
            // Marks the right-click handled so no further handler for this click processes it.
            e.Handled = true;
        }
        private async void JstCheckQuota_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is JstAccount account)
                await CheckJstQuotaAsync(account, btn);
        }

        /// <summary>
        /// Asks the service for the quota and shows the used, maximum and available counts. On any
        /// failure it marks the account's status text, logs the error and shows a message box. The
        /// optional button is disabled for the duration and re-enabled in finally on both paths.
        /// </summary>
        private async Task CheckJstQuotaAsync(JstAccount account, Button? button)
        {
            if (button != null)
                button.IsEnabled = false;

            StatusBarText.Text = $"正在检测配额: {account.DisplayName}";
            try
            {
                var result = await _jstService.CheckQuotaAsync(account);
                RefreshJstAccountList();
                StatusBarText.Text = $"{account.DisplayName} 配额: {result.SpuTotal}/{result.MaxSpuQty}，可新增 {result.AvailableQty}";
                _logService.Success($"[聚水潭] {account.DisplayName}: 配额 {result.SpuTotal}/{result.MaxSpuQty}，可新增 {result.AvailableQty}");
            }
            catch (Exception ex)
            {
                account.StatusText = "配额检测失败";
                RefreshJstAccountList();
                StatusBarText.Text = $"配额检测失败: {ex.Message}";
                _logService.Error($"[聚水潭] {account.DisplayName}: 配额检测失败 {ex.Message}");
                MessageBox.Show(ex.Message, "配额检测失败", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                if (button != null)
                    button.IsEnabled = true;
            }
        }

        private async void JstCleanupQuota_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is JstAccount account)
                await CleanupJstQuotaAsync(account, btn);
        }

        /// <summary>
        /// Deletes the account's goods in rounds until the planned total is reached, a round
        /// deletes nothing, the user stops it, or an error is thrown. Each round submits at most 99
        /// records and then polls the quota to measure progress. deletedByQuota is always derived
        /// from quota readings: plannedTotal minus the current SpuTotal, not the sum of submitted
        /// counts.
        /// </summary>
        private async Task CleanupJstQuotaAsync(JstAccount account, Button? button)
        {
            // Only one cleanup may run at a time, because all helpers share the single
            // `_jstCleanupCts` field.
            if (_isJstCleaning)
            {
                MessageBox.Show("当前已有清理任务正在执行，请先停止或等待完成", "清理配额", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var confirm = MessageBox.Show(
                $"确认清理 {account.DisplayName} 聚水潭商品配额？\n\n每轮提交最多 99 个商品记录，等待聚水潭后台完成后继续下一轮，直到清空、手动停止或遇到异常。该操作只删除聚水潭商品。",
                "清理聚水潭配额",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes)
                return;

            if (button != null)
                button.IsEnabled = false;

            _jstCleanupCts = new CancellationTokenSource();
            BeginJstCleanupUi(account.DisplayName);
            StatusBarText.Text = $"正在清理配额: {account.DisplayName}";

            try
            {
                var quota = await _jstService.CheckQuotaAsync(account, _jstCleanupCts.Token);
                // Clamped to at least 1 so the exit test below cannot pass on the first pass when
                // the quota is already 0. A quota of 0 therefore still runs one round, and the
                // progress percentage has a nonzero total. For example, SpuTotal 250 gives
                // plannedTotal 250, and SpuTotal 0 gives 1.
                int plannedTotal = Math.Max(quota.SpuTotal, 1);
                int deletedByQuota = 0;
                RefreshJstAccountList();
                UpdateJstCleanupProgress(account.DisplayName, new JstCleanupProgress("读取配额", deletedByQuota, plannedTotal));

                int rounds = 0;
                int busyWaits = 0;
                while (true)
                {
                    // Checked at the top of every round so a stop request ends the loop between
                    // rounds, raising OperationCanceledException for the catch below.
                    _jstCleanupCts.Token.ThrowIfCancellationRequested();
                    if (plannedTotal > 0 && deletedByQuota >= plannedTotal)
                    {
                        StatusBarText.Text = $"{account.DisplayName} 清理配额: 已删除 {deletedByQuota}/{plannedTotal}";
                        break;
                    }

                    rounds++;
                    // Copied into a local so the progress callback labels stage reports with this
                    // round's number.
                    int currentRound = rounds;
                    // The callback reads deletedByQuota when it runs, so stage reports show the
                    // deleted count of the current round's start.
                    var progress = new Progress<JstCleanupProgress>(p =>
                    {
                        UpdateJstCleanupProgress(account.DisplayName, new JstCleanupProgress(
                            $"第{currentRound}轮 {p.Stage}",
                            deletedByQuota,
                            plannedTotal));
                    });

                    try
                    {
                        var result = await _jstService.CleanupQuotaAsync(account, 99, 10, progress, _jstCleanupCts.Token);
                        // A round that deletes nothing is treated as the end of the work. If the
                        // count is still short of the plan, earlier submissions are waited for
                        // before the final figure is shown.
                        if (result.DeletedCount <= 0)
                        {
                            // Earlier rounds may still be deleting in the background; their drop
                            // is waited for before the final count.
                            if (deletedByQuota < plannedTotal)
                                deletedByQuota = await WaitForJstCleanupUntilZeroAsync(account, plannedTotal, $"第{currentRound}轮等待后台删除完成", deletedByQuota);
                            StatusBarText.Text = $"{account.DisplayName} 清理配额: 已删除 {deletedByQuota}/{plannedTotal}";
                            break;
                        }
                        // A successful submission resets the busy backoff, so the next busy period
                        // starts again from the shortest wait.
                        busyWaits = 0;

                        _logService.Success($"[聚水潭] {account.DisplayName}: 第{currentRound}轮清理已提交 {result.DeletedCount} 个{(string.IsNullOrWhiteSpace(result.TaskId) ? "" : "，任务 " + result.TaskId)}");
                        // Waits for the quota to change after this round's submission. For
                        // example, with plannedTotal 250 and a reading of 151, this becomes 99.
                        deletedByQuota = await WaitForQuotaDropAsync(account, plannedTotal, deletedByQuota, $"第{currentRound}轮等待后台删除");
                    }
                    catch (JstDeleteBusyException)
                    {
                        // Backoff grows by 2 seconds per consecutive busy reply and is capped at
                        // 15: 5, 7, 9, 11, 13, then 15 seconds.
                        busyWaits++;
                        int wait = Math.Min(15, 3 + busyWaits * 2);
                        UpdateJstCleanupProgress(account.DisplayName, new JstCleanupProgress($"聚水潭正在删除，等待 {wait} 秒后重试", deletedByQuota, plannedTotal));
                        _logService.Info($"[聚水潭] {account.DisplayName}: 后台删除仍在进行，等待 {wait} 秒后重试");
                        await Task.Delay(TimeSpan.FromSeconds(wait), _jstCleanupCts.Token);
                        // After a busy wait, progress is re-read from the quota, because
                        // background deletions may have advanced in the meantime.
                        deletedByQuota = await RefreshQuotaProgressAsync(account, plannedTotal, "后台删除中");
                    }
                }

                // A final quota read after the loop, so the summary reflects the latest server
                // count.
                await _jstService.CheckQuotaAsync(account, _jstCleanupCts.Token);
                RefreshJstAccountList();
                // Takes the larger of the tracked count and the one implied by the final quota
                // reading, so a late background drop is still credited. With plannedTotal 250, a
                // tracked 198 and a final SpuTotal 20, the result is 230.
                deletedByQuota = Math.Max(deletedByQuota, plannedTotal - account.SpuTotal);
                UpdateJstCleanupProgress(account.DisplayName, new JstCleanupProgress("清理完成", Math.Min(deletedByQuota, plannedTotal), plannedTotal));
                StatusBarText.Text = $"{account.DisplayName} 配额清理完成: 已删除 {deletedByQuota}/{plannedTotal}";
                _logService.Success($"[聚水潭] {account.DisplayName}: 配额清理完成，已删除 {deletedByQuota}/{plannedTotal}，当前 {account.SpuTotal}/{account.MaxSpuQty}");
                MessageBox.Show($"配额清理完成\n已删除: {deletedByQuota}/{plannedTotal}\n当前配额: {account.SpuTotal}/{account.MaxSpuQty}", "清理配额", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (OperationCanceledException)
            {
                RefreshJstAccountList();
                StatusBarText.Text = "已停止清理配额";
                _logService.Warning($"[聚水潭] {account.DisplayName}: 用户停止清理配额");
            }
            catch (JstRiskDetectedException ex)
            {
                account.StatusText = "异常已停止";
                RefreshJstAccountList();
                StatusBarText.Text = "检测到异常，已停止清理配额";
                _logService.Error($"[聚水潭] {account.DisplayName}: {ex.Message}");
                MessageBox.Show(ex.Message, "清理配额自动停止", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                RefreshJstAccountList();
                StatusBarText.Text = $"清理配额失败: {ex.Message}";
                _logService.Error($"[聚水潭] {account.DisplayName}: 清理配额失败 {ex.Message}");
                MessageBox.Show(ex.Message, "清理配额失败", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                // Runs on every exit path. It clears the busy flag, restores the upload buttons,
                // and disposes and clears the token source so the next cleanup can start.
                EndJstCleanupUi();
                _jstCleanupCts?.Dispose();
                _jstCleanupCts = null;
                if (button != null)
                    button.IsEnabled = true;
            }
        }

        /// <summary>
        /// Polls the quota every 10 seconds, up to 30 times (about five minutes). It returns as
        /// soon as the derived deleted count differs from lastDeleted or the quota reaches zero. If
        /// nothing changes it returns lastDeleted, so the caller's count never moves backwards on a
        /// timeout.
        /// </summary>
        private async Task<int> WaitForQuotaDropAsync(JstAccount account, int plannedTotal, int lastDeleted, string stage)
        {
            // Without an active cleanup token there is nothing to wait on, so the previous count
            // is returned unchanged.
            if (_jstCleanupCts == null)
                return lastDeleted;

            for (int i = 0; i < 30; i++)
            {
                await Task.Delay(TimeSpan.FromSeconds(10), _jstCleanupCts.Token);
                var result = await _jstService.CheckQuotaAsync(account, _jstCleanupCts.Token);
                RefreshJstAccountList();
                // Clamped at 0 so a quota that grew during cleanup never yields a negative deleted
                // count.
                int deleted = Math.Max(0, plannedTotal - result.SpuTotal);
                UpdateJstCleanupProgress(account.DisplayName, new JstCleanupProgress(
                    $"{stage}，当前可新增 {Math.Max(0, result.MaxSpuQty - result.SpuTotal)}",
                    Math.Min(deleted, plannedTotal),
                    plannedTotal));

                if (deleted != lastDeleted || result.SpuTotal <= 0)
                    return deleted;
            }

            UpdateJstCleanupProgress(account.DisplayName, new JstCleanupProgress($"{stage}，本轮等待结束", lastDeleted, plannedTotal));
            return lastDeleted;
        }

        /// <summary>
        /// Reads the quota once and returns plannedTotal minus the account's SpuTotal, clamped at
        /// 0, after updating the progress display. Unlike WaitForQuotaDropAsync, it reads the count
        /// from the account object rather than from the check's result.
        /// </summary>
        private async Task<int> RefreshQuotaProgressAsync(JstAccount account, int plannedTotal, string stage)
        {
            if (_jstCleanupCts == null)
                return 0;

            await _jstService.CheckQuotaAsync(account, _jstCleanupCts.Token);
            RefreshJstAccountList();
            int deleted = Math.Max(0, plannedTotal - account.SpuTotal);
            UpdateJstCleanupProgress(account.DisplayName, new JstCleanupProgress(
                $"{stage}，当前可新增 {Math.Max(0, account.MaxSpuQty - account.SpuTotal)}",
                Math.Min(deleted, plannedTotal),
                plannedTotal));
            return deleted;
        }

        /// <summary>
        /// Switches the shared upload controls into cleanup mode. Start is disabled so an upload
        /// cannot begin, Stop is enabled, and the progress bar is reset to empty.
        /// </summary>
        private void BeginJstCleanupUi(string accountName)
        {
            _isJstCleaning = true;
            StartUploadBtn.IsEnabled = false;
            StopUploadBtn.IsEnabled = true;
            UploadResultPanel.Visibility = Visibility.Collapsed;
            UploadProgressArea.Visibility = Visibility.Visible;
            ProgressBadge.Visibility = Visibility.Visible;
            UploadProgressFill.Width = 0;
            ProgressText.Text = $"清理配额: {accountName} 0%";
        }

        private void UpdateJstCleanupProgress(string accountName, JstCleanupProgress progress)
        {
            // Progress callbacks and helpers may call this off the UI thread, so the call re-posts
            // itself to the dispatcher before touching controls.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(() => UpdateJstCleanupProgress(accountName, progress));
                return;
            }

            // The fill width is a fraction of the container's laid-out width. For example, 400
            // pixels at 25% gives 100. Before layout ActualWidth is 0, and the fill stays empty.
            double width = UploadProgressArea.ActualWidth > 0
                ? UploadProgressArea.ActualWidth * progress.Percent / 100
                : 0;
            UploadProgressFill.Width = width;
            ProgressText.Text = $"{progress.Stage}: {progress.Current}/{progress.Total} ({progress.Percent}%)";
            StatusBarText.Text = $"正在清理配额: {accountName}";
        }

        /// <summary>
        /// Restores the Start and Stop buttons from the upload service's state instead of fixed
        /// values, because an upload may be running alongside the cleanup.
        /// </summary>
        private void EndJstCleanupUi()
        {
            _isJstCleaning = false;
            StopUploadBtn.IsEnabled = _uploadService.IsUploading;
            StartUploadBtn.IsEnabled = !_uploadService.IsUploading;
        }

        /// <summary>
        /// Shows a dialog with a spin box limited to 1 through JstConcurrencyPolicy.MaxConcurrency.
        /// On Save it passes the value to SetConcurrency. The status text then shows
        /// account.PerAccountConcurrency as read back after that call, rather than the entered
        /// number.
        /// </summary>
        private async Task OpenConcurrencyDialogAsync(JstAccount account)
        {
            var dialog = new ContentDialog
            {
                Title = "设置并发 - " + account.DisplayName,
                PrimaryButtonText = "保存",
                CloseButtonText   = "取消",
            };

            var panel = new StackPanel();

            panel.Children.Add(new TextBlock
            {
                Text = "账号：" + account.DisplayName,
            });

            panel.Children.Add(new TextBlock
            {
                Text = "该聚水潭账号的并发数量，范围 1-32。",
                Foreground = Brushes.Gray,
                Margin = new Thickness(0, 6, 0, 4),
            });

            // 说明本账号全局共用一份并发这一事实，避免用户以为绑定了多少店铺就是多少并发
            panel.Children.Add(new TextBlock
            {
                Text = "该账号下的所有店铺（快手/抖店）共用这一份并发：账号内多店抢单执行，不同账号之间并行。",
                Foreground = Brushes.Gray,
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 360,
                Margin = new Thickness(0, 0, 0, 8),
            });

            var numBox = new NumberBox
            {
                Value = account.PerAccountConcurrency,
                Minimum = 1,
                Maximum = JstConcurrencyPolicy.MaxConcurrency,
                SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline,
                Width = 120,
            };
            panel.Children.Add(numBox);

            panel.Children.Add(new TextBlock
            {
                Text = "注意：过高的并发可能导致账号风控或接口限流",
                Foreground = Brushes.Orange,
                FontSize = 11,
                Margin = new Thickness(0, 6, 0, 0),
            });

            dialog.Content = panel;

            var result = await dialog.ShowAsync();
            if (result == ContentDialogResult.Primary)
            {
                // NumberBox holds a double, and the cast truncates any fractional part toward
                // zero.
                _jstService.SetConcurrency(account, (int)numBox.Value);
                RefreshJstAccountList();
                StatusBarText.Text = $"已设置 {account.DisplayName} 并发: {account.PerAccountConcurrency}";
            }
        }
        private void JstDeleteSingle_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button b && b.Tag is JstAccount account)
                DeleteJstAccount(account);
        }

        /// <summary>
        /// Shared by the menu and the single-delete button. It asks for confirmation, removes the
        /// account and refreshes both lists.
        /// </summary>
        private void DeleteJstAccount(JstAccount account)
        {
            var result = MessageBox.Show($"确认删除聚水潭账号 {account.DisplayName}?", "确认删除",
                MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result == MessageBoxResult.Yes)
            {
                _jstService.RemoveAccount(account);
                RefreshJstAccountList();
                // The account's Douyin shops go with it.
                RefreshDyShopList();
                StatusBarText.Text = $"已删除聚水潭账号: {account.DisplayName}";
            }
        }

        /// <summary>
        /// Checks preconditions in order: at least one shop exists, the account's cookie file
        /// exists, then after selection the chosen shop's cookie file exists. Each failure shows a
        /// message and stops. Binding then continues in a non-modal browser window that loads the
        /// account's cookie and is given the shop's cookie path.
        /// </summary>
        private void OpenBindShopDialog(JstAccount account)
        {
            if (_accountService.Shops.Count == 0)
            {
                MessageBox.Show("请先添加快手店铺", "提示");
                return;
            }
            if (string.IsNullOrEmpty(account.CookieFilePath) || !File.Exists(account.CookieFilePath))
            {
                MessageBox.Show("聚水潭账号未登录，Cookie 不存在，请重新登录", "提示");
                return;
            }
            var win = new BindShopWindow(_accountService.Shops) { Owner = this };
            if (win.ShowDialog() == true && win.SelectedShop is { } shop)
            {
                if (string.IsNullOrEmpty(shop.CookieFilePath) || !File.Exists(shop.CookieFilePath))
                {
                    MessageBox.Show("快手店铺未登录，Cookie 不存在，请重新登录该店铺", "提示");
                    return;
                }
                var bindWin = new BrowserWindow(
                    account.CookieFilePath,
                    "https://sc.scm121.com/storeManage/list",
                    $"绑定快手店铺 - {shop.ShopName}",
                    bindOnly: true,
                    bindingKuaishouShopCookiePath: shop.CookieFilePath,
                    managed: false,
                    profileKey: "");
                // Show is non-blocking, so the status line reports that binding is in progress,
                // not its outcome.
                bindWin.Show();
                StatusBarText.Text = $"正在绑定: {account.DisplayName} 到 {shop.ShopName}";
            }
        }
    }
}
