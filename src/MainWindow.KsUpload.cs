/*
 * Runs the upload flow for the main window. The start handler checks that every selected shop has
 * a bound JstAccount that is online, resets the selected products and copies the current settings
 * onto the upload and brand-check services. It then builds one job per shop, removing per-shop
 * duplicates, hands all jobs to UploadService in one call and reports the totals. Success
 * callbacks write each product into a shared uploaded record under a lock and push the shop's
 * daily count to the UI through the Dispatcher. The other callbacks marshal progress and log
 * events to the UI thread and decide when the product list snapshot is saved with force.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using KuaishouUploader.Models;
using KuaishouUploader.Services;
using KuaishouUploader.ViewModels;
using MessageBox = System.Windows.MessageBox;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;

namespace KuaishouUploader;

public partial class MainWindow : Window
{
    /// <summary>
    /// Any failed gate check below returns before the buttons, product states or services are
    /// touched, so a blocked start leaves the window as it was.
    /// </summary>
    private async void StartUpload_Click(object sender, RoutedEventArgs e)
    {
        var selectedShops = _accountService.GetSelectedShops();
        if (selectedShops.Count == 0)
        {
            MessageBox.Show("请选择至少一个店铺", "提示");
            return;
        }

        var selectedProducts = MainViewModel.Instance.Products.Where(p => p.IsSelected).ToList();
        if (selectedProducts.Count == 0)
        {
            MessageBox.Show("请选择要上传的商品", "提示");
            return;
        }

        // ========== 上传前预检门禁 ==========
        // 1) 每个店铺必须有聚水潭绑定账号
        // 2) 被绑定账号须在线，实查不过 = 登录失效，开工前就拦住
        var uploadBlockReasons = new List<string>();
        // Keyed by AccountKeyOf with case-insensitive comparison, so several shops bound to the
        // same account produce one verification and one combined block message.
        var boundAccounts = new Dictionary<string, JstAccount>(StringComparer.OrdinalIgnoreCase);
        var accountShopNames = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var shop in selectedShops)
        {
            // A shop with no binding adds a reason and is left out of the account maps. The loop
            // still goes on, so the user sees every problem in one dialog.
            var binding = ResolveJstBindingForShop(shop);
            if (binding == null)
            {
                uploadBlockReasons.Add(shop.ShopName + "：未找到有效的聚水潭店铺绑定，请点\"更新店铺\"重新拉取绑定");
                continue;
            }

            var account = binding.Value.Account;
            var accKey = AccountKeyOf(account);
            boundAccounts[accKey] = account;
            if (!accountShopNames.TryGetValue(accKey, out var names))
                accountShopNames[accKey] = names = new List<string>();
            names.Add(shop.ShopName);
        }

        // 并发实查所有被绑定账号（已在线的直接通过）
        var verifications = await Task.WhenAll(
            boundAccounts.Select(async pair =>
            {
                var acc = pair.Value;
                // Accounts already marked online pass without a network check. An exception from
                // VerifyAccountAsync counts the same as a failed check.
                if (acc.IsOnline)
                    return (Account: acc, Ok: true);
                bool ok;
                try { ok = await _jstService.VerifyAccountAsync(acc); } catch { ok = false; }
                return (Account: acc, Ok: ok);
            }));

        // The results are written back onto the shared JstAccount objects, so the account list
        // shows the new status even when the upload is blocked.
        foreach (var (acc, ok) in verifications)
        {
            acc.IsOnline = ok;
            acc.StatusText = ok ? "在线" : "登录失效";
            if (ok) continue;
            // Lists every shop bound to the offline account, for example "ShopA、ShopB". The
            // display name is used only if the key lookup misses.
            string shopNames = accountShopNames.TryGetValue(AccountKeyOf(acc), out var names)
                ? string.Join("、", names)
                : acc.DisplayName;
            uploadBlockReasons.Add(shopNames + "：聚水潭账号 " + acc.DisplayName + " 登录失效，请点该账号的\"重登\"");
        }

        if (uploadBlockReasons.Count > 0)
        {
            // Redraws the account list so the statuses just set are visible behind the dialog.
            RefreshJstAccountList();
            MessageBox.Show("以下店铺暂时无法上传，请处理后重试：\n\n- " +
                string.Join("\n- ", uploadBlockReasons), "无法开始上传");
            return;
        }

        StartUploadBtn.IsEnabled = false;
        StopUploadBtn.IsEnabled = true;
        // Products whose brand check already failed are marked skipped at 100% instead of being
        // reset. Only the others have their BrandCheckResult cleared before the new run.
        foreach (var p in selectedProducts)
        {
            if (IsBrandCheckFailed(p) || _brandCheckService.HasFailed(p))
            {
                p.Status = "已跳过(品牌检测未通过)";
                p.ProgressPercent = 100;
                p.ErrorMessage = "";
                p.UploadDuration = "";
                p.ProgressText = "品牌检测未通过，已跳过";
                continue;
            }

            p.Status = "待上货";
            p.ProgressPercent = 0;
            p.ErrorMessage = "";
            p.UploadDuration = "";
            p.ProgressText = "";
            p.BrandCheckResult = "";
        }
        RefreshProductGrid();
        SaveProductListSnapshot(force: true);

        // 店铺级分配：每个货源只分给一家店（勾选顺序轮流均分），避免多店重复上同一商品
        var assignment = MultiShopAssignment.Plan(_settingsService.Settings.MultiShopAssignMode, selectedProducts,
            selectedShops.Select(s => s.ShopName).ToList());
        // 店铺级分配后，作业总量 = 各店铺分到的商品数之和，而不是 商品数 × 店铺数
        int workTotal = assignment != null ? selectedProducts.Count : selectedProducts.Count * selectedShops.Count;
        if (workTotal <= 0) workTotal = 1;

        StatusBarText.Text = "正在上传...";
        UploadProgressArea.Visibility = Visibility.Visible;
        ProgressBadge.Visibility = Visibility.Visible;
        UploadResultPanel.Visibility = Visibility.Collapsed;
        ProgressText.Text = $"0 / {workTotal}";

        _logService.Info($"开始上传任务: {selectedProducts.Count} 个商品 -> {selectedShops.Count} 个店铺{(assignment != null ? " (分配模式：每货源只上一家店，按勾选顺序轮流均分)" : "")}, 并发: {_settingsService.Settings.Concurrency}");

        _uploadService.SetConcurrency(_settingsService.Settings.Concurrency);
        _uploadService.EnableThreeFourMainImage = _settingsService.Settings.EnableThreeFourMainImage;
        _uploadService.BrandCheckEnabled = _settingsService.Settings.BrandCheckEnabled;
        _uploadService.BrandCheckModel = _settingsService.Settings.BrandCheckModel;
        _uploadService.BrandCheckFailOpen = _settingsService.Settings.BrandCheckFailOpen;
        _uploadService.BrandCheckTimeoutSeconds = _settingsService.Settings.BrandCheckTimeoutSeconds;
        _uploadService.NvidiaApiKeys = _settingsService.Settings.NvidiaApiKeys;
        _uploadService.ZhipuApiKeys = _settingsService.Settings.ZhipuApiKeys;
        // 标题前缀
        _uploadService.TitlePrefix = _settingsService.Settings.TitlePrefix;
        // 不支持七天免理由退货
        _uploadService.NoSevenDayReturn = _settingsService.Settings.NoSevenDayReturn;
        // 价格追加默认 .99 尾数
        _uploadService.PriceTail99 = _settingsService.Settings.PriceTail99;
        _uploadService.DropMainFirst = _settingsService.Settings.DropMainFirst;
        _uploadService.DropMainLast = _settingsService.Settings.DropMainLast;
        _uploadService.DropDetailFirst = _settingsService.Settings.DropDetailFirst;
        _uploadService.DropDetailLast = _settingsService.Settings.DropDetailLast;
        _brandCheckService.Configure(_settingsService.Settings);
        // The upload service calls this before each product. CheckBrandBeforeUploadAsync reuses a
        // Passed or Failed record and otherwise runs a high-priority check.
        _uploadService.BrandCheckBeforeUploadAsync = (product, token) =>
            CheckBrandBeforeUploadAsync(product, highPriority: true, token);
        // Starts background brand prechecks for the selection. The precheck is stopped after the
        // multi-shop upload returns, and also by the stop button.
        _brandCheckService.StartPrecheck(selectedProducts, _settingsService.Settings);

        // One record instance is shared by all shop jobs. Success callbacks write it under
        // uploadedRecordLock, and RefreshShopTodayCount reads it under the same lock.
        var uploadedRecord = _settingsService.LoadUploadedRecord();
        var uploadedRecordLock = new object();
        int totalSkipped = 0;
        var uploadStartTime = DateTime.Now;

        // --- 构建每个店铺的作业清单（品牌检测未通过/已上传过/重复 在此按店铺即时去重） ---
        // 全部作业一次交给 StartMultiShopUploadAsync，日志按聚水潭账号分组。
        int globalConcurrency = Math.Max(1, _settingsService.Settings.Concurrency);
        var shopJobs = new List<UploadService.ShopUploadJob>();
        foreach (var shop in selectedShops)
        {
            var productsForShop = selectedProducts;
            // A shop missing from the assignment plan falls back to the full selection.
            if (assignment != null && assignment.TryGetValue(shop.ShopName, out var assigned))
                productsForShop = assigned;
            // Filters out brand-check failures and products already uploaded to this shop or
            // repeated in this batch. The skipped products count toward progress as done.
            var products = BuildUploadProductsForShop(shop, productsForShop, uploadedRecord, out int skippedCount);
            totalSkipped += skippedCount;
            if (skippedCount > 0)
                _logService.Info($"[{shop.ShopName}] 已跳过 {skippedCount} 个商品（品牌检测未通过或去重）");

            // Resolves the binding again to get both the account and the bound shop for the job. A
            // shop with no binding is only logged and skipped here.
            var resolvedJst = ResolveJstBindingForShop(shop);
            if (resolvedJst == null)
            {
                _logService.Warning("[" + shop.ShopName + "] 未找到有效的聚水潭绑定账号，已跳过该店铺");
                continue;
            }
            if (products.Count == 0)
            {
                _logService.Info("[" + shop.ShopName + "] 没有需要上传的商品");
                continue;
            }

            var selectedAccount = resolvedJst.Value.Account;
            // 每个店铺的并发由所绑定聚水潭账号的并发策略决定
            int perShopConcurrency = JstConcurrencyPolicy.Resolve(selectedAccount, globalConcurrency);
            // The OnProductSucceeded lambda captures this shop, so each success is recorded
            // against the shop whose job produced it.
            var jobShop = shop;
            shopJobs.Add(new UploadService.ShopUploadJob
            {
                Shop = jobShop,
                Products = products,
                Account = selectedAccount,
                BoundShop = resolvedJst.Value.BoundShop,
                PriceMultiply = jobShop.PriceMultiply,
                PriceAdd = jobShop.PriceAdd,
                PriceDiscount = jobShop.PriceDiscount,
                Concurrency = perShopConcurrency,
                OnProductSucceeded = product => MarkUploadSuccessImmediately(jobShop, product, uploadedRecord, uploadedRecordLock)
            });
        }

        // Grouping is used only for the summary log below. For each account it reports the shop
        // names, the product total and the highest per-shop concurrency.
        var jobsByAccount = shopJobs
            .GroupBy(j => AccountKeyOf(j.Account), StringComparer.OrdinalIgnoreCase)
            .ToList();
        foreach (var group in jobsByAccount)
        {
            var first = group.First();
            var shopNames = string.Join("、", group.Select(j => j.Shop.ShopName));
            _logService.Info($"聚水潭账号 {first.Account.DisplayName}: {group.Count()} 个店铺（{shopNames}），共 {group.Sum(j => j.Products.Count)} 个商品，并发 {JstConcurrencyPolicy.Describe(first.Account, globalConcurrency, group.Max(j => j.Concurrency))}");
        }
        if (shopJobs.Count == 0)
        {
            _logService.Warning("没有可上传的店铺作业（可能都未绑定聚水潭账号或已全部去重跳过）");
        }
        else
        {
            StatusBarText.Text = $"正在上传到 {shopJobs.Count} 个店铺（{jobsByAccount.Count} 个聚水潭账号，异账号并行）...";
        }

        // The bar starts with the skipped items counted as finished. For example, 4 skipped of 20
        // shows "4 / 20 (20%)".
        UpdateOverallUploadProgress(totalSkipped, workTotal);

        // Receives every shop job and the skipped count in one call, and returns both the totals
        // and the per-shop results.
        var multiResult = await _uploadService.StartMultiShopUploadAsync(shopJobs, totalSkipped);
        int totalSuccess = multiResult.TotalSuccess;
        int totalFailed = multiResult.TotalFailed;
        // --- 统计 / 日志 / 自动停止 ---
        foreach (var shopResult in multiResult.PerShop)
        {
            // Results are matched back to shops by case-insensitive name. When no shop matches,
            // the session count is not updated and the daily count is taken as 0.
            var shop = selectedShops.FirstOrDefault(s => string.Equals(s.ShopName, shopResult.ShopName, StringComparison.OrdinalIgnoreCase));
            if (shop != null) shop.SessionSuccessCount += shopResult.Success;
            int todayCount = shop != null ? RefreshShopTodayCount(shop, uploadedRecord, uploadedRecordLock) : 0;
            _logService.Info($"[{shopResult.ShopName}] 本轮结果: 成功 {shopResult.Success}, 失败 {shopResult.Failed}, 今日累计 {todayCount}");

            // 当日上货数量上限（仅影响本店铺，其它店铺继续）
            if (shopResult.DailyLimitReached)
            {
                _logService.Warning($"[{shopResult.ShopName}] 今日新增商品数达到上限，已停止该店铺上货（其它店铺不受影响）");
            }

            // Compares the recorded daily total, not this run's successes, with AutoStopCount. A
            // setting of 0 turns the check off.
            if (shop != null && _settingsService.Settings.AutoStopCount > 0 && todayCount >= _settingsService.Settings.AutoStopCount)
            {
                _logService.Warning($"[{shop.ShopName}] 今日已上传 {todayCount} 个，达到自动停止数量 {_settingsService.Settings.AutoStopCount}");
            }
        }

        _brandCheckService.StopPrecheck();

        var totalDuration = DateTime.Now - uploadStartTime;

        StartUploadBtn.IsEnabled = true;
        StopUploadBtn.IsEnabled = false;
        UploadResultPanel.Visibility = Visibility.Visible;
        ResultSuccessText.Text = $"成功: {totalSuccess}";

        if (totalFailed > 0)
        {
            ResultFailedBorder.Visibility = Visibility.Visible;
            ResultFailedText.Text = $"失败: {totalFailed}";
        }
        else
        {
            ResultFailedBorder.Visibility = Visibility.Collapsed;
        }

        // The day's total across the Kuaishou shops, as recorded, not only this run's successes.
        TodayStatsLabel.Text = $"今日: {_accountService.Shops.Sum(s => _settingsService.GetTodayUploadedCount(s.ShopName, uploadedRecord))}";
        // Whole minutes are truncated, and seconds are the remainder. For example, 125.7 seconds
        // shows as 2分5秒.
        StatusBarText.Text = $"上传完成 ({(int)totalDuration.TotalMinutes}分{totalDuration.Seconds}秒)";
        ProgressText.Text = $"完成 - 成功 {totalSuccess} / 失败 {totalFailed} / 跳过 {totalSkipped}";
        _logService.Success($"全部上传完成: 成功 {totalSuccess}, 失败 {totalFailed}, 跳过 {totalSkipped}，耗时 {(int)totalDuration.TotalMinutes}分{totalDuration.Seconds}秒");
        RefreshShopTree();
    }

    /// <summary>
    /// Checks are applied in order: brand failure, then the SkipUploaded switch, then an empty
    /// dedup id, then the history and batch checks. skippedCount counts both brand failures and
    /// dedup skips.
    /// </summary>
    private List<Product> BuildUploadProductsForShop(Shop shop, List<Product> selectedProducts, Dictionary<string, Dictionary<string, string>> uploadedRecord, out int skippedCount)
    {
        skippedCount = 0;
        var products = new List<Product>();
        var currentBatchIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var product in selectedProducts)
        {
            if (IsBrandCheckFailed(product) || _brandCheckService.HasFailed(product))
            {
                skippedCount++;
                product.Status = "已跳过(品牌检测未通过)";
                product.ProgressText = "品牌检测未通过，已跳过";
                product.ProgressPercent = 100;
                continue;
            }

            // With SkipUploaded off, every product that passed the brand check is uploaded,
            // including repeats.
            if (!_settingsService.Settings.SkipUploaded)
            {
                products.Add(product);
                continue;
            }

            var productId = GetDedupProductId(product);
            // A product without any id cannot be checked for duplicates, so it is always uploaded.
            if (string.IsNullOrWhiteSpace(productId))
            {
                products.Add(product);
                continue;
            }

            bool uploadedBefore = _settingsService.IsProductUploaded(shop.ShopName, productId, uploadedRecord);
            // The id is added to the batch set even when the history check already matched. Ids
            // are trimmed and compared case-insensitively, so "A1" followed by " a1 " marks the
            // second as a batch duplicate. The set is per call, so the same product can still go
            // to another shop.
            bool duplicatedInCurrentBatch = !currentBatchIds.Add(productId);
            if (uploadedBefore || duplicatedInCurrentBatch)
            {
                skippedCount++;
                // A product that already shows success keeps that status, even though it is
                // counted as skipped.
                if (!product.Status.Contains("成功", StringComparison.Ordinal))
                {
                    product.Status = "已跳过(去重)";
                    product.ProgressText = uploadedBefore ? "已上传过该商品" : "本批次重复商品";
                    product.ProgressPercent = 100;
                }
                continue;
            }

            products.Add(product);
        }

        // Saves only when something was skipped, because only skips change product state in this
        // method.
        if (skippedCount > 0)
        {
            RefreshProductGrid();
            SaveProductListSnapshot(force: true);
        }

        return products;
    }

    /// <summary>
    /// Called through OnProductSucceeded from the upload service. When the product has no dedup id
    /// it returns at once, so nothing is recorded and the product stays selected.
    /// </summary>
    private void MarkUploadSuccessImmediately(
        Shop shop,
        Product product,
        Dictionary<string, Dictionary<string, string>> uploadedRecord,
        object uploadedRecordLock)
    {
        var productId = GetDedupProductId(product);
        if (string.IsNullOrWhiteSpace(productId))
            return;

        // Several shop jobs can report success at the same time, so the shared record is changed
        // only inside the lock.
        lock (uploadedRecordLock)
        {
            _settingsService.MarkProductUploaded(shop.ShopName, productId, uploadedRecord);
        }

        RefreshShopTodayCount(shop, uploadedRecord, uploadedRecordLock);
        // BeginInvoke queues the deselect on the UI thread without blocking the upload that called
        // in.
        Dispatcher.BeginInvoke(() =>
        {
            // 上传完成后就取消选择，下次启动只处理仍需上传的商品。
            product.IsSelected = false;
        });
        SaveProductListSnapshot(force: true);
    }

    private int RefreshShopTodayCount(
        Shop shop,
        Dictionary<string, Dictionary<string, string>> uploadedRecord,
        object uploadedRecordLock)
    {
        // Reads the count under the shared lock and returns it right away. The UI property is
        // updated later through BeginInvoke.
        int todayCount;
        lock (uploadedRecordLock)
        {
            todayCount = _settingsService.GetTodayUploadedCount(shop.ShopName, uploadedRecord);
        }

        Dispatcher.BeginInvoke(() => shop.TodayUploadedCount = todayCount);
        return todayCount;
    }

    /// <summary>
    /// The id priority is ArticleNo, then SourceId, then ProductId, each trimmed. The same rule is
    /// used for both the skip checks and the success record, so the two stay consistent.
    /// </summary>
    private static string GetDedupProductId(Product product)
    {
        if (!string.IsNullOrWhiteSpace(product.ArticleNo))
            return product.ArticleNo.Trim();
        if (!string.IsNullOrWhiteSpace(product.SourceId))
            return product.SourceId.Trim();
        return product.ProductId.Trim();
    }

    /// <summary>
    /// Invoke blocks until the UI thread has drawn the progress. A total of 0 shows 0%. Otherwise,
    /// for example, 1 of 3 sets the fill to a third of the area width and shows "33%".
    /// </summary>
    private void UpdateOverallUploadProgress(int current, int total)
    {
        // 跨线程更新UI，用Dispatcher
        Dispatcher.Invoke(new Action(() =>
        {
            var pct = total > 0 ? (current * 100.0 / total) : 0;
            UploadProgressFill.Width = UploadProgressArea.ActualWidth * pct / 100.0;
            ProgressText.Text = $"{current} / {total}  ({pct:F0}%)";
        }));
    }

    private void StopUpload_Click(object sender, RoutedEventArgs e)
    {
        // While a cleanup is running, the button only cancels that cleanup and returns. Upload and
        // precheck are not touched in that case.
        if (_isJstCleaning)
        {
            _jstCleanupCts?.Cancel();
            StopUploadBtn.IsEnabled = false;
            StatusBarText.Text = "正在停止清理...";
            _logService.Warning("用户主动停止清理");
            return;
        }
        _brandCheckService.StopPrecheck();
        _uploadService.Stop();
        StatusBarText.Text = "已停止上传";
        UploadResultPanel.Visibility = Visibility.Visible;
        ResultSuccessText.Text = "已取消";
        ResultFailedBorder.Visibility = Visibility.Collapsed;
        _logService.Warning("用户主动停止上传");
    }

    /// <summary>
    /// Same bar update as UpdateOverallUploadProgress, plus the title of the current product in the
    /// status bar.
    /// </summary>
    private void OnUploadProgress(int current, int total, string title)
    {
        // 跨线程更新UI，用Dispatcher
        Dispatcher.Invoke(new Action(() =>
        {
            var pct = total > 0 ? (current * 100.0 / total) : 0;
            UploadProgressFill.Width = UploadProgressArea.ActualWidth * pct / 100.0;
            ProgressText.Text = $"{current} / {total}  ({pct:F0}%)";
            StatusBarText.Text = $"上传中: {title}";
        }));
    }

    private async Task<BrandCheckRecord?> CheckBrandBeforeUploadAsync(Product product, bool highPriority, CancellationToken token)
    {
        // A stored Passed or Failed record is returned without a new check. Any other status, or
        // no record, runs a fresh check with the given priority.
        var record = _brandCheckService.GetRecord(product);
        if (record != null)
        {
            product.BrandCheckResult = record.ResultText;
            if (record.Status == BrandCheckStatus.Passed)
                return record;
            if (record.Status == BrandCheckStatus.Failed)
            {
                _logService.Warning($"[品牌检测] {product.SourceId}: 已有未通过记录，跳过上货");
                return record;
            }
        }

        return await _brandCheckService.CheckProductAsync(product, _settingsService.Settings, highPriority, token);
    }

    private void OnBrandProductChecked(Product product, string result)
    {
        // Brand results always force a snapshot save, so the verdict survives a restart.
        Dispatcher.Invoke(() =>
        {
            product.BrandCheckResult = result;
            product.ProgressText = result;
            SaveProductListSnapshot(force: true);
        });
    }

    private void OnProductProgressChanged(Product product, int progress)
    {
        // When called off the UI thread, the method queues itself on the Dispatcher and returns.
        // The real work then runs on the UI thread.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => OnProductProgressChanged(product, progress));
            return;
        }

        product.ProgressPercent = progress;
        // Frequent percent changes save without force. Force is used only once the product reaches
        // a final state.
        SaveProductListSnapshot(IsFinalProductState(product));
    }

    private void OnProductProgressTextChanged(Product product, string text)
    {
        Dispatcher.Invoke(() =>
        {
            product.ProgressText = text;
            // Forced save on final states and on brand-check messages. Other progress text uses a
            // normal save.
            SaveProductListSnapshot(IsFinalProductState(product) || IsBrandCheckText(text));
        });
    }

    private static bool IsFinalProductState(Product product)
    {
        // A product counts as final when it is uploaded, failed, skipped, or its status text
        // contains the cancelled marker.
        return product.IsUploaded
            || product.IsFailed
            || product.IsSkipped
            || product.Status.Contains("已取消", StringComparison.Ordinal);
    }

    private static bool IsBrandCheckText(string text)
    {
        // Null is treated as empty. The prefixes cover passed, not-yet or not-passed, and error
        // results of a brand check.
        text = (text ?? "").Trim();
        return text.StartsWith("品牌检测通过", StringComparison.Ordinal) ||
               text.StartsWith("品牌检测未", StringComparison.Ordinal) ||
               text.StartsWith("品牌检测异常", StringComparison.Ordinal) ||
               text.Contains("品牌检测未通过", StringComparison.Ordinal);
    }

    private static bool IsBrandCheckFailed(Product product)
    {
        // A failure found in any one of the four text fields is enough, so a failure recorded in
        // only one place still causes the skip.
        return IsBrandCheckFailedText(product.BrandCheckResult)
            || IsBrandCheckFailedText(product.ProgressText)
            || IsBrandCheckFailedText(product.ErrorMessage)
            || IsBrandCheckFailedText(product.Status);
    }

    private static bool IsBrandCheckFailedText(string text)
    {
        // Null is treated as empty. Any of the three phrases marks a failure wherever it appears
        // in the text.
        text = (text ?? "").Trim();
        return text.Contains("品牌检测未通过", StringComparison.Ordinal)
            || text.Contains("品牌检测不通过", StringComparison.Ordinal)
            || text.Contains("已跳过(品牌检测未通过)", StringComparison.Ordinal);
    }

    /// <summary>
    /// Empty text gives the fallback, and readable text is returned trimmed. Text that LooksGarbled
    /// flags is mapped to one of four fixed status words by marker substrings, or to the fallback
    /// if no marker matches.
    /// </summary>
    private static string CleanLegacyUiText(string text, string fallback = "")
    {
        text = (text ?? "").Trim();
        if (string.IsNullOrWhiteSpace(text))
            return fallback;
        if (!LooksGarbled(text))
            return text;

        if (text.Contains("鎴愬姛", StringComparison.Ordinal)) return "成功";
        if (text.Contains("澶辫触", StringComparison.Ordinal)) return "失败";
        if (text.Contains("涓婁紶", StringComparison.Ordinal)) return "上传中";
        if (text.Contains("璺宠繃", StringComparison.Ordinal) || text.Contains("鍘婚噸", StringComparison.Ordinal)) return "已跳过";
        return fallback;
    }

    private static bool LooksGarbled(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return false;

        // Text is treated as garbled when it contains any entry of GarbledMarkers. The comparison
        // is ordinal.
        return GarbledMarkers.Any(m => text.Contains(m, StringComparison.Ordinal));
    }

    private void OnLogMessage(string msg)
    {
        _logService.Log(msg);
    }

    /// <summary>
    /// Runs on the UI thread through Invoke. The status bar follows the log only while no upload
    /// runs, so it does not overwrite the progress title written by OnUploadProgress.
    /// </summary>
    private void OnLogAdded(LogEntry entry)
    {
        // 监听「运行日志」:直接推给运行日志页 + 顶部状态栏
        Dispatcher.Invoke(() =>
        {
            // 状态栏
            if (!_uploadService.IsUploading)
                StatusBarText.Text = CleanLegacyUiText(entry.Message, "就绪");

            // 运行日志页:自动滚到最新并更新条数
            if (InlineLogPanel.Visibility == Visibility.Visible && _logService.Logs.Count > 0)
                InlineLogList.ScrollIntoView(_logService.Logs[^1]);

            LogPageCountText.Text = $"（{_logService.Logs.Count} 条）";
            // Scrolls the log page to its last item, but only when the page has items.
            if (LogPageListView.Items.Count > 0)
                LogPageListView.ScrollIntoView(LogPageListView.Items[LogPageListView.Items.Count - 1]);
        });
    }

    private void ClearLogPage_Click(object sender, RoutedEventArgs e)
    {
        // The logs are cleared only after the user confirms with Yes.
        if (MessageBox.Show("确定清空当前日志？", "运行日志",
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            _logService.Clear();
    }

    private void OpenLogPageFolder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute lets the shell open the folder path in the file browser. Any failure
            // is shown to the user in a warning box.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_logService.GetLogDir()) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show("打开日志文件夹失败：" + ex.Message, "运行日志", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void CopyLogPage_Click(object sender, RoutedEventArgs e)
    {
        // The page and inline copy buttons share one helper. They differ only in whether errors
        // alone are copied.
        CopyLogsToClipboard(errorsOnly: false);
    }

    private void CopyLogErrors_Click(object sender, RoutedEventArgs e)
    {
        CopyLogsToClipboard(errorsOnly: true);
    }

    private void CopyInlineLog_Click(object sender, RoutedEventArgs e)
    {
        CopyLogsToClipboard(errorsOnly: false);
    }

    private void CopyInlineLogErrors_Click(object sender, RoutedEventArgs e)
    {
        CopyLogsToClipboard(errorsOnly: true);
    }
}
