/*
 * Handles the log, coupon and product-management pages of the main window: it copies log text to
 * the clipboard, creates, lists and ends coupons across the shops the account service reports as
 * selected, and selects products, sets date filters and previews images. Coupon and product lists
 * are shown as per-shop groups bound to list views. The selection handlers read those groups back
 * from ItemsSource, change IsSelected on the items in place and rebind the list so the view
 * redraws. Coupon creation and batch ending both finish by re-querying the selected shops, so the
 * grouped list is rebuilt after a change. Long loops disable their buttons and turn them back on
 * in finally blocks, so an exception from a service call still re-enables them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using KuaishouUploader.Models;
using KuaishouUploader.Services;

namespace KuaishouUploader;

public partial class MainWindow : Window
{
    #region 日志页面

    /// <summary>
    /// Builds the whole log text, or only error and warning entries when errorsOnly is true, and
    /// copies it; if the text is blank a dialog says so and nothing is copied.
    /// </summary>
    private void CopyLogsToClipboard(bool errorsOnly)
    {
        var text = _logService.BuildText(null, errorsOnly);
        if (string.IsNullOrWhiteSpace(text))
        {
            MessageBox.Show(
                errorsOnly ? "当前没有错误或警告日志。" : "当前没有日志可复制。",
                "运行日志", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            SetClipboardText(text);
            // The count is of newline characters, so it equals the number of entries only when
            // each entry ends with one; three lines each ending in \n give 3, but a last line
            // without \n is not counted.
            var count = text.Count(c => c == '\n');
            StatusBarText.Text = $"已复制{(errorsOnly ? "错误/警告" : "全部")}日志 {count} 条到剪贴板";
        }
        catch (Exception ex)
        {
            // Reached once SetClipboardText has used up its retries and let the last exception
            // through.
            MessageBox.Show(
                "复制日志失败：" + ex.Message + "\n可改用「打开日志文件夹」直接取文件。",
                "运行日志", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Makes retries + 1 attempts in all: with the default of 4 that is five attempts with an 80 ms
    /// pause after each of the first four, about 320 ms of waiting at most. The exception filter is
    /// false on the final attempt, so that attempt's exception reaches the caller.
    /// </summary>
    private static void SetClipboardText(string text, int retries = 4)
    {
        // Clipboard.SetText 偶发 COMException（剪贴板被其它程序短暂占用），重试几次再放弃
        for (var i = 0; i <= retries; i++)
        {
            try
            {
                Clipboard.SetText(text);
                return;
            }
            catch (Exception) when (i < retries)
            {
                // Thread.Sleep blocks the calling thread, which for the click handler above is the
                // UI thread, during each pause.
                System.Threading.Thread.Sleep(80);
            }
        }
    }

    #endregion

    #region 优惠券页面

    /// <summary>
    /// Validates the form before anything else, then creates the coupon on each selected shop in
    /// turn. Each call is awaited, so the progress text advances shop by shop, and a failed result
    /// for one shop does not stop the others.
    /// </summary>
    private async void CreateCoupon_Click(object sender, RoutedEventArgs e)
    {
        var shops = _accountService.GetSelectedShops();
        if (shops.Count == 0)
        {
            MessageBox.Show("请先选择要创建优惠券的店铺", "创建优惠券");
            return;
        }

        if (!TryBuildCouponOptions(out var options, out var error))
        {
            MessageBox.Show(error, "创建优惠券", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Keeps a second click from starting an overlapping run while the awaits hand control back
        // to the UI; the finally block turns the button back on.
        CreateCouponBtn.IsEnabled = false;
        CouponResultText.Text = $"正在创建优惠券: 0 / {shops.Count}";
        _logService.Info($"开始创建优惠券: {options.CouponName}，店铺 {shops.Count} 个，门槛 {options.Threshold} 减 {options.Amount}");
        var success = 0;
        var failed = 0;
        var messages = new List<string>();

        try
        {
            for (var i = 0; i < shops.Count; i++)
            {
                var shop = shops[i];
                CouponResultText.Text = $"正在创建: {shop.ShopName} ({i + 1}/{shops.Count})";
                var result = await _couponService.CreateCouponAsync(shop, options);
                if (result.Success)
                {
                    success++;
                    var line = shop.ShopName + ": 成功 " + result.CouponId;
                    messages.Add(line);
                    _logService.Success("[优惠券] " + line);
                }
                else
                {
                    failed++;
                    var line = shop.ShopName + ": 失败 " + result.Message;
                    messages.Add(line);
                    _logService.Error("[优惠券] " + line);
                }
            }

            CouponResultText.Text = $"结果: 成功 {success}, 失败 {failed}\n{string.Join("\n", messages)}";

            // Skips the refresh when every shop failed. The query reuses the selected shops and
            // the current search box and status filter.
            if (success > 0)
                await QueryCouponsForSelectedShopsAsync();
        }
        finally
        {
            CreateCouponBtn.IsEnabled = true;
        }
    }

    private async void QueryCoupons_Click(object sender, RoutedEventArgs e)
    {
        await QueryCouponsForSelectedShopsAsync();
    }

    /// <summary>
    /// Gathers the ticked coupons from the displayed groups and sends only those whose CanEnd is
    /// true. Each coupon's shop is found by name among all shops, not only the selected ones.
    /// </summary>
    private async void EndSelectedCoupons_Click(object sender, RoutedEventArgs e)
    {
        var groups = GetDisplayedCouponGroups();
        var selected = groups
            .SelectMany(group => group.Coupons)
            .Where(coupon => coupon.IsSelected)
            .ToList();

        // 只把可结束（进行中）的券发到服务端，已结束的不会被重复结束。
        var selectedCoupons = selected.Where(coupon => coupon.CanEnd).ToList();
        // Separates "something ticked but nothing endable" from "nothing ticked at all", which
        // falls through to the check below; 3 ticked with 0 endable shows this warning, while 0
        // ticked shows the next one.
        if (selected.Count > 0 && selectedCoupons.Count == 0)
        {
            MessageBox.Show(
                "选中的优惠券都不是进行中状态，不能结束",
                "结束优惠券", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // 提前算好会被跳过的非进行中券，在确认弹窗里说明
        var endedCount = selected.Count - selectedCoupons.Count;

        if (selectedCoupons.Count == 0)
        {
            MessageBox.Show(
                "请先勾选要结束的优惠券",
                "结束优惠券", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Shops are counted by distinct ShopName among the coupons to be ended, and that number
        // appears in the confirmation dialog.
        var shopCount = selectedCoupons.Select(c => c.ShopName).Distinct().Count();
        var endedHint = endedCount > 0 ? $"\n已跳过 {endedCount} 张非进行中优惠券" : "";
        if (MessageBox.Show(
            $"确认结束选中的 {selectedCoupons.Count} 张进行中优惠券？\n涉及店铺：{shopCount} 个{endedHint}",
            "批量结束优惠券", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        EndSelectedCouponsBtn.IsEnabled = false;
        QueryCouponBtn.IsEnabled = false;
        _logService.Info($"[优惠券] 开始批量结束优惠券: {selectedCoupons.Count} 张，店铺 {shopCount} 个");

        var shops = _accountService.GetAllShops();
        var success = 0;
        var failed = 0;
        var messages = new List<string>();

        try
        {
            for (var i = 0; i < selectedCoupons.Count; i++)
            {
                var coupon = selectedCoupons[i];
                CouponListStatusText.Text = $"正在结束 {i + 1}/{selectedCoupons.Count}: {coupon.ShopName}";

                // Matching is by ShopName with the first hit taken, so two shops sharing a name
                // both resolve to the first one.
                var shop = shops.FirstOrDefault(s => s.ShopName == coupon.ShopName);
                if (shop == null)
                {
                    failed++;
                    var line = coupon.ShopName + ": 未找到店铺";
                    messages.Add(line);
                    _logService.Error("[优惠券] " + line);
                    continue;
                }

                // Each coupon is ended with its own awaited call; a failure is recorded and the
                // loop moves on to the next coupon.
                var result = await _couponService.EndCouponAsync(shop, coupon.CouponId);
                if (result.Success)
                {
                    success++;
                    // 清掉勾选，避免结束后又被当成可操作
                    coupon.IsSelected = false;
                    var line = coupon.ShopName + ": 成功 " + coupon.CouponId;
                    messages.Add(line);
                    _logService.Success("[优惠券] " + line);
                }
                else
                {
                    failed++;
                    var line = coupon.ShopName + ": 失败 " + result.Message;
                    messages.Add(line);
                    _logService.Error("[优惠券] " + line);
                }
            }

            // The refresh that follows queries the currently selected shops and replaces the whole
            // grouped list, so groups from shops no longer selected leave the view.
            CouponListStatusText.Text = $"结束完成: 成功 {success}, 失败 {failed}";
            CouponResultText.Text = $"批量结束结果: 成功 {success}, 失败 {failed}\n{string.Join("\n", messages)}";

            // 结束后刷新列表
            await QueryCouponsForSelectedShopsAsync();
        }
        finally
        {
            EndSelectedCouponsBtn.IsEnabled = true;
            QueryCouponBtn.IsEnabled = true;
        }
    }

    /// <summary>
    /// Ticks every coupon in every displayed group, including ones whose CanEnd is false; the end
    /// handler filters those out later.
    /// </summary>
    private void SelectAllCoupons_Click(object sender, RoutedEventArgs e)
    {
        var shopGroups = GetDisplayedCouponGroups();
        if (shopGroups.Count == 0)
        {
            CouponListStatusText.Text = "暂无可选优惠券";
            return;
        }

        var selectedCount = 0;
        foreach (var coupon in shopGroups.SelectMany(group => group.Coupons))
        {
            coupon.IsSelected = true;
            selectedCount++;
        }

        RefreshCouponListView(shopGroups);
        CouponListStatusText.Text = $"已选择 {selectedCount} 张优惠券";
    }

    /// <summary>
    /// Flips each coupon's flag and then counts how many are ticked; 5 coupons with 2 ticked give
    /// processed 5 and selected 3.
    /// </summary>
    private void InvertSelectedCoupons_Click(object sender, RoutedEventArgs e)
    {
        var shopGroups = GetDisplayedCouponGroups();
        if (shopGroups.Count == 0)
        {
            CouponListStatusText.Text = "暂无可反选优惠券";
            return;
        }

        var selectedCount = 0;
        var processed = 0;
        foreach (var coupon in shopGroups.SelectMany(group => group.Coupons))
        {
            coupon.IsSelected = !coupon.IsSelected;
            processed++;
            if (coupon.IsSelected)
                selectedCount++;
        }

        RefreshCouponListView(shopGroups);
        CouponListStatusText.Text = $"已反选 {processed} 张优惠券，当前选择 {selectedCount} 张";
    }

    /// <summary>
    /// Unlike select-all and invert, this does not stop on an empty list; with no groups the count
    /// stays 0 and the "nothing selected" text is shown.
    /// </summary>
    private void ClearSelectedCoupons_Click(object sender, RoutedEventArgs e)
    {
        var shopGroups = GetDisplayedCouponGroups();
        var selectedCount = 0;
        foreach (var coupon in shopGroups.SelectMany(group => group.Coupons))
        {
            if (coupon.IsSelected)
                selectedCount++;
            coupon.IsSelected = false;
        }

        RefreshCouponListView(shopGroups);
        CouponListStatusText.Text = selectedCount > 0
            ? $"已取消选择 {selectedCount} 张优惠券"
            : "当前没有选中的优惠券";
    }

    /// <summary>
    /// ToList makes a new list that holds the same group objects, so flag changes made through it
    /// reach the items on screen. An ItemsSource that is null or is not a sequence of
    /// CouponShopGroup gives an empty list.
    /// </summary>
    private List<CouponShopGroup> GetDisplayedCouponGroups()
    {
        return CouponListView.ItemsSource as IEnumerable<CouponShopGroup> is { } source
            ? source.ToList()
            : new List<CouponShopGroup>();
    }

    /// <summary>
    /// Assigning the same list object again would not count as a property change, so clearing it
    /// first makes the view regenerate its items and show the updated IsSelected values.
    /// </summary>
    private void RefreshCouponListView(List<CouponShopGroup> groups)
    {
        CouponListView.ItemsSource = null;
        CouponListView.ItemsSource = groups;
    }

    /// <summary>
    /// Queries up to 50 coupons, page 1, for each selected shop in turn. It builds one group per
    /// shop whether or not the query succeeded, so a failed shop still appears, with its message as
    /// the summary.
    /// </summary>
    private async Task QueryCouponsForSelectedShopsAsync()
    {
        var shops = _accountService.GetSelectedShops();
        if (shops.Count == 0)
        {
            MessageBox.Show("请先选择要查询优惠券的店铺", "查询优惠券", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        QueryCouponBtn.IsEnabled = false;
        var keyword = (CouponSearchBox.Text ?? "").Trim();
        // Index 1 of the status filter means all coupons; any other index, including -1 when
        // nothing is chosen, asks for active coupons only.
        var activeOnly = CouponStatusFilterBox.SelectedIndex != 1;
        var scopeText = activeOnly ? "已生效" : "全部";
        CouponListStatusText.Text = $"正在查询 0 / {shops.Count}";
        _logService.Info($"开始查询优惠券: 店铺 {shops.Count} 个，范围 {scopeText}{(string.IsNullOrWhiteSpace(keyword) ? "" : "，关键词 " + keyword)}");
        var groups = new List<CouponShopGroup>();
        var success = 0;
        var failed = 0;

        try
        {
            for (var i = 0; i < shops.Count; i++)
            {
                var shop = shops[i];
                CouponListStatusText.Text = $"正在查询 {shop.ShopName} ({i + 1}/{shops.Count})";
                var (coupons, total, message) = await _couponService.QueryCouponsAsync(shop, keyword, 50, 1, activeOnly);
                // Success is judged by the exact message text returned, not by a flag; any other
                // text counts as a failure and becomes the group summary.
                var ok = message == "查询成功";
                if (ok) success++; else failed++;
                groups.Add(new CouponShopGroup
                {
                    ShopName = shop.ShopName,
                    Summary = ok ? $"共 {total} 张，显示 {coupons.Count} 张" : message,
                    Coupons = coupons
                });
                if (ok)
                    _logService.Success($"[优惠券] {shop.ShopName}: 查询到 {coupons.Count}/{total} 张");
                else
                    _logService.Error("[优惠券] " + shop.ShopName + ": 查询失败 " + message);
            }

            // The groups are bound only after every shop has been queried, so the old groups stay
            // on screen during the loop. If a call throws, this line is skipped and the old list
            // remains.
            CouponListView.ItemsSource = groups;
            CouponListStatusText.Text = $"结果: 成功 {success}, 失败 {failed}";
        }
        finally
        {
            QueryCouponBtn.IsEnabled = true;
        }
    }

    /// <summary>
    /// Reads the coupon form and checks its fields in order, stopping at the first error. On
    /// failure, options holds an empty object and error holds the message to show.
    /// </summary>
    private bool TryBuildCouponOptions(out CouponCreateOptions options, out string error)
    {
        options = new CouponCreateOptions();
        error = "";

        var name = (CouponNameBox.Text ?? "").Trim();
        if (string.IsNullOrWhiteSpace(name))
            name = "自动券" + DateTime.Now.ToString("HHmmss");
        if (name.Length > 20)
        {
            error = "券名称不能超过 20 个字符";
            return false;
        }

        if (!TryParsePositiveDecimal(CouponThresholdBox.Text, out var threshold))
        {
            error = "请填写有效的使用门槛";
            return false;
        }
        if (!TryParsePositiveDecimal(CouponAmountBox.Text, out var amount))
        {
            error = "请填写有效的优惠金额";
            return false;
        }
        // Amount must be more than 1% of the threshold: with a threshold of 100, an amount of 1
        // fails (1 <= 1.00) while 1.01 passes. Amount is not compared with the threshold itself.
        if (amount <= threshold * 0.01m)
        {
            error = "优惠金额必须大于使用门槛的 1%";
            return false;
        }

        // int.TryParse fails on blank, fractional or out-of-range text, so in each of these checks
        // bad text and a value below 1 get the same message.
        if (!int.TryParse(CouponStockBox.Text, out var stock) || stock < 1)
        {
            error = "发行数量必须大于 0";
            return false;
        }
        if (!int.TryParse(CouponValidDaysBox.Text, out var validDays) || validDays < 1)
        {
            error = "有效天数必须大于 0";
            return false;
        }
        if (!int.TryParse(CouponReceiveLimitBox.Text, out var receivePerLimit) || receivePerLimit < 1)
        {
            error = "每人限领数量必须大于 0";
            return false;
        }

        options = new CouponCreateOptions
        {
            CouponName = name,
            Threshold = threshold,
            Amount = amount,
            Stock = stock,
            ValidDays = validDays,
            ReceivePerLimit = receivePerLimit
        };
        return true;
    }

    /// <summary>
    /// Trims the text and parses it with the current culture's number format; null counts as blank,
    /// and zero and negative values are rejected.
    /// </summary>
    private static bool TryParsePositiveDecimal(string? text, out decimal value)
    {
        return decimal.TryParse((text ?? "").Trim(), out value) && value > 0;
    }

    #endregion

    #region 商品管理页面

    private async void QueryManagedProducts_Click(object sender, RoutedEventArgs e)
    {
        await QueryManagedProductsForSelectedShopsAsync();
    }

    /// <summary>
    /// Uses the same select-in-place and rebind steps as the coupon page, applied to the Products
    /// of each displayed group.
    /// </summary>
    private void SelectAllManagedProducts_Click(object sender, RoutedEventArgs e)
    {
        var shopGroups = GetDisplayedManagedProductGroups();
        if (shopGroups.Count == 0)
        {
            ManagedProductStatusText.Text = "暂无可选商品";
            return;
        }

        var selectedCount = 0;
        foreach (var product in shopGroups.SelectMany(group => group.Products))
        {
            product.IsSelected = true;
            selectedCount++;
        }

        RefreshManagedProductListView(shopGroups);
        ManagedProductStatusText.Text = $"已选择 {selectedCount} 个商品";
    }

    private void ClearSelectedManagedProducts_Click(object sender, RoutedEventArgs e)
    {
        var shopGroups = GetDisplayedManagedProductGroups();
        var selectedCount = 0;
        foreach (var product in shopGroups.SelectMany(group => group.Products))
        {
            if (product.IsSelected)
                selectedCount++;
            product.IsSelected = false;
        }

        RefreshManagedProductListView(shopGroups);
        ManagedProductStatusText.Text = selectedCount > 0
            ? $"已取消选择 {selectedCount} 个商品"
            : "当前没有选中的商品";
    }

    private void InvertSelectedManagedProducts_Click(object sender, RoutedEventArgs e)
    {
        var shopGroups = GetDisplayedManagedProductGroups();
        if (shopGroups.Count == 0)
        {
            ManagedProductStatusText.Text = "暂无可反选商品";
            return;
        }

        var selectedCount = 0;
        var processed = 0;
        foreach (var product in shopGroups.SelectMany(group => group.Products))
        {
            product.IsSelected = !product.IsSelected;
            processed++;
            if (product.IsSelected)
                selectedCount++;
        }

        RefreshManagedProductListView(shopGroups);
        ManagedProductStatusText.Text = $"已反选 {processed} 个商品，当前选择 {selectedCount} 个";
    }

    private void ManagedProductDateToday_Click(object sender, RoutedEventArgs e)
    {
        SetManagedProductDateRange(DateTime.Today, DateTime.Today);
    }

    private void ManagedProductDateYesterday_Click(object sender, RoutedEventArgs e)
    {
        var yesterday = DateTime.Today.AddDays(-1);
        SetManagedProductDateRange(yesterday, yesterday);
    }

    /// <summary>
    /// The range includes today, so going back six days covers seven calendar days; on the 10th it
    /// runs from the 4th to the 10th.
    /// </summary>
    private void ManagedProductDateLast7_Click(object sender, RoutedEventArgs e)
    {
        SetManagedProductDateRange(DateTime.Today.AddDays(-6), DateTime.Today);
    }

    private void ManagedProductDateLast30_Click(object sender, RoutedEventArgs e)
    {
        // Going back 29 days plus today gives thirty calendar days.
        SetManagedProductDateRange(DateTime.Today.AddDays(-29), DateTime.Today);
    }

    private void ManagedProductDateClear_Click(object sender, RoutedEventArgs e)
    {
        ManagedProductStartDatePicker.SelectedDate = null;
        ManagedProductEndDatePicker.SelectedDate = null;
        ManagedProductStatusText.Text = "已清空创建时间筛选";
    }

    /// <summary>
    /// Only the two pickers and the status text change here; no query is started.
    /// </summary>
    private void SetManagedProductDateRange(DateTime start, DateTime end)
    {
        ManagedProductStartDatePicker.SelectedDate = start.Date;
        ManagedProductEndDatePicker.SelectedDate = end.Date;
        ManagedProductStatusText.Text = $"已选择创建时间: {start:yyyy-MM-dd} 到 {end:yyyy-MM-dd}";
    }

    /// <summary>
    /// Responds to a click on an element whose DataContext is a product. When the product has no
    /// main image, it fetches one through the shop with the same name and stores it on the product,
    /// so later clicks need no fetch.
    /// </summary>
    private async void OpenManagedProductImage_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: KuaishouProductItem product })
            return;

        var mainImage = (product.MainImage ?? "").Trim();
        if (string.IsNullOrWhiteSpace(mainImage))
        {
            // If no shop has this name, nothing is fetched and the "no image" message follows.
            var shop = _accountService.GetAllShops().FirstOrDefault(x => x.ShopName == product.ShopName);
            if (shop != null)
            {
                ManagedProductStatusText.Text = $"正在加载商品 {product.ItemId} 图片...";
                // Routing is over once the fetch below awaits, so the click is claimed before it.
                e.Handled = true;
                mainImage = await _productManageService.GetMainImageAsync(shop, product.ItemId);
                // A blank result leaves MainImage blank, so the next click on this product fetches
                // again.
                product.MainImage = mainImage;
            }
        }

        if (string.IsNullOrWhiteSpace(mainImage))
        {
            MessageBox.Show("当前商品没有可预览主图", "查看大图", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        ShowImagePreviewWindow(mainImage, product.Title, product.ItemId);
        // The event is marked handled once a preview opens or an image is fetched. On the other
        // early returns it keeps bubbling.
        e.Handled = true;
    }
    #endregion
}
