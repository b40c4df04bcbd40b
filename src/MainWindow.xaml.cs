/*
 * Runs the Douyin shop upload from the main window and sets up the Douyin order page. The start
 * handler checks the ticked shops (licence toggle, freight template, login state). It resets the
 * ticked products, builds one job per shop without the products already live or already recorded,
 * hands the jobs to the upload service and shows totals in its finally block. Success callbacks
 * update the shared upload record under one lock and push count refreshes to the dispatcher.
 * Per-product progress is buffered in two dictionaries and written to the UI in one background
 * dispatcher pass, with an interlocked flag so at most one flush is queued.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.Input;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using KuaishouUploader.Services;
using KuaishouUploader.Models;
using KuaishouUploader.ViewModels;
using KuaishouUploader.Views;

namespace KuaishouUploader
{
    public partial class MainWindow : Window
    {
        // ==================== 抖店上货相关方法 ====================

        private async void DyStartUpload_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is validated or saved until at least one shop is ticked.
            var shops = GetSelectedDouyinShops();
            if (shops.Count == 0)
            {
                MessageBox.Show("请先在左侧「抖店店铺」里勾选至少一个店铺作为上传目标。\n还没有店铺时先点「登录抖店」。", "提示");
                return;
            }

            // 上货页的「生产许可证自动取证」开关（主窗口右面板，快手/抖店两个页面的货源都用它）：
            // 用户在这里改了，就把它作用到本次勾选的所有店铺，并写回配置 —— 否则配置里存的是设置窗口
            // 里那份，在主窗口改开关会被静默忽略。
            if (DyLicenseLookupBox is not null)
            {
                bool licEnabled = DyLicenseLookupBox.IsChecked == true;
                // Config is written and logged only when some ticked shop differs from the toggle,
                // so starting with an unchanged toggle does no extra save.
                if (shops.Any(shop => shop.LicenseLookupEnabled != licEnabled))
                {
                    foreach (var shop in shops) shop.LicenseLookupEnabled = licEnabled;
                    _jstService.SaveConfig();
                    _logService.Info($"[抖店] 生产许可证自动取证开关（一级页面）= {licEnabled}，已应用 {shops.Count} 店");
                }
            }

            // 运费模板校验：没配运费模板的店铺发货会被算成「全国包邮」（新疆/西藏亏损）。上货前逐店提示，避免忘配
            var noFreight = shops.Where(shop => string.IsNullOrWhiteSpace(shop.FreightTemplateId)).ToList();
            if (noFreight.Count > 0)
            {
                var names = string.Join("\n- ", noFreight.Select(shop => shop.DisplayText));
                var r = MessageBox.Show(
                    $"以下店铺还没有配置运费模板：\n\n- {names}\n\n不配置就上货会按「全国包邮」发布，新疆/西藏发货会亏损。\n（右键店铺名 → 配置运费模板）\n\n现在就为这些店铺配置吗？",
                    "请先配置运费模板", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
                if (r == MessageBoxResult.OK)
                {
                    // Dialogs open one shop at a time; the loop stops at the first shop that still
                    // has no template after its dialog closes.
                    foreach (var s in noFreight)
                    {
                        await OpenDyShopFreightDialog(s);
                        if (!s.HasFreightTemplate) break;
                    }
                }
                // The handler returns whether the user chose OK or Cancel, so after configuring
                // templates the user has to click start again.
                return;
            }

            // 可上传的店铺：处在线态 + 有 cookie 文件 + 已经从聚水潭拉到 shop_id（鉴权要用）
            var blockedReasons = new List<string>();
            var uploadable = new List<DouyinShop>();
            foreach (var shop in shops)
            {
                // Checks run in a fixed order and each ends with continue, so a blocked shop gets
                // exactly one reason: the first one that fails.
                if (!shop.HasJstShopId)
                {
                    blockedReasons.Add($"{shop.DisplayText}：还没匹配到聚水潭的抖店店铺，请点中间「聚水潭账号」的「更新店铺」从聚水潭拉取后重试");
                    continue;
                }
                if (!shop.IsOnline || string.IsNullOrWhiteSpace(shop.CookieFilePath) || !File.Exists(shop.CookieFilePath))
                {
                    blockedReasons.Add($"{shop.DisplayText}：抖店后台登录态已失效，请点「登录抖店」重新登录该店铺");
                    continue;
                }
                if (string.IsNullOrWhiteSpace(shop.JstCookieFilePath) || !File.Exists(shop.JstCookieFilePath))
                {
                    blockedReasons.Add($"{shop.DisplayText}：没有可用的聚水潭账号登录态，请先到「上货中心」的「聚水潭账号」里扫码登录");
                    continue;
                }
                uploadable.Add(shop);
            }
            // If every shop is blocked the run stops here; if only some are, the next block asks
            // before skipping them.
            if (uploadable.Count == 0)
            {
                MessageBox.Show("以下店铺暂时无法上传，请处理后重试：\n\n- " + string.Join("\n- ", blockedReasons), "无法开始上传");
                return;
            }
            if (blockedReasons.Count > 0)
            {
                var go = MessageBox.Show(
                    "以下店铺会被跳过：\n\n- " + string.Join("\n- ", blockedReasons) + $"\n\n继续上传其它 {uploadable.Count} 个店铺？",
                    "部分店铺不可用", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
                if (go != MessageBoxResult.OK) return;
            }

            // Products come from the view model's ticked rows, which are checked only after the
            // shop checks have passed.
            var selectedProducts = MainViewModel.Instance.DouyinProducts.Where(p => p.IsSelected).ToList();
            if (selectedProducts.Count == 0)
            { MessageBox.Show("请选择要上传的商品", "提示"); return; }

            _jstService.SaveConfig();
            DyStartUploadBtn.IsEnabled = false;
            DyStopUploadBtn.IsEnabled = true;

            // 多店铺分配模式（设置 → 上传设置 → 多店铺分配）：
            //   - 「叠加」（默认）= null：每个勾选的店都把勾选的商品全上一遍（上货量 = 商品数 × 店数）
            //   - 「均分」= 返回「店铺昵称 → 这家店分到的商品」：同一批商品只上一家店，店铺越多各自分到的越少
            var dyAssignMode = _settingsService.Settings.MultiShopAssignMode;
            // A null plan means every shop gets the full product list; otherwise the dictionary is
            // keyed by ShopName, matching the TryGetValue lookup below.
            var dySingleShopPlan = MultiShopAssignment.Plan(dyAssignMode, selectedProducts, uploadable.Select(shop => shop.ShopName).ToList());

            // 重置商品状态（所有店铺共用的是同一份商品引用，开始时统一置为「待上货」）
            foreach (var product in selectedProducts)
            {
                // Every ticked product starts as pending. Because of this, the "成功" check in
                // BuildDyUploadProductsForShop does not block any skip label during this run.
                product.Status = "待上货";
                product.ProgressPercent = 0;
                product.ErrorMessage = "";
                product.UploadDuration = "";
                product.ProgressText = "";
                product.DouyinProductId = "";
            }
            RefreshDyProductGrid();
            SaveDouyinProductListSnapshot();

            _logService.Info(
                $"[抖店] 开始上传任务: {selectedProducts.Count} 个商品 -> {uploadable.Count} 个店铺" +
                (dySingleShopPlan is not null ? "（分配模式：每货源只上一家店，按勾选顺序轮流均分）" : "") +
                "（按聚水潭账号并发）");
            _douyinUploadService.SetConcurrency(_settingsService.Settings.Concurrency);
            _douyinUploadService.TitlePrefix = _settingsService.Settings.TitlePrefix;
            _douyinUploadService.PriceTail99 = _settingsService.Settings.PriceTail99;
            // 上货图设置（设置 → 上货设置 → 图片裁剪 / 开3:4）
            _douyinUploadService.EnableThreeFourMainImage = _settingsService.Settings.EnableThreeFourMainImage;
            _douyinUploadService.DropMainFirst = _settingsService.Settings.DropMainFirst;
            _douyinUploadService.DropMainLast = _settingsService.Settings.DropMainLast;
            _douyinUploadService.DropDetailFirst = _settingsService.Settings.DropDetailFirst;
            _douyinUploadService.DropDetailLast = _settingsService.Settings.DropDetailLast;
            // Service settings and counters are set before any job is built, so the whole run uses
            // the same settings.
            _douyinUploadService.ResetCounters();

            // 去重数据：所有店铺的上货记录（keyed by 店铺昵称）
            var uploadedRecord = _settingsService.LoadUploadedRecord();
            // One lock guards uploadedRecord both in the success callbacks and in the dispatcher
            // lambda that reads today's counts from it.
            object uploadedRecordLock = new();
            // Products uploaded so far, for the result should the multi-shop call throw.
            int succeededSoFar = 0;

            var startedAt = DateTime.Now;
            // A zero or negative concurrency setting becomes 1 before it is passed to the
            // per-account policy.
            int globalConcurrency = Math.Max(1, _settingsService.Settings.Concurrency);

            // 按店铺准备上货任务（每店：自动跳过已上货/重复 → 每账号一个并发数）
            var liveProductService = new DouyinLiveProductService();
            var jobs = new List<DouyinUploadService.DouyinShopUploadJob>();
            foreach (var shop in uploadable)
            {
                // jobShop is captured by the OnProductSucceeded closure, which records successes
                // under this shop's name.
                var jobShop = shop;
                // 多店铺分配模式（每货源只上一家店）下，这家店只上它被分到的那一份商品
                var productsForThisShop = selectedProducts;
                // If a plan exists but has no entry for this shop name, the shop falls back to the
                // full ticked list.
                if (dySingleShopPlan is not null && dySingleShopPlan.TryGetValue(jobShop.ShopName, out var assigned))
                    productsForThisShop = assigned;

                // 本轮上货前拉一次该店铺后台的在架商品，用于判重
                var liveTitles = await liveProductService.GetLiveTitlesAsync(jobShop.CookieFilePath, forceRefresh: false);
                // Shops are fetched one after another before any upload starts. An empty set is
                // treated as a failed fetch: it logs a warning, and dedup then relies only on the
                // local record.
                if (liveTitles.Count > 0)
                    _logService.Info($"[抖店] {jobShop.DisplayText} 后台在架商品 {liveTitles.Count} 个（用于上货判重）");
                else
                    _logService.Warning($"[抖店] {jobShop.DisplayText} 拉取后台在架商品失败，本轮仅按本地上货记录判重");

                // productsForThisShop is replaced by the filtered list; skipped counts products
                // dropped as live, already uploaded or repeated in the batch.
                productsForThisShop = BuildDyUploadProductsForShop(jobShop, productsForThisShop, uploadedRecord, liveTitles, out var skipped);
                if (skipped > 0) _logService.Info($"[抖店] {jobShop.DisplayText} 自动跳过 {skipped} 个已上货商品");
                // A shop left with no products gets no job at all, so it does not appear in the
                // account summary or the results.
                if (productsForThisShop.Count == 0)
                {
                    _logService.Info($"[抖店] {jobShop.DisplayText} 没有需要上传的商品（全部已上货/重复），跳过该店铺");
                    continue;
                }

                var acct = FindJstAccountForDouyinShop(jobShop);
                // acct may be null here. Concurrency is resolved from the account (or its absence)
                // together with the global value.
                int conc = JstConcurrencyPolicy.Resolve(acct, globalConcurrency);
                // When no account matches, the cookie file path is used as AccountKey, so shops
                // sharing a cookie file group together in the summary.
                jobs.Add(new DouyinUploadService.DouyinShopUploadJob
                {
                    Shop = jobShop,
                    Products = productsForThisShop,
                    CookieFilePath = jobShop.JstCookieFilePath,
                    AccountKey = acct is not null ? AccountKeyOf(acct) : jobShop.JstCookieFilePath,
                    AccountName = acct is not null ? acct.DisplayName : (string.IsNullOrWhiteSpace(jobShop.JstAccountAlias) ? jobShop.JstCookieFilePath : jobShop.JstAccountAlias),
                    Concurrency = conc,
                    CostTemplateId = jobShop.FreightTemplateId,
                    LimitCostTemplateId = jobShop.FreightLimitTemplateId,
                    OnProductSucceeded = (product, douyinProductId, spuId) =>
                    {
                        // Interlocked because callbacks can fire from concurrent uploads; this
                        // count is the fallback success total if the multi-shop call throws.
                        Interlocked.Increment(ref succeededSoFar);
                        // A product without a dedup id still counts as a success but is not
                        // written to the upload record.
                        var pid = GetDedupProductId(product);
                        if (!string.IsNullOrWhiteSpace(pid))
                        {
                            lock (uploadedRecordLock)
                            {
                                _settingsService.MarkProductUploaded(jobShop.ShopName, pid, uploadedRecord);
                            }
                        }
                        // 同步 UI「今日上货 / 今日:」数字（按本店累加） — 每成功一个商品立即刷新
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            // 勾选取消同步：上架完的商品把复选框清掉（不从列表里删，「已上货」还能看背景色 + 累计上货数）
                            product.IsSelected = false;
                            // The record can be changed by other callbacks at the same moment, so
                            // counts are read under the same lock that guards MarkProductUploaded.
                            lock (uploadedRecordLock)
                            {
                                // Counts are rebuilt for every shop, not just this one, so both
                                // labels always show the sum across all shops.
                                foreach (var s in _dyShops)
                                    s.TodayUploadedCount = _settingsService.GetTodayUploadedCount(s.ShopName, uploadedRecord);
                            }
                            DyUploadStatsLabel.Text = $"今日: {_dyShops.Sum(s => s.TodayUploadedCount)}";
                            // 「今日上货：N」主标签也要刷（用户看见的那行）
                            DyTodayStatsLabel.Text = $"今日上货: {_dyShops.Sum(s => s.TodayUploadedCount)}";
                            RequestDySnapshotSave();   // 队列化持久化
                            UpdateDySelectionLabel();  // 「已选 X / Y」也随勾选变化
                        }));
                    }
                });
            }

            // Counts product-shop pairs after dedup and split. For example, two shops left with 5
            // and 3 products give 8. Max keeps the value at least 1.
            var totalPairs = Math.Max(1, jobs.Sum(j => j.Products.Count));
            DyStatusBarText.Text = "正在上传...";
            DyUploadProgressArea.Visibility = Visibility.Visible;
            DyProgressBadge.Visibility = Visibility.Visible;
            DyUploadResultPanel.Visibility = Visibility.Collapsed;
            DyProgressText.Text = $"0 / {totalPairs}";

            // The progress UI was already shown above, so this branch hides it again and restores
            // the buttons before returning.
            if (jobs.Count == 0)
            {
                DyStartUploadBtn.IsEnabled = true;
                DyStopUploadBtn.IsEnabled = false;
                DyUploadProgressArea.Visibility = Visibility.Collapsed;
                DyProgressBadge.Visibility = Visibility.Collapsed;
                DyStatusBarText.Text = "没有需要上传的商品";
                MessageBox.Show("勾选的商品都已上过货（或与本批重复），没有可上传的内容。\n\n如需强制重新上传，请到 设置 → 上传设置 关闭「上货成功自动跳过」。", "抖店上货",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                _logService.Info("[抖店] 全部商品均已上货，任务取消");
                return;
            }

            // 并发摘要：按聚水潭账号分组
            foreach (var g in jobs.GroupBy(j => j.AccountKey, StringComparer.OrdinalIgnoreCase))
            {
                // Jobs are grouped by AccountKey ignoring case; the logged concurrency is the
                // largest among the group's jobs.
                var first = g.First();
                var shopNames = string.Join("、", g.Select(j => j.Shop.DisplayText));
                _logService.Info($"[抖店] 聚水潭账号 {first.AccountName}: {g.Count()} 个店铺（{shopNames}），并发 {g.Max(j => j.Concurrency)}");
            }

            int success = 0, failed = 0;
            try
            {
                // The service returns overall totals plus a per-shop breakdown that includes
                // whether the daily limit stopped that shop.
                var dyMulti = await _douyinUploadService.StartMultiShopUploadAsync(jobs);
                success = dyMulti.TotalSuccess;
                failed = dyMulti.TotalFailed;
                foreach (var ps in dyMulti.PerShop)
                {
                    _logService.Info($"[抖店] {ps.ShopName} 本轮结果: 成功 {ps.Success}, 失败 {ps.Failed}");
                    if (ps.DailyLimitReached)
                        _logService.Warning($"[抖店] {ps.ShopName} 今日上架商品次数已达今日上限（1000次），已停止该店铺上货（其它店铺不受影响）");
                }
            }
            catch (Exception ex)
            {
                // Estimate used only when the multi-shop call throws before returning its totals:
                // the pairs handed to the jobs (after dedup and split) less the successes so far.
                success = succeededSoFar;
                // For example, with totalPairs 8 and 3 successes, failed becomes 5. Products never
                // started are counted as failed.
                failed = totalPairs - success;
                _logService.Error("[抖店] 上传异常: " + ex.Message);
                MessageBox.Show("上传异常: " + ex.Message, "抖店上货", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                // Runs after success or exception, so the start button is always re-enabled and
                // the result panel shown.
                DyStartUploadBtn.IsEnabled = true;
                DyStopUploadBtn.IsEnabled = false;

                // Elapsed time is shown as whole minutes plus the seconds part; for example, 125
                // seconds displays as 2分5秒.
                var elapsed = DateTime.Now - startedAt;
                DyUploadResultPanel.Visibility = Visibility.Visible;
                DyResultSuccessText.Text = $"成功: {success}";
                if (failed > 0)
                {
                    DyResultFailedBorder.Visibility = Visibility.Visible;
                    DyResultFailedText.Text = $"失败: {failed}";
                }
                else
                {
                    DyResultFailedBorder.Visibility = Visibility.Collapsed;
                }

                RefreshDyTodayCounts();
                DySelectionLabel.Text = $"已选 {MainViewModel.Instance.DouyinSelectedCount} / {MainViewModel.Instance.DouyinProducts.Count}";

                // The daily-limit flag comes from the service, not from the per-shop results, and
                // switches all final texts to the limit wording.
                if (_douyinUploadService.IsDyDailyLimitReached)
                {
                    DyStatusBarText.Text = $"已达抖店今日上架上限（1000），自动停止 ({(int)elapsed.TotalMinutes}分{elapsed.Seconds}秒)";
                    DyProgressText.Text = $"今日上限已停止 - 成功 {success} / 失败 {failed}";
                    DyResultFailedText.Text = $"失败: {failed}（今日上限）";
                    _logService.Warning($"[抖店] 今日上架商品次数已达今日上限（1000次），已自动停止：成功 {success}, 失败 {failed}，耗时 {(int)elapsed.TotalMinutes}分{elapsed.Seconds}秒。剩余商品请明天再上，或换店铺。");
                }
                else
                {
                    DyStatusBarText.Text = $"上传完成 ({(int)elapsed.TotalMinutes}分{elapsed.Seconds}秒)";
                    DyProgressText.Text = $"完成 - 成功 {success} / 失败 {failed}";
                    _logService.Success($"[抖店] 全部完成: 成功 {success}, 失败 {failed}，耗时 {(int)elapsed.TotalMinutes}分{elapsed.Seconds}秒");
                }
            }
        }

        private void DyStopUpload_Click(object sender, RoutedEventArgs e)
        {
            // Stop only signals the service. When the awaited run in DyStartUpload_Click returns,
            // its finally block sets the status and result texts again.
            _douyinUploadService.Stop();
            DyStatusBarText.Text = "已停止上传";
            DyUploadResultPanel.Visibility = Visibility.Visible;
            DyResultSuccessText.Text = "已取消";
            DyResultFailedBorder.Visibility = Visibility.Collapsed;
            _logService.Warning("[抖店] 用户主动停止上传");
        }

        /// <summary>
        /// 拼出某店铺的最终上货列表：剔除抖店后台已有的同名商品；按全局开关「上货成功自动跳过」再剔除
        /// 该店铺已上过的 dedup_id，以及本批次内 dedup_id 重复的。其余照常上。
        /// 被剔除的商品会被标记为「已跳过(后台上架)」/「已跳过(去重)」。
        /// </summary>
        private List<Product> BuildDyUploadProductsForShop(DouyinShop shop, List<Product> selectedProducts, Dictionary<string, Dictionary<string, string>> uploadedRecord, HashSet<string>? liveTitles, out int skippedCount)
        {
            // The checks run in order: a live title skips even when SkipUploaded is off; after
            // that come the setting, the missing-id case, then record and batch dedup.
            skippedCount = 0;
            var list = new List<Product>();
            // A new set is made on each call, so batch duplicates are detected per shop, and ids
            // are compared ignoring case.
            var batchSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var product in selectedProducts)
            {
                if (DouyinLiveProductService.IsTitleLive(product.Title, liveTitles))
                {
                    skippedCount++;
                    // A product whose status already contains "成功" keeps that status and only
                    // counts as skipped.
                    if (!product.Status.Contains("成功", StringComparison.Ordinal))
                    {
                        product.Status = "已跳过(后台上架)";
                        product.ProgressText = "抖店后台已有同名商品，自动跳过";
                        product.ProgressPercent = 100;
                    }
                    continue;
                }

                if (!_settingsService.Settings.SkipUploaded)
                {
                    list.Add(product);
                    continue;
                }

                var dedupProductId = GetDedupProductId(product);
                // 拿不到去重 ID 的商品按「没见过」处理、照常上货
                if (string.IsNullOrWhiteSpace(dedupProductId))
                {
                    list.Add(product);
                    continue;
                }

                bool isUploaded = _settingsService.IsProductUploaded(shop.ShopName, dedupProductId, uploadedRecord);
                // Add runs even when isUploaded is true, so an uploaded id also marks later
                // copies. For example, with ids A, a, B and A already uploaded: A is skipped as
                // uploaded, a as a batch repeat, and B is kept.
                bool isBatchDup = !batchSeen.Add(dedupProductId);

                if (isUploaded || isBatchDup)
                {
                    skippedCount++;
                    if (!product.Status.Contains("成功", StringComparison.Ordinal))
                    {
                        product.Status = "已跳过(去重)";
                        product.ProgressText = isUploaded ? "已上传过该商品，自动跳过" : "本批次重复商品，自动跳过";
                        product.ProgressPercent = 100;
                    }
                    continue;
                }

                list.Add(product);
            }
            return list;
        }

        private void OnDyUploadProgress(int current, int total, string title)
        {
            // Invoke is synchronous, so the reporting thread waits until the bar and text are
            // updated.
            Dispatcher.Invoke(() =>
            {
                // With total 0 the percentage is 0, which avoids dividing by zero. For example, 2
                // of 8 gives 25, and the bar fill becomes a quarter of the area's current width.
                var pct = total > 0 ? (double)current / total * 100 : 0;
                DyUploadProgressFill.Width = DyUploadProgressArea.ActualWidth * pct / 100;
                DyProgressText.Text = $"{current} / {total}  ({pct:F0}%)";
            });
        }

        private void OnDyProductProgressChanged(Product product, int progress)
        {
            // Only the latest value per product is kept, so bursts of updates collapse into one
            // write when the flush runs.
            lock (_dyPendingProgress) { _dyPendingProgress[product] = progress; }
            ScheduleDyUiFlush();
        }

        private void OnDyProductProgressTextChanged(Product product, string text)
        {
            // Empty text is ignored, so it never clears the text already shown for a product.
            if (string.IsNullOrEmpty(text)) return;
            lock (_dyPendingText) { _dyPendingText[product] = text; }
            ScheduleDyUiFlush();
        }

        private void ScheduleDyUiFlush()
        {
            // Exchange returns the previous value; 1 means a flush is already queued and this
            // update will be picked up by it.
            if (Interlocked.Exchange(ref _dyFlushScheduled, 1) == 1) return;
            Dispatcher.BeginInvoke(new Action(FlushDyProgressToUi), DispatcherPriority.Background);
        }

        private void FlushDyProgressToUi()
        {
            // The flag is cleared before draining, so an update arriving during the flush queues a
            // new flush instead of being left in the buffer.
            Interlocked.Exchange(ref _dyFlushScheduled, 0);
            List<KeyValuePair<Product, int>> pendingProgress;
            List<KeyValuePair<Product, string>> pendingText;
            // Each buffer is copied and cleared under its own lock; the product properties are
            // then set outside the locks on the UI thread.
            lock (_dyPendingProgress)
            {
                pendingProgress = _dyPendingProgress.ToList();
                _dyPendingProgress.Clear();
            }
            lock (_dyPendingText)
            {
                pendingText = _dyPendingText.ToList();
                _dyPendingText.Clear();
            }
            foreach (var kv in pendingProgress)
            {
                kv.Key.ProgressPercent = kv.Value;
            }
            foreach (var kv in pendingText)
            {
                kv.Key.ProgressText = kv.Value;
            }
        }

        // ==================== 抖店订单页 ====================

        private void InitializeDouyinOrderPage()
        {
            // 写死绑定 + 写死下拉的显示字段（XAML 里没填就会在下拉里显示类名，页面看着是空的）
            DyOrderGrid.ItemsSource = _dyOrderRows;
            // The combo lists the same _dyShops collection used by the upload page, so shop
            // changes there show up here.
            DyOrderShopCombo.ItemsSource = _dyShops;
            DyOrderShopCombo.DisplayMemberPath = nameof(DouyinShop.DisplayText);
            // Starting with no selection lets SyncDyOrderShopCombo choose the first online shop.
            DyOrderShopCombo.SelectedIndex = -1;

            // 启动时先把上次落盘的订单库铺上去（本地数据毫秒级完成，不等网络）
            _dyOrderAll = _douyinOrderService.LoadOrdersState();
            // Saved orders are shown before any network fetch, and the stats are computed from
            // that local set.
            DyOrderStatusText.Text = _dyOrderAll.Count > 0
                ? $"本地订单库 {_dyOrderAll.Count} 单（上次拉取的 + 拍单记录已合并）。选店铺点「拉取订单」更新。"
                : "选择店铺后点「拉取订单」。";
            UpdateDyOrderStats();

            // Must be set before the calls below, because SyncDyOrderShopCombo does nothing while
            // this flag is false.
            _dyOrderPageReady = true;
            ApplyDyOrderFilter();
            SyncDyOrderShopCombo();
            RefreshDyOrder1688State();

            // 购物窗的日志也进主日志
            DouyinPurchaseWindow.AppendLog = s => _logService.Info(s);
        }

        /// <summary>抖店店铺列表变了：把订单页的下拉对上（没选就选第一家在线的）。</summary>
        private void SyncDyOrderShopCombo()
        {
            if (!_dyOrderPageReady) return;
            if (_dyShops.Count == 0)
            {
                DyOrderShopCombo.SelectedIndex = -1;
                DyOrderStatusText.Text = "还没有抖店店铺：先到「抖店上货」页登录抖店后台。";
                return;
            }
            // A current selection that is still in the shop list is kept unchanged.
            if (DyOrderShopCombo.SelectedItem is DouyinShop cur && _dyShops.Contains(cur)) return;
            // Falls back to the first online shop, then to the first shop; the list is known to be
            // non-empty here.
            DyOrderShopCombo.SelectedItem = _dyShops.FirstOrDefault(s => s.IsOnline) ?? _dyShops[0];
        }

        /// <summary>订单页当前选中的店铺（没选就取唯一店铺；有多家却没选 → null，由调用方提示）。</summary>
        private DouyinShop? SelectedDyOrderShop()
        {
            if (DyOrderShopCombo.SelectedItem is DouyinShop s) return s;
            // With no selection, a single shop is used as is; with several shops null is returned.
            return _dyShops.Count == 1 ? _dyShops[0] : null;
        }
    }
}
