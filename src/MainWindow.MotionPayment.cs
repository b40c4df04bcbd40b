/*
 * Pays order records and keeps them in step with the payment window. A batch run pays the checked,
 * unpaid records one at a time in a single payment browser window. That window is hidden and
 * reused while consecutive orders share a buyer. Each payment becomes an awaitable result through
 * a TaskCompletionSource, completed by the first of window success, a classified link result, the
 * window closing, or cancellation. The fields _isBatchPaymentRunning, _batchPaymentCts and
 * _activePaymentWindow link the batch loop to the other handlers, which refuse to run or bring the
 * batch window forward while it is active. Each outcome ends in MarkPaymentTaskPaid or
 * MarkOrderClosed, which update the task, persist it and refresh the stats line. Further handlers
 * query order status, clear paid records, pay directly through the service, open a one-off payment
 * window, and keep the two shop selectors mirrored.
 */
using System.Collections.ObjectModel;
using System.Net;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using KuaishouUploader.Models;
using KuaishouUploader.Services;
using NewtonsoftJson = Newtonsoft.Json.JsonConvert;
using WinForms = System.Windows.Forms;

namespace KuaishouUploader
{
    public partial class MainWindow : Window
    {
        private readonly AccountService _accountService;
        private readonly MotionService _motionService;
        /// <summary>
        /// Non-null only while a batch runs. A second press of the pay button cancels it, and the
        /// batch's finally block disposes and clears it.
        /// </summary>
        private CancellationTokenSource? _batchPaymentCts;
        /// <summary>
        /// The batch's current payment window. After a finished payment it is hidden rather than
        /// closed, so it can be non-null while invisible.
        /// </summary>
        private Views.PaymentBrowserWindow? _activePaymentWindow;
        /// <summary>
        /// Set before the batch loop starts and reset in its finally block. The status query, the
        /// clear handler and the browser pay button check it before acting.
        /// </summary>
        private bool _isBatchPaymentRunning;

        /// <summary>
        /// The same button starts a batch or, if one is already running, only requests cancellation
        /// and returns. The running loop then stops at its next cancellation check or pending
        /// await.
        /// </summary>
        private async void PaymentPaySelected_Click(object sender, RoutedEventArgs e)
        {
            if (_isBatchPaymentRunning)
            {
                _batchPaymentCts?.Cancel();
                OnLogMessage("支付管理：正在停止串行支付");
                return;
            }

            // The list is a snapshot taken once. GetPaymentRecords already drops closed orders and
            // records with empty order IDs, and records that change later stay in this list.
            var selectedTasks = GetPaymentRecords()
                .Where(task => task.IsSelected && !task.IsPaid && !string.IsNullOrWhiteSpace(task.OrderId))
                .ToList();
            if (selectedTasks.Count == 0)
            {
                MessageBox.Show("请先勾选需要支付的订单", "支付管理", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // An empty box is accepted for a batch. GetPaymentRecords' counterpart
            // GetPaymentPasswordForBrowser then hands the window an empty string, and only a
            // non-empty value that is not six digits stops the batch here.
            var paymentPassword = MotionPaymentPasswordBox.Password.Trim();
            if (!string.IsNullOrWhiteSpace(paymentPassword) && !IsSixDigitPaymentPassword(paymentPassword))
            {
                MessageBox.Show("支付密码必须是 6 位数字。这里只用于支付宝付款密码自动输入，不是支付宝登录密码。", "支付管理", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Switches the UI into stop mode before the first await. The finally block restores
            // the label and the select-all button on every exit path.
            _isBatchPaymentRunning = true;
            _batchPaymentCts = new CancellationTokenSource();
            PaymentPaySelectedBtn.Content = "停止支付";
            PaymentSelectAllBtn.IsEnabled = false;
            var token = _batchPaymentCts.Token;

            var completedCount = 0;
            try
            {
                OnLogMessage($"支付管理：开始串行支付 {selectedTasks.Count} 笔已勾选订单");
                for (var index = 0; index < selectedTasks.Count; index++)
                {
                    // Checked at the top of each order, so a stop requested between orders reaches
                    // the OperationCanceledException catch instead of opening another window.
                    token.ThrowIfCancellationRequested();
                    var task = selectedTasks[index];
                    // Re-checked because the snapshot can be stale by the time this index is
                    // reached, for example after another handler marked the task paid.
                    if (task.IsPaid)
                    {
                        continue;
                    }

                    // Prefers the cookie of the current buyer account with a matching ID and falls
                    // back to the cookie stored on the task.
                    var cookie = _buyerAccounts.FirstOrDefault(account => account.Id == task.BuyerId)?.Cookie ?? task.BuyerCookie;
                    // A missing cookie fails this task and ends the whole batch rather than
                    // skipping to the next order.
                    if (string.IsNullOrWhiteSpace(cookie))
                    {
                        task.Step = MotionTaskStep.Failed;
                        task.StepText = "买手登录失效";
                        task.Message = $"买手账号 {task.BuyerName} Cookie 不可用";
                        SaveMotionTasks();
                        OnLogMessage($"支付管理：订单 {task.OrderId} 买手 Cookie 不可用，串行支付已停止");
                        break;
                    }

                    task.Step = MotionTaskStep.Payment;
                    task.StepText = $"等待支付 {index + 1}/{selectedTasks.Count}";
                    task.Message = $"请完成订单 {task.OrderId} 的支付宝付款";
                    SaveMotionTasks();
                    OnLogMessage($"支付管理：正在支付第 {index + 1}/{selectedTasks.Count} 笔，订单 {task.OrderId}");

                    // Waits until the window reports success, the link result is classified as
                    // paid or closed, the window is closed, or the token is cancelled.
                    var outcome = await OpenPaymentWindowAndWaitAsync(task, cookie, token);
                    // A closed order was already marked and cleaned up; the batch goes on with the next one.
                    if (outcome == PaymentWindowOutcome.OrderClosed)
                    {
                        continue;
                    }
                    // Every outcome other than success or a closed order stops the batch. The
                    // Closed and Cancelled outcomes leave Step at Payment and only reset the
                    // texts, so the order stays payable.
                    if (outcome != PaymentWindowOutcome.Succeeded)
                    {
                        if (outcome == PaymentWindowOutcome.LinkFailed)
                        {
                            task.Step = MotionTaskStep.Failed;
                            task.StepText = "支付链接获取失败";
                        }
                        else if (outcome == PaymentWindowOutcome.Closed)
                        {
                            // The user closed the window itself; nothing is left to close or reuse.
                            _activePaymentWindow = null;
                            task.StepText = "等待支付";
                            task.Message = "支付窗口已关闭，串行支付已停止";
                        }
                        else if (outcome == PaymentWindowOutcome.Cancelled)
                        {
                            task.StepText = "等待支付";
                            task.Message = "串行支付已停止";
                            OnLogMessage("支付管理：串行支付已停止");
                        }
                        SaveMotionTasks();
                        // Cancellation has already been logged above, so it breaks without the
                        // extra "not confirmed" log line.
                        if (outcome == PaymentWindowOutcome.Cancelled)
                        {
                            break;
                        }
                        OnLogMessage($"支付管理：订单 {task.OrderId} 未确认支付成功，串行支付已停止");
                        break;
                    }

                    // An order reported as already paid while its link was fetched is marked there.
                    if (!task.IsPaid)
                    {
                        MarkPaymentTaskPaid(task);
                    }
                    completedCount++;
                    OnLogMessage($"支付管理：订单 {task.OrderId} 支付成功，准备打开下一笔");
                    // Pauses 800 ms between orders but not after the last one. The delay honours
                    // the token, so a stop during it throws into the catch below.
                    if (index < selectedTasks.Count - 1)
                    {
                        await Task.Delay(800, token);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Reached from ThrowIfCancellationRequested or the cancelled Task.Delay. A cancel
                // that arrives during a window wait comes back as the Cancelled outcome instead.
                OnLogMessage("支付管理：串行支付已停止");
            }
            finally
            {
                // The field is cleared before Close, and the window is closed whether it is
                // visible or hidden, so no window outlives the batch.
                var openWindow = _activePaymentWindow;
                _activePaymentWindow = null;
                // A finished payment hides its window for reuse, so a hidden one is closed here too.
                if (openWindow != null)
                {
                    openWindow.Close();
                }
                _batchPaymentCts?.Dispose();
                _batchPaymentCts = null;
                _isBatchPaymentRunning = false;
                PaymentPaySelectedBtn.Content = "支付选中";
                PaymentSelectAllBtn.IsEnabled = true;
                UpdatePaymentStats();

                // The summary appears only if every snapshot task was counted. For example, with 3
                // selected and a stop after 2, no dialog is shown. A task skipped as already paid
                // or closed is not counted either, so any such skip also suppresses the dialog.
                if (completedCount == selectedTasks.Count)
                {
                    OnLogMessage($"支付管理：已完成全部 {completedCount} 笔串行支付");
                    MessageBox.Show($"已完成 {completedCount} 笔订单支付", "支付管理", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
        }

        /// <summary>
        /// Turns the window's events into one awaitable outcome. RunContinuationsAsynchronously
        /// keeps the awaiting batch loop from resuming inline inside Finish while the event handler
        /// is still on the stack.
        /// </summary>
        private Task<PaymentWindowOutcome> OpenPaymentWindowAndWaitAsync(MotionTaskItem task, string cookie, CancellationToken cancellationToken)
        {
            var completion = new TaskCompletionSource<PaymentWindowOutcome>(TaskCreationOptions.RunContinuationsAsynchronously);
            // A window is reused only when its BuyerId equals the task's, compared ordinally. A
            // different buyer means different cookies, so that window is closed and rebuilt.
            var window = _activePaymentWindow;
            // The window of a finished payment is hidden, not closed, so a hidden one is reused or closed too.
            var reusableWindow = window != null
                && string.Equals(window.BuyerId, task.BuyerId, StringComparison.Ordinal);
            if (window != null && !reusableWindow)
            {
                OnLogMessage("支付管理：买手账号已切换，正在重建支付窗口");
                window.Close();
                _activePaymentWindow = null;
                window = null;
            }
            if (window == null || !reusableWindow)
            {
                window = new Views.PaymentBrowserWindow(
                    task.BuyerId,
                    cookie,
                    task.OrderId,
                    task.DetailLink,
                    task.PrePayTransparentParam,
                    GetPaymentPasswordForBrowser())
                {
                    Owner = this
                };
                // A fresh window receives the order data through its constructor, so it is only
                // shown below and not sent through PrepareNextPaymentAsync.
                reusableWindow = false;
            }

            _activePaymentWindow = window;
            // Set through Interlocked.Exchange in Finish, so only the first of success, link
            // result, close or cancellation completes the wait. Later calls return at once.
            var finished = 0;
            CancellationTokenRegistration cancellationRegistration = default;
            Action? succeededHandler = null;
            Action<bool, string>? resolvedHandler = null;
            EventHandler? closedHandler = null;

            // Unsubscribes every handler so a hidden, reused window cannot fire into a wait that
            // has already completed. It hides the window in its preparing state instead of closing
            // it, which keeps it available for the next order.
            void Finish(PaymentWindowOutcome outcome)
            {
                if (Interlocked.Exchange(ref finished, 1) != 0)
                {
                    return;
                }
                cancellationRegistration.Dispose();
                window.PaymentSucceeded -= succeededHandler;
                window.PaymentUrlResolved -= resolvedHandler;
                window.Closed -= closedHandler;
                // After the user closes the window it is no longer visible, so the hide step is
                // skipped and only the result is set.
                if (window.IsVisible)
                {
                    window.ShowPreparingState();
                    window.Hide();
                }
                completion.TrySetResult(outcome);
            }

            // Each handler marshals to the UI thread through Dispatcher.Invoke, because Finish and
            // the task updates touch WPF objects.
            succeededHandler = () => Dispatcher.Invoke(() => Finish(PaymentWindowOutcome.Succeeded));
            resolvedHandler = (success, message) => Dispatcher.Invoke(() =>
            {
                // Copies what the window now holds back into the task, so a resolved order ID,
                // link, buyer or cookie is what later gets saved and logged.
                task.DetailLink = window.OrderUrl;
                task.OrderId = window.OrderNo;
                task.BuyerId = window.BuyerId;
                task.BuyerCookie = window.CookieHeader;
                // The already-paid check runs before the closed check, so a failure message
                // matching both counts as paid.
                if (!success && IsAlreadyPaidMessage(message))
                {
                    MarkPaymentTaskPaid(task);
                    OnLogMessage($"支付管理：订单 {task.OrderId} 获取支付链接返回已支付，按成功处理");
                    Finish(PaymentWindowOutcome.Succeeded);
                    return;
                }
                if (!success && IsOrderClosedMessage(message))
                {
                    MarkOrderClosed(task, message);
                    Finish(PaymentWindowOutcome.OrderClosed);
                    return;
                }
                task.StepText = success ? "收银台已打开" : "支付链接获取失败";
                task.Message = success ? $"订单 {task.OrderId} 已打开支付宝付款页面" : message;
                SaveMotionTasks();
                OnLogMessage(success
                    ? $"支付管理：订单 {task.OrderId} 已获取支付宝支付链接"
                    : $"支付管理：订单 {task.OrderId} 获取支付链接失败 - {message}");
                // Other failures do not finish the wait. The window's
                // AutoClosePendingAndRefreshAsync is queued with InvokeAsync instead of running
                // inside this Invoke, and the loop keeps waiting for a later event.
                if (!success)
                {
                    _ = Dispatcher.InvokeAsync(() => window.AutoClosePendingAndRefreshAsync());
                }
            });
            closedHandler = (_, _) => Dispatcher.Invoke(() => Finish(PaymentWindowOutcome.Closed));

            window.PaymentSucceeded += succeededHandler;
            window.PaymentUrlResolved += resolvedHandler;
            window.Closed += closedHandler;
            // Registered after all handlers are attached, so a cancellation that runs Finish finds
            // everything in place to unsubscribe.
            cancellationRegistration = cancellationToken.Register(() => Dispatcher.Invoke(() => Finish(PaymentWindowOutcome.Cancelled)));

            // A reused window is shown again and loaded with the next order.
            // PrepareNextPaymentAsync is not awaited, and its result arrives through the
            // subscribed events.
            if (reusableWindow)
            {
                window.Show();
                window.Activate();
                window.PrepareNextPaymentAsync(task.BuyerId, cookie, task.OrderId, task.PrePayTransparentParam, GetPaymentPasswordForBrowser());
            }
            else
            {
                window.Show();
            }

            return completion.Task;
        }

        /// <summary>
        /// Keyword match on the message with ASCII spaces removed first, so "已 支付" still matches.
        /// Case is ignored, so "AlreadyPaid" or "TRADE_SUCCESS" match too. A null or blank message
        /// is never treated as paid.
        /// </summary>
        private static bool IsAlreadyPaidMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return false;
            }
            var normalized = message.Replace(" ", "", StringComparison.OrdinalIgnoreCase);
            return normalized.Contains("已支付", StringComparison.OrdinalIgnoreCase)
                || normalized.Contains("已付款", StringComparison.OrdinalIgnoreCase)
                || normalized.Contains("支付成功", StringComparison.OrdinalIgnoreCase)
                || normalized.Contains("付款成功", StringComparison.OrdinalIgnoreCase)
                || normalized.Contains("交易成功", StringComparison.OrdinalIgnoreCase)
                || normalized.Contains("订单已完成", StringComparison.OrdinalIgnoreCase)
                || normalized.Contains("重复支付", StringComparison.OrdinalIgnoreCase)
                || normalized.Contains("alreadypaid", StringComparison.OrdinalIgnoreCase)
                || normalized.Contains("trade_success", StringComparison.OrdinalIgnoreCase)
                || normalized.Contains("resultstatus=9000", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Uses the same normalisation as IsAlreadyPaidMessage. Callers test that method first, so
        /// this one only decides messages that do not already read as paid.
        /// </summary>
        private static bool IsOrderClosedMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return false;
            }
            var normalized = message.Replace(" ", "", StringComparison.OrdinalIgnoreCase);
            return normalized.Contains("订单已关闭", StringComparison.OrdinalIgnoreCase)
                || normalized.Contains("订单已取消", StringComparison.OrdinalIgnoreCase)
                || normalized.Contains("订单关闭", StringComparison.OrdinalIgnoreCase)
                || normalized.Contains("交易关闭", StringComparison.OrdinalIgnoreCase)
                || normalized.Contains("tradeclosed", StringComparison.OrdinalIgnoreCase)
                || normalized.Contains("ordercancelled", StringComparison.OrdinalIgnoreCase)
                || normalized.Contains("订单不存在", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Setting IsOrderClosed removes the record from GetPaymentRecords, so it disappears from
        /// the payment list and the pending count while staying in _motionTasks.
        /// </summary>
        private void MarkOrderClosed(MotionTaskItem task, string reason)
        {
            task.IsOrderClosed = true;
            task.IsSelected = false;
            task.Step = MotionTaskStep.Failed;
            task.StepText = "订单已关闭";
            task.Message = $"{reason}，已自动清理";
            SaveMotionTasks();
            OnLogMessage($"支付管理：订单 {task.OrderId} 已关闭（{reason}），已自动清理");
            UpdatePaymentStats();
        }

        /// <summary>
        /// Hands the window either a valid six-digit password or an empty string, never a partial
        /// or malformed value.
        /// </summary>
        private string GetPaymentPasswordForBrowser()
        {
            var paymentPassword = MotionPaymentPasswordBox.Password.Trim();
            return IsSixDigitPaymentPassword(paymentPassword) ? paymentPassword : "";
        }

        /// <summary>
        /// The value is trimmed before checking, so " 123456 " passes. "12345a" fails, and
        /// full-width digits fail because only ASCII '0' to '9' count.
        /// </summary>
        private static bool IsSixDigitPaymentPassword(string value)
        {
            return !string.IsNullOrWhiteSpace(value)
                && value.Trim().Length == 6
                && value.Trim().All(c => c >= '0' && c <= '9');
        }

        private void PaymentPassword_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Rejects any typed chunk containing a non-digit. Length is not limited here;
            // IsSixDigitPaymentPassword checks it later.
            e.Handled = e.Text.Any(c => c < '0' || c > '9');
        }

        private void PaymentPassword_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            // A paste is allowed only as Unicode text made entirely of digits. Other formats are
            // cancelled, while an empty string passes the check because it contains no non-digit.
            if (e.DataObject.GetDataPresent(DataFormats.UnicodeText)
                && e.DataObject.GetData(DataFormats.UnicodeText) is string text
                && !text.Any(c => c < '0' || c > '9'))
            {
                return;
            }
            e.CancelCommand();
        }

        /// <summary>
        /// Records the payment in history before saving, and UpdatePaymentStats computes its total
        /// from that history rather than from the tasks.
        /// </summary>
        private void MarkPaymentTaskPaid(MotionTaskItem task)
        {
            task.IsPaid = true;
            task.IsSelected = false;
            task.PaidTime = DateTime.Now;
            task.StepText = "已支付";
            task.Step = MotionTaskStep.Completed;
            task.Message = $"订单 {task.OrderId} 支付成功";
            RecordPaymentHistory(task);
            SaveMotionTasks();
            UpdatePaymentStats();
        }

        /// <summary>
        /// Probes every pending payment record, not only checked ones, in sequence. The pay-URL
        /// request serves as a status check, and only failure messages are classified.
        /// </summary>
        private async void PaymentQueryStatus_Click(object sender, RoutedEventArgs e)
        {
            if (_isBatchPaymentRunning)
            {
                MessageBox.Show("请先停止当前串行支付", "支付管理", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var pending = GetPaymentRecords()
                .Where(t => !t.IsPaid && !string.IsNullOrWhiteSpace(t.OrderId))
                .ToList();
            if (pending.Count == 0)
            {
                MessageBox.Show("当前没有待查询订单", "支付管理", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            PaymentSelectAllBtn.IsEnabled = false;
            try
            {
                var confirmed = 0;
                var cleaned = 0;
                foreach (var task in pending)
                {
                    // Tasks without a usable cookie are skipped silently and appear in neither
                    // count.
                    var cookie = _buyerAccounts.FirstOrDefault(x => x.Id == task.BuyerId)?.Cookie ?? task.BuyerCookie;
                    if (string.IsNullOrWhiteSpace(cookie))
                    {
                        continue;
                    }
                    // Not cancellable. An exception from any order aborts the rest of the loop,
                    // and the catch below logs it instead of showing the summary.
                    var result = await _motionService.GetAlipayPayUrlAsync(task.OrderId, cookie, CancellationToken.None, task.PrePayTransparentParam);
                    if (!result.Item1 && IsAlreadyPaidMessage(result.Item3))
                    {
                        MarkPaymentTaskPaid(task);
                        confirmed++;
                        OnLogMessage($"支付管理：主动查询确认订单 {task.OrderId} 已支付");
                    }
                    else if (!result.Item1 && IsOrderClosedMessage(result.Item3))
                    {
                        MarkOrderClosed(task, "主动查询确认订单已关闭");
                        cleaned++;
                    }
                }
                UpdatePaymentStats();
                MessageBox.Show($"主动查询完成，确认已支付 {confirmed} 笔，自动清理已关闭订单 {cleaned} 笔", "支付管理", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                OnLogMessage($"支付管理：主动查询失败 - {ex.Message}");
            }
            finally
            {
                PaymentSelectAllBtn.IsEnabled = true;
            }
        }

        private void PaymentClearCompleted_Click(object sender, RoutedEventArgs e)
        {
            if (_isBatchPaymentRunning)
            {
                MessageBox.Show("请先停止当前串行支付", "支付管理", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Removes paid records from _motionTasks entirely. _paymentHistory is untouched, so
            // the paid count and total in the stats line stay the same.
            var paid = GetPaymentRecords().Where(t => t.IsPaid).ToList();
            foreach (var task in paid)
                _motionTasks.Remove(task);
            SaveMotionTasks();
            OnLogMessage($"支付管理：清除 {paid.Count} 个已支付订单");
        }

        /// <summary>
        /// Pays one order directly through the service with the password, without a browser window.
        /// Unlike a batch run, a password is required here.
        /// </summary>
        private async void PaymentPayNow_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn || btn.Tag == null) return;

            var orderId = btn.Tag.ToString();
            // Finds the first task in all of _motionTasks whose OrderId matches the button's Tag
            // text.
            var task = _motionTasks.FirstOrDefault(t => t.OrderId == orderId);
            if (task == null)
            {
                OnLogMessage($"支付管理：未找到订单 {orderId}");
                return;
            }

            var cookie = _buyerAccounts.FirstOrDefault(b => b.Id == task.BuyerId)?.Cookie ?? task.BuyerCookie;
            if (string.IsNullOrWhiteSpace(cookie))
            {
                OnLogMessage($"支付管理：买手账号 {task.BuyerName} Cookie 不可用，请重新验证账号");
                return;
            }

            if (task.IsPaid)
            {
                OnLogMessage($"支付管理：订单 {orderId} 已支付，跳过");
                return;
            }

            var paymentPassword = MotionPaymentPasswordBox.Password.Trim();
            if (!string.IsNullOrWhiteSpace(paymentPassword) && !IsSixDigitPaymentPassword(paymentPassword))
            {
                MessageBox.Show("支付密码必须是 6 位数字。这里不是支付宝登录密码。", "支付管理", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (string.IsNullOrWhiteSpace(paymentPassword))
            {
                MessageBox.Show("请输入支付密码", "支付管理", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            btn.IsEnabled = false;
            // Only the text changes before the call; Step stays unchanged until the result is
            // known.
            task.StepText = "支付中...";

            try
            {
                OnLogMessage($"支付管理：开始支付订单 {orderId}，金额 ¥{task.DisplayOrderAmount:F2}");

                // A success result, or a failure message that reads as already paid, both end in
                // MarkPaymentTaskPaid.
                var (success, message) = await _motionService.PayOrderAsync(cookie, task.OrderId, paymentPassword);
                if (success)
                {
                    MarkPaymentTaskPaid(task);
                    OnLogMessage($"支付管理：订单 {orderId} 支付成功！");
                }
                else if (IsAlreadyPaidMessage(message))
                {
                    MarkPaymentTaskPaid(task);
                    OnLogMessage($"支付管理：订单 {orderId} 接口返回支付成功，按已支付处理");
                }
                else
                {
                    task.StepText = "支付失败";
                    task.Step = MotionTaskStep.Failed;
                    task.Message = message;
                    OnLogMessage($"支付管理：订单 {orderId} 支付失败 - {message}");
                }
            }
            catch (Exception ex)
            {
                task.StepText = "支付异常";
                task.Step = MotionTaskStep.Failed;
                task.Message = ex.Message;
                OnLogMessage($"支付管理：订单 {orderId} 支付异常 - {ex.Message}");
            }
            finally
            {
                btn.IsEnabled = true;
            }
        }

        /// <summary>
        /// Opens a separate window for a single order, outside the batch field and wait logic.
        /// While a batch runs it only brings the batch window forward, after the password check has
        /// already run.
        /// </summary>
        private void PaymentPayNowBrowser_Click(object sender, RoutedEventArgs e)
        {
            var paymentPassword = MotionPaymentPasswordBox.Password.Trim();
            if (!string.IsNullOrWhiteSpace(paymentPassword) && !IsSixDigitPaymentPassword(paymentPassword))
            {
                MessageBox.Show("支付密码必须是 6 位数字。这里只用于支付宝付款密码自动输入，不是支付宝登录密码。", "支付", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (_isBatchPaymentRunning)
            {
                _activePaymentWindow?.Activate();
                return;
            }

            if (sender is not Button btn || btn.Tag == null) return;
            var orderId = btn.Tag.ToString() ?? "";
            var task = _motionTasks.FirstOrDefault(t => t.OrderId == orderId);
            if (task == null || task.IsPaid) return;

            var cookie = _buyerAccounts.FirstOrDefault(b => b.Id == task.BuyerId)?.Cookie ?? task.BuyerCookie;
            if (string.IsNullOrWhiteSpace(cookie))
            {
                MessageBox.Show("买手 Cookie 不可用，请重新验证买手账号", "支付", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                task.StepText = "正在提取支付链接";
                task.Message = $"订单 {orderId} 正在获取支付宝支付链接";
                SaveMotionTasks();

                var paymentWindow = new Views.PaymentBrowserWindow(task.BuyerId, cookie, orderId, task.DetailLink, task.PrePayTransparentParam, GetPaymentPasswordForBrowser());
                paymentWindow.Owner = this;
                // These handlers run directly, without Dispatcher marshalling, and only the
                // already-paid message gets special handling; a closed-order message is shown as
                // an ordinary failure.
                paymentWindow.PaymentUrlResolved += (success, message) =>
                {
                    if (!success && IsAlreadyPaidMessage(message))
                    {
                        MarkPaymentTaskPaid(task);
                        OnLogMessage($"支付管理：订单 {orderId} 获取支付链接返回已支付，按成功处理");
                        return;
                    }
                    task.StepText = success ? "收银台已打开" : "支付链接获取失败";
                    task.Message = success ? $"订单 {orderId} 已打开支付宝付款页面" : message;
                    SaveMotionTasks();
                    OnLogMessage(success
                        ? $"支付管理：订单 {orderId} 已获取支付宝支付链接"
                        : $"支付管理：订单 {orderId} 获取支付链接失败 - {message}");
                };
                paymentWindow.PaymentSucceeded += () =>
                {
                    MarkPaymentTaskPaid(task);
                    OnLogMessage($"支付管理：订单 {orderId} 支付成功");
                    // This window is not reused, so it is closed after success rather than hidden.
                    paymentWindow.Close();
                };
                paymentWindow.Show();
                OnLogMessage($"支付管理：正在提取订单 {orderId} 的支付宝支付链接");
            }
            catch (Exception ex)
            {
                task.StepText = "收银台打开失败";
                task.Message = ex.Message;
                OnLogMessage($"支付管理：订单 {orderId} 收银台打开失败 - {ex.Message}");
            }
        }

        private void UpdatePaymentStats()
        {
            // Refreshing the default view makes bound grids re-run their filter and sort after
            // task flags change.
            System.Windows.Data.CollectionViewSource.GetDefaultView(_motionTasks)?.Refresh();
            var paymentRecords = GetPaymentRecords().ToList();
            // The total comes from history. For example, history amounts 12.5 and 7.5 display as
            // "¥20.00", while the pending count comes from the current unpaid records.
            var totalAmount = _paymentHistory.Sum(x => x.Amount);
            PaymentOrderStats.Text = $"(待支付：{paymentRecords.Count(t => !t.IsPaid)} | 支付总笔数：{_paymentHistory.Count} | 支付总额：¥{totalAmount:0.00})";
        }

        private IEnumerable<MotionTaskItem> GetPaymentRecords()
        {
            // Deferred query, so each caller sees the current state of _motionTasks at the moment
            // it enumerates.
            return _motionTasks.Where(t => t.IsPaymentRecord && !t.IsOrderClosed && !string.IsNullOrWhiteSpace(t.OrderId));
        }

        private void InitializeOrderManagementData()
        {
            SellerOrdersGrid.ItemsSource = _sellerOrders;
            MotionShippingOrdersGrid.ItemsSource = _motionShippingGroups;
            MotionExpressCompanyCombo.ItemsSource = _expressCompanies;
            OrderShopCombo.ItemsSource = _accountService.Shops;
            MotionShippingShopCombo.ItemsSource = _accountService.Shops;
            if (_accountService.Shops.Count > 0)
            {
                // Defaults both selectors to the first online shop, or to the first shop when none
                // is online.
                var defaultShop = _accountService.Shops.FirstOrDefault(shop => shop.IsOnline) ?? _accountService.Shops[0];
                OrderShopCombo.SelectedItem = defaultShop;
                MotionShippingShopCombo.SelectedItem = defaultShop;
            }
            UpdateOrderManagementStats();
            UpdateMotionShippingSelectionHint();
        }

        private async void OrderRefresh_Click(object sender, RoutedEventArgs e)
        {
            if (OrderShopCombo.SelectedItem is not Shop shop)
            {
                MessageBox.Show("请选择需要查询的店铺", "订单管理", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // A blocked refresh shows its reason in MotionShippingHint rather than in a dialog,
            // from both refresh buttons.
            if (TryGetOrderRefreshBlockReason(out var blockedReason))
            {
                MotionShippingHint.Text = blockedReason;
                return;
            }
            await RefreshSellerOrdersAsync(shop, showErrors: true);
        }

        private async void MotionShippingRefresh_Click(object sender, RoutedEventArgs e)
        {
            if (MotionShippingShopCombo.SelectedItem is not Shop shop)
            {
                MessageBox.Show("请选择需要查询的店铺", "动销发货", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (TryGetOrderRefreshBlockReason(out var blockedReason))
            {
                MotionShippingHint.Text = blockedReason;
                return;
            }
            await RefreshSellerOrdersAsync(shop, showErrors: true);
        }

        private void OrderShopCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The inequality check stops the two selection handlers from setting each other
            // endlessly. Only this combo's change re-applies the order search filter.
            if (OrderShopCombo.SelectedItem is Shop shop && MotionShippingShopCombo.SelectedItem != shop)
            {
                MotionShippingShopCombo.SelectedItem = shop;
            }
            ApplyOrderSearchFilter();
        }

        private void MotionShippingShopCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (MotionShippingShopCombo.SelectedItem is Shop shop && OrderShopCombo.SelectedItem != shop)
            {
                OrderShopCombo.SelectedItem = shop;
            }
        }

        private void OrderSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplyOrderSearchFilter();
        }
    }
}
