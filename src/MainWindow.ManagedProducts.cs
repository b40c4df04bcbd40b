/*
 * Loads the listed products of the selected shops and runs bulk shelf changes, deletes and image
 * previews on the ones ticked in the list. The query goes through the shops one at a time and
 * builds one group per shop that returned products. It stamps every product with its shop name,
 * because the bulk actions later group the ticked products by that name and match it back to a
 * shop. Each query or bulk action turns the action buttons off while it runs and back on in a
 * finally block. A bulk change that succeeds for at least one product runs the query again.
 */
using System.Windows;
using KuaishouUploader.Models;
using KuaishouUploader.Views;

namespace KuaishouUploader;

// Listed-product management page (商品管理): query, on/off shelf, delete, main image preview.
public partial class MainWindow
{
    private async Task QueryManagedProductsForSelectedShopsAsync()
    {
        var shops = _accountService.GetSelectedShops();
        if (shops.Count == 0)
        {
            MessageBox.Show("请先选择要查询商品的店铺", "商品管理", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Options are checked before any control changes, so a bad input leaves the page as it
        // was.
        if (!TryBuildManagedProductOptions(out var options, out var error))
        {
            MessageBox.Show(error, "商品管理", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        SetManagedProductActionButtons(false);
        UpdateManagedProductQueryProgress(0, 0, 0, shops.Count);
        ManagedProductStatusText.Text = $"正在查询 0 / {shops.Count}";
        ManagedProductResultText.Text = "";
        _logService.Info($"[商品管理] 开始查询商品: 店铺 {shops.Count} 个{(string.IsNullOrWhiteSpace(options.Keyword) ? "" : "，关键词 " + options.Keyword)}");

        var groups = new List<KuaishouProductShopGroup>();
        var messages = new List<string>();
        int success = 0, failed = 0, totalProducts = 0;
        try
        {
            for (var i = 0; i < shops.Count; i++)
            {
                var shop = shops[i];
                // A for loop's i is one shared variable, and Progress posts its callbacks to run
                // later, so each callback gets its own copy of the shop's index.
                var shopIndex = i;
                ManagedProductStatusText.Text = $"正在查询 {shop.ShopName} ({i + 1}/{shops.Count})";
                // Created on the UI thread, so the callback may touch the controls.
                var progress = new Progress<KuaishouProductQueryProgress>(p =>
                {
                    UpdateManagedProductQueryProgress(p.Loaded, p.Total, shopIndex, shops.Count);
                    ManagedProductStatusText.Text = $"[{shop.ShopName}] 已加载 {p.Loaded}/{p.Total} 个商品";
                });

                try
                {
                    var (products, total, message) = await _productManageService.QueryProductsAsync(shop, options, progress, CancellationToken.None);
                    // An empty list with a message other than success is the shop's failure.
                    var ok = products.Count > 0 || string.IsNullOrWhiteSpace(message) || message == "查询成功";
                    if (ok) success++; else failed++;
                    // The actions find a product's shop by name, so every product carries it.
                    foreach (var product in products)
                        if (string.IsNullOrWhiteSpace(product.ShopName)) product.ShopName = shop.ShopName;
                    // A shop with no products gets no group in the list but still gets a line in
                    // the result text.
                    if (products.Count > 0)
                        groups.Add(new KuaishouProductShopGroup
                        {
                            ShopName = shop.ShopName,
                            Summary = message == "查询成功" ? $"({products.Count}/{total} 个)" : $"({products.Count} 个，查询中断: {message})",
                            Products = products
                        });
                    totalProducts += products.Count;
                    messages.Add(ok ? $"{shop.ShopName}: {products.Count}/{total} 个" : $"{shop.ShopName}: 查询失败 {message}");
                    if (ok)
                        _logService.Success($"[商品管理] {shop.ShopName}: 查询到 {products.Count}/{total} 个商品");
                    else
                        _logService.Error($"[商品管理] {shop.ShopName}: 查询失败 {message}");
                }
                catch (Exception ex)
                {
                    // An exception fails only this shop; the loop moves on to the next one.
                    failed++;
                    messages.Add($"{shop.ShopName}: 查询失败 {ex.Message}");
                    _logService.Error($"[商品管理] {shop.ShopName}: 查询失败 {ex.Message}");
                }
                // Marks the shop finished: Loaded 1 of 1 with i + 1 shops done, whatever the
                // callbacks last reported.
                UpdateManagedProductQueryProgress(1, 1, i + 1, shops.Count);
            }

            // Sorted and numbered before the list is shown.
            RefreshManagedProductListView(groups);
            // Each query replaces the whole list, so products from shops that are no longer
            // selected disappear.
            ManagedProductListView.ItemsSource = groups;
            _lastManagedProductRefreshUtc = DateTime.UtcNow;
            ManagedProductStatusText.Text = $"查询完成: 成功 {success}, 失败 {failed}，共 {totalProducts} 个商品";
            ManagedProductResultText.Text = string.Join("\n", messages);
        }
        finally
        {
            // Runs even when the loop throws, so the buttons are never left turned off.
            SetManagedProductActionButtons(true);
        }
    }

    private async void UpShelfManagedProducts_Click(object sender, RoutedEventArgs e)
    {
        // Status 1 puts products on the shelf; 0 takes them off.
        await ExecuteManagedProductStatusAsync(1, "上架");
    }

    private async void DownShelfManagedProducts_Click(object sender, RoutedEventArgs e)
    {
        await ExecuteManagedProductStatusAsync(0, "下架");
    }

    private async void DeleteManagedProducts_Click(object sender, RoutedEventArgs e)
    {
        var selected = GetSelectedManagedProducts();
        if (selected.Count == 0)
        {
            MessageBox.Show("请先勾选要删除的商品", "删除商品", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Closing the dialog or choosing No cancels without touching anything.
        if (MessageBox.Show($"确认删除选中的 {selected.Count} 个商品？\n在售商品会先下架再删除，删除后不可恢复。",
                "删除商品", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        await ExecuteManagedProductDeleteAsync(selected);
    }

    /// <summary>
    /// Puts the selected products on (status 1) or off (status 0) the shelf, shop by shop in
    /// batches of 20, then queries again when anything changed.
    /// </summary>
    private async Task ExecuteManagedProductStatusAsync(int status, string actionName)
    {
        var selected = GetSelectedManagedProducts();
        if (selected.Count == 0)
        {
            MessageBox.Show($"请先勾选要{actionName}的商品", actionName + "商品", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (MessageBox.Show($"确认{actionName}选中的 {selected.Count} 个商品？", actionName + "商品",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        SetManagedProductActionButtons(false);
        // Products are matched by name against all shops, not just the selected ones, so the
        // ticked products' shops are found even if the selection changed after the query.
        var shops = _accountService.GetAllShops();
        int success = 0, failed = 0, processed = 0;
        var messages = new List<string>();
        UpdateManagedProductOperationProgress(0, selected.Count);
        _logService.Info($"[商品管理] 开始批量{actionName}: {selected.Count} 个商品");
        try
        {
            foreach (var shopGroup in selected.GroupBy(x => x.ShopName))
            {
                // The first shop with that name is used; if none has it, every product in the
                // group fails without a request.
                var shop = shops.FirstOrDefault(s => s.ShopName == shopGroup.Key);
                var products = shopGroup.ToList();
                if (shop == null)
                {
                    failed += products.Count;
                    processed += products.Count;
                    messages.Add($"{shopGroup.Key}: 未找到店铺");
                    UpdateManagedProductOperationProgress(processed, selected.Count);
                    continue;
                }

                // Example: 45 products go out as requests of 20, 20 and 5.
                foreach (var chunk in products.Chunk(20))
                {
                    var batch = chunk.ToList();
                    ManagedProductStatusText.Text = $"正在{actionName} {shop.ShopName}: {processed}/{selected.Count}，本批 {batch.Count} 个";
                    var results = await _productManageService.SetStatusAsync(shop, batch.Select(x => x.ItemId), status);
                    // This call adds to success and failed through ref and appends its per-product
                    // messages.
                    ApplyManagedProductActionResults(batch, results, actionName, ref success, ref failed, messages);
                    processed += batch.Count;
                    UpdateManagedProductOperationProgress(processed, selected.Count);
                }
            }

            // Sets the bar to full even when whole groups were skipped.
            UpdateManagedProductOperationProgress(selected.Count, selected.Count);
            ManagedProductStatusText.Text = $"{actionName}结果: 成功 {success}, 失败 {failed}";
            // Only the first 20 messages are shown; the counts cover every product.
            ManagedProductResultText.Text = $"批量{actionName}结果: 成功 {success}, 失败 {failed}\n{string.Join("\n", messages.Take(20))}";
            _logService.Info($"[商品管理] 批量{actionName}完成: 成功 {success}, 失败 {failed}");
            // The new query turns the buttons off and on by itself, and the outer finally turns
            // them on again afterwards.
            if (success > 0)
                await QueryManagedProductsForSelectedShopsAsync();
        }
        catch (Exception ex)
        {
            // An exception stops the remaining batches, and the counts gathered so far are not
            // shown.
            ManagedProductStatusText.Text = $"{actionName}失败: {ex.Message}";
            _logService.Error($"[商品管理] 批量{actionName}异常: {ex.Message}");
        }
        finally
        {
            SetManagedProductActionButtons(true);
        }
    }

    private void ShowImagePreviewWindow(string imageUrl, string title, string itemId)
    {
        var caption = string.IsNullOrWhiteSpace(title) ? "商品主图" : title;
        // Non-modal, so several previews can stay open; Owner keeps them above the main window.
        new ImagePreviewWindow(imageUrl, $"{caption}（{itemId}）") { Owner = this }.Show();
    }
}
