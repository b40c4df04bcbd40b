/*
 * Deletes managed products in batches, sorts and renumbers the shop-grouped product list, and
 * queries products for AI video generation, with progress bars for each. The delete path groups
 * the selected items by shop name. On-sale items are first taken down through SetStatusAsync in
 * chunks of 20, and any that fail are held back. The remaining items are then deleted in chunks of
 * 20, with outcomes counted by ApplyManagedProductActionResults. The _managedProductSortMode field
 * is shared by the sort ComboBox handler and RefreshManagedProductListView. A sort reorders each
 * group's Products list in place, and UpdateManagedProductDisplayIndexes must run afterwards so
 * row numbers follow the new order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using KuaishouUploader.Models;
using KuaishouUploader.Services;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;

namespace KuaishouUploader
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Disables the action buttons for the whole run and re-enables them in finally, even when
        /// an awaited service call throws. The processed counter spans all shops, so progress is
        /// reported against selected.Count as one total.
        /// </summary>
        private async Task ExecuteManagedProductDeleteAsync(List<KuaishouProductItem> selected)
        {
            SetManagedProductActionButtons(false);
            var shops = _accountService.GetAllShops();
            int success = 0;
            int failed = 0;
            var messages = new List<string>();
            int processed = 0;
            UpdateManagedProductOperationProgress(0, selected.Count);
            ManagedProductResultText.Text = $"正在批量删除: 0/{selected.Count}";

            try
            {
                // All products of a shop share one shop object for the service calls, so work is
                // done per shop-name group.
                foreach (var shopGroup in selected.GroupBy(x => x.ShopName))
                {
                    var shop = shops.FirstOrDefault(s => s.ShopName == shopGroup.Key);
                    var products = shopGroup.ToList();
                    // If no shop with this name exists in the account service, every product in
                    // the group is counted as both failed and processed at once, and the loop
                    // moves on.
                    if (shop == null)
                    {
                        failed += products.Count;
                        processed += products.Count;
                        UpdateManagedProductOperationProgress(processed, selected.Count);
                        messages.Add($"{shopGroup.Key}: 未找到店铺");
                        continue;
                    }

                    // Only items flagged on sale need taking down before deletion. For example, if
                    // 25 of 40 selected items are on sale, they go out in chunks of 20 and 5.
                    var onSaleProducts = products
                        .Where(x => x.IsOnSale)
                        .ToList();
                    var failedDownShelfIds = new HashSet<string>();

                    foreach (var chunk in onSaleProducts.Chunk(20))
                    {
                        var batch = chunk.ToList();
                        ManagedProductStatusText.Text = $"正在先下架 {shop.ShopName}: {batch.Count} 个待删除商品，进度 {processed}/{selected.Count}";
                        // The status value 0 is what the take-down step sends for every item in
                        // the batch.
                        var downResults = await _productManageService.SetStatusAsync(
                            shop,
                            batch.Select(x => x.ItemId),
                            0);
                        // A failed take-down is counted as failed and processed here because the
                        // item is excluded from the delete step below. This keeps it from being
                        // counted twice.
                        foreach (var result in downResults.Where(r => !r.Success))
                        {
                            failedDownShelfIds.Add(result.ItemId);
                            var product = batch.FirstOrDefault(x => x.ItemId == result.ItemId);
                            if (product != null)
                            {
                                product.Message = "下架失败: " + result.Message;
                                failed++;
                                processed++;
                                UpdateManagedProductOperationProgress(processed, selected.Count);
                                messages.Add($"{shop.ShopName} {result.ItemId}: 下架失败 {result.Message}");
                            }
                        }
                    }

                    // The delete candidates are the items that were not on sale plus the on-sale
                    // items whose take-down did not report failure.
                    var deleteCandidates = products
                        .Where(x => !failedDownShelfIds.Contains(x.ItemId))
                        .ToList();

                    foreach (var chunk in deleteCandidates.Chunk(20))
                    {
                        var batch = chunk.ToList();
                        ManagedProductStatusText.Text = $"正在删除 {shop.ShopName}: {processed}/{selected.Count}，本批 {batch.Count} 个";
                        var results = await _productManageService.DeleteAsync(
                            shop,
                            batch.Select(x => x.ItemId));
                        // Success and failure counts are updated by reference inside the helper.
                        // processed then advances by the whole batch, because every item in it has
                        // received an outcome.
                        ApplyManagedProductActionResults(batch, results, "删除", ref success, ref failed, messages);
                        processed += batch.Count;
                        UpdateManagedProductOperationProgress(processed, selected.Count);
                        ManagedProductResultText.Text = $"正在批量删除: {processed}/{selected.Count}";
                    }
                }

                // Forces the bar to 100% at the end, whatever the running count reached.
                UpdateManagedProductOperationProgress(selected.Count, selected.Count);
                ManagedProductStatusText.Text = $"删除结果: 成功 {success}, 失败 {failed}";
                // Only the first 20 per-item messages are shown, which keeps the result text short
                // on large runs.
                ManagedProductResultText.Text = $"批量删除结果: 成功 {success}, 失败 {failed}\n{string.Join("\n", messages.Take(20))}";
                // Re-queries the list only when at least one item was deleted, so the removed rows
                // disappear.
                if (success > 0)
                {
                    await QueryManagedProductsForSelectedShopsAsync();
                }
            }
            finally
            {
                SetManagedProductActionButtons(true);
            }
        }

        /// <summary>
        /// Converts a count into a percentage clamped to 0–100. For example, 7 of 20 gives 35 and
        /// is shown as "35%". A total of 0 shows 0 and avoids a division by zero.
        /// </summary>
        private void UpdateManagedProductOperationProgress(int processed, int total)
        {
            var percent = total > 0
                ? Math.Clamp(processed * 100d / total, 0, 100)
                : 0;
            ManagedProductQueryProgressBar.Value = percent;
            ManagedProductQueryProgressText.Text = $"{percent:0}%";
        }

        /// <summary>
        /// Matches each product to its result by ItemId. A product with no matching result counts
        /// as a failure and gets the action name plus the failure suffix as its message. On
        /// success, IsSelected is cleared, so the item drops out of GetSelectedManagedProducts.
        /// </summary>
        private static void ApplyManagedProductActionResults(
            List<KuaishouProductItem> products,
            List<KuaishouProductActionResult> results,
            string actionName,
            ref int success,
            ref int failed,
            List<string> messages)
        {
            foreach (var product in products)
            {
                var result = results.FirstOrDefault(r => r.ItemId == product.ItemId);
                if (result?.Success == true)
                {
                    success++;
                    product.IsSelected = false;
                    product.Message = actionName + "成功";
                    messages.Add($"{product.ShopName} {product.ItemId}: 成功");
                }
                else
                {
                    failed++;
                    product.Message = result == null ? actionName + "失败" : result.Message;
                    messages.Add($"{product.ShopName} {product.ItemId}: 失败 {product.Message}");
                }
            }
        }

        /// <summary>
        /// Reads the query form into options. On failure it returns false with a user-facing error,
        /// and options stays as an empty default instance.
        /// </summary>
        private bool TryBuildManagedProductOptions(out KuaishouProductQueryOptions options, out string error)
        {
            options = new KuaishouProductQueryOptions();
            error = "";

            // ON_SALE is used unless the selected ComboBoxItem carries a string Tag.
            var statusFilter = "ON_SALE";
            if (ManagedProductStatusBox.SelectedItem is ComboBoxItem statusItem && statusItem.Tag is string tag)
            {
                statusFilter = tag;
            }

            // Empty or non-numeric text fails, and so do negative numbers. Zero is accepted and,
            // per the message, means no limit.
            if (!int.TryParse((ManagedProductMaxFetchBox.Text ?? "").Trim(), out int maxFetchCount) || maxFetchCount < 0)
            {
                error = "最大拉取数必须大于等于 0，0 表示不限制";
                return false;
            }

            DateTime? createdStart = ManagedProductStartDatePicker.SelectedDate?.Date;
            // The end date is stretched to the last second of its day so that the whole day is
            // included. Picking the 5th gives 23:59:59 on the 5th.
            DateTime? createdEnd = ManagedProductEndDatePicker.SelectedDate?.Date.AddDays(1).AddSeconds(-1);
            // A date range needs both ends; setting only one of them is rejected.
            if (createdStart.HasValue != createdEnd.HasValue)
            {
                error = "按创建时间筛选时需要同时填写开始和结束";
                return false;
            }

            // Picking the same day for start and end passes this check, because the end has been
            // moved to the end of that day.
            if (createdStart.HasValue && createdEnd.HasValue && createdStart.Value > createdEnd.Value)
            {
                error = "开始时间不能晚于结束时间";
                return false;
            }

            options = new KuaishouProductQueryOptions
            {
                StatusFilter = statusFilter,
                Keyword = (ManagedProductSearchBox.Text ?? "").Trim(),
                CreatedStart = createdStart,
                CreatedEnd = createdEnd,
                MaxFetchCount = maxFetchCount,
                IncludeImages = false
            };
            return true;
        }

        /// <summary>
        /// Gives each shop an equal slice of 100%: finished shops count in full, plus the loaded
        /// fraction of the current shop. For example, with 3 shops, 1 finished and 20 of 40 loaded,
        /// the result is 33.33 + 16.67 = 50%.
        /// </summary>
        private void UpdateManagedProductQueryProgress(int loaded, int total, int completedShopCount, int shopCount)
        {
            double shopShare = shopCount <= 0 ? 100 : 100.0 / shopCount;
            double currentShopPercent = total > 0
                ? Math.Clamp(loaded / (double)total, 0, 1)
                : 0;
            double totalPercent = Math.Clamp((completedShopCount * shopShare) + (currentShopPercent * shopShare), 0, 100);
            ManagedProductQueryProgressBar.Value = totalPercent;
            ManagedProductQueryProgressText.Text = $"{totalPercent:0}%";
        }

        /// <summary>
        /// Returns an empty list if the view does not exist yet or its ItemsSource is not a
        /// sequence of groups. The returned list is new, but it holds the same group objects that
        /// are on screen.
        /// </summary>
        private List<KuaishouProductShopGroup> GetDisplayedManagedProductGroups()
        {
            if (ManagedProductListView == null)
            {
                return new List<KuaishouProductShopGroup>();
            }

            return ManagedProductListView.ItemsSource as IEnumerable<KuaishouProductShopGroup> is { } groups
                ? groups.ToList()
                : new List<KuaishouProductShopGroup>();
        }

        private List<KuaishouProductItem> GetDisplayedManagedProductsInOrder()
        {
            return GetDisplayedManagedProductGroups()
                .SelectMany(group => group.Products)
                .ToList();
        }

        /// <summary>
        /// Selection state lives on each displayed item's IsSelected flag, and items come back in
        /// display order.
        /// </summary>
        private List<KuaishouProductItem> GetSelectedManagedProducts()
        {
            return GetDisplayedManagedProductGroups()
                .SelectMany(group => group.Products)
                .Where(product => product.IsSelected)
                .ToList();
        }

        /// <summary>
        /// Re-applies the current sort mode before renumbering, so a freshly loaded list keeps the
        /// chosen order.
        /// </summary>
        private void RefreshManagedProductListView(List<KuaishouProductShopGroup> groups)
        {
            if (ManagedProductListView == null)
            {
                return;
            }

            ApplyManagedProductSort(groups);
            UpdateManagedProductDisplayIndexes(groups);
            // The sort reorders the groups' lists in place; the rows are rebuilt to show it.
            ManagedProductListView.Items.Refresh();
        }

        /// <summary>
        /// Returns without effect while the list view or status text is still null. The same
        /// happens if the sender is not a ComboBox with a ComboBoxItem selected.
        /// </summary>
        private void ManagedProductSort_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ManagedProductListView == null || ManagedProductStatusText == null)
            {
                return;
            }

            if (sender is not ComboBox combo ||
                combo.SelectedItem is not ComboBoxItem item)
            {
                return;
            }

            // An item without a Tag falls back to DEFAULT.
            _managedProductSortMode = item.Tag?.ToString() ?? "DEFAULT";
            var groups = GetDisplayedManagedProductGroups();
            ApplyManagedProductSort(groups);
            UpdateManagedProductDisplayIndexes(groups);
            ManagedProductListView.Items.Refresh();
            ManagedProductStatusText.Text = _managedProductSortMode == "DEFAULT"
                ? "已恢复默认顺序"
                : $"已按{item.Content}排序";
        }

        /// <summary>
        /// Sorts each shop group on its own, so products never move between shops. Ties are broken
        /// by ItemId, which makes the order repeatable. For DEFAULT, the method returns before
        /// touching any list.
        /// </summary>
        private void ApplyManagedProductSort(List<KuaishouProductShopGroup> groups)
        {
            if (_managedProductSortMode == "DEFAULT")
            {
                return;
            }

            foreach (var group in groups)
            {
                IEnumerable<KuaishouProductItem> sorted = group.Products;
                switch (_managedProductSortMode)
                {
                    case "PRICE_ASC":
                        sorted = group.Products.OrderBy(GetManagedProductPrice).ThenBy(x => x.ItemId);
                        break;
                    case "PRICE_DESC":
                        sorted = group.Products.OrderByDescending(GetManagedProductPrice).ThenBy(x => x.ItemId);
                        break;
                    case "TIME_ASC":
                        sorted = group.Products.OrderBy(GetManagedProductCreateTime).ThenBy(x => x.ItemId);
                        break;
                    case "TIME_DESC":
                        sorted = group.Products.OrderByDescending(GetManagedProductCreateTime).ThenBy(x => x.ItemId);
                        break;
                }

                // The sorted sequence is a lazy query over group.Products, so it must be copied
                // out before Clear. Clearing first would leave nothing to add back.
                var ordered = sorted.ToList();
                group.Products.Clear();
                foreach (var product in ordered)
                {
                    group.Products.Add(product);
                }
            }
        }

        /// <summary>
        /// Keeps only digits, '.' and '-' from the price text, so "¥12.50" parses as 12.50. Text
        /// that cannot be parsed, including empty text, becomes decimal.MaxValue. Such items sort
        /// last in ascending order and first in descending order.
        /// </summary>
        private static decimal GetManagedProductPrice(KuaishouProductItem product)
        {
            var text = new string((product.PriceText ?? "").Where(c => char.IsDigit(c) || c == '.' || c == '-').ToArray());
            return decimal.TryParse(text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var value)
                ? value
                : decimal.MaxValue;
        }

        /// <summary>
        /// Parses with the current culture. Unparseable or missing times become DateTime.MinValue,
        /// so those items sort first by oldest and last by newest.
        /// </summary>
        private static DateTime GetManagedProductCreateTime(KuaishouProductItem product)
        {
            return DateTime.TryParse(product.CreateTime, System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.None, out var value)
                ? value
                : DateTime.MinValue;
        }

        /// <summary>
        /// Numbering runs on across groups rather than restarting per shop. Groups of 3 and 2 items
        /// get numbers 1–3 and 4–5.
        /// </summary>
        private static void UpdateManagedProductDisplayIndexes(IEnumerable<KuaishouProductShopGroup> groups)
        {
            int index = 1;
            foreach (var product in groups.SelectMany(group => group.Products))
            {
                product.DisplayIndex = index++;
            }
        }

        /// <summary>
        /// All four managed-product buttons are toggled together, so no second action can start
        /// while one is running.
        /// </summary>
        private void SetManagedProductActionButtons(bool enabled)
        {
            QueryManagedProductBtn.IsEnabled = enabled;
            UpShelfManagedProductBtn.IsEnabled = enabled;
            DownShelfManagedProductBtn.IsEnabled = enabled;
            DeleteManagedProductBtn.IsEnabled = enabled;
        }

        /// <summary>
        /// Validates the shop selection and the fetch limit before touching the UI. It then queries
        /// each selected shop in turn, filling that shop's group as pages arrive.
        /// </summary>
        private async void QueryAiVideoProducts_Click(object sender, RoutedEventArgs e)
        {
            var shops = _accountService.GetSelectedShops();
            if (shops.Count == 0)
            {
                MessageBox.Show("请先选择要查询商品的店铺", "AI视频", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!int.TryParse((AiVideoMaxFetchBox.Text ?? "").Trim(), out int maxFetchCount) || maxFetchCount < 0)
            {
                MessageBox.Show("最大拉取数必须大于等于 0，0 表示不限制", "AI视频", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            SetAiVideoButtons(false, false);
            AiVideoProgressBar.Value = 0;
            AiVideoProgressText.Text = "0%";
            AiVideoStatusText.Text = $"正在查询 0 / {shops.Count}";
            AiVideoResultText.Text = "正在读取可生成 AI 视频的商品";
            _logService.Info($"[AI视频] 开始查询商品: 店铺 {shops.Count} 个{(string.IsNullOrWhiteSpace(AiVideoSearchBox.Text) ? "" : "，关键词 " + AiVideoSearchBox.Text.Trim())}");
            // One empty placeholder group is shown for every shop before any query starts, so the
            // user sees all shops waiting.
            var groups = shops.Select(shop => new KuaishouAiVideoShopGroup
            {
                ShopName = shop.ShopName,
                Summary = "等待读取",
                Products = new List<KuaishouAiVideoProductItem>()
            }).ToList();
            AiVideoProductListView.ItemsSource = groups;
            UpdateAiVideoSelectedCount();

            int success = 0;
            int failed = 0;
            try
            {
                for (int i = 0; i < shops.Count; i++)
                {
                    var shop = shops[i];
                    var group = groups.First(g => g.ShopName == shop.ShopName);
                    // A fresh set per shop drops items that arrive again in later progress
                    // reports.
                    var seenIds = new HashSet<string>();
                    AiVideoStatusText.Text = $"正在查询 {shop.ShopName} ({i + 1}/{shops.Count})";
                    UpdateAiVideoProgress(0, 1, i, shops.Count);
                    // Progress<T> posts its callback to the synchronization context captured here,
                    // so the callback can update controls and the shop's group directly.
                    var progress = new Progress<KuaishouAiVideoQueryProgress>(p =>
                    {
                        foreach (var product in p.NewProducts)
                        {
                            if (!seenIds.Add(product.ItemId))
                            {
                                continue;
                            }

                            TrackAiVideoProductSelection(product);
                            group.Products.Add(product);
                        }

                        group.Summary = $"已读取 {group.Products.Count} 个";
                        RefreshAiVideoProductListView(groups);
                        // With no fetch limit, the total is estimated as loaded + 50. The shop's
                        // share keeps moving but stays below full until the query returns: 120
                        // loaded gives 120/170, about 71% of that share.
                        int estimatedTotal = maxFetchCount > 0
                            ? maxFetchCount
                            : group.Products.Count + 50;
                        UpdateAiVideoProgress(group.Products.Count, estimatedTotal, i, shops.Count);
                        AiVideoStatusText.Text = $"正在读取 {shop.ShopName}: 第 {p.PageNum} 页，已读取 {group.Products.Count} 个";
                    });

                    var (products, summary) = await _aiVideoService.QueryProductsAsync(
                        shop,
                        AiVideoSearchBox.Text.Trim(),
                        maxFetchCount,
                        progress);
                    // A shop counts as successful only when the returned summary equals the
                    // success text exactly.
                    bool ok = summary == "查询成功";
                    if (ok)
                    {
                        success++;
                    }
                    else
                    {
                        failed++;
                    }

                    // The final product list is used only if no progress report delivered any
                    // products. Otherwise the list built from the reports is kept.
                    if (group.Products.Count == 0 && products.Count > 0)
                    {
                        foreach (var product in products)
                        {
                            TrackAiVideoProductSelection(product);
                        }

                        group.Products = products;
                    }

                    group.Summary = ok
                        ? $"显示 {group.Products.Count} 个"
                        : summary;
                    RefreshAiVideoProductListView(groups);
                    // Marks this shop's share as complete before moving to the next shop.
                    UpdateAiVideoProgress(1, 1, i + 1, shops.Count);
                    if (ok)
                    {
                        _logService.Success($"[AI视频] {shop.ShopName}: 查询到 {group.Products.Count} 个商品");
                    }
                    else
                    {
                        _logService.Error($"[AI视频] {shop.ShopName}: 查询失败 {summary}");
                    }
                }

                AiVideoStatusText.Text = $"查询完成: 成功 {success}, 失败 {failed}";
                AiVideoResultText.Text = $"查询结果: 成功 {success}, 失败 {failed}";
                AiVideoProgressBar.Value = 100;
                AiVideoProgressText.Text = "100%";
                UpdateAiVideoSelectedCount();
            }
            finally
            {
                // Runs in finally, so the buttons come back even if a shop query throws.
                SetAiVideoButtons(true, false);
            }
        }
    }
}
