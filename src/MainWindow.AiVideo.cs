using System.ComponentModel;
using System.Windows;
using KuaishouUploader.Models;

namespace KuaishouUploader;

// AI video page: selection, progress and the create / stop handlers (the query is in MainWindow.ManagedProductDeleteSort.cs).
public partial class MainWindow
{
    private CancellationTokenSource? _aiVideoCts;

    private List<KuaishouAiVideoShopGroup> GetDisplayedAiVideoGroups() =>
        (AiVideoProductListView.ItemsSource as IEnumerable<KuaishouAiVideoShopGroup>)?.ToList()
        ?? new List<KuaishouAiVideoShopGroup>();

    /// <summary>
    /// canStart enables querying, creating and selecting; running enables the stop button.
    /// </summary>
    private void SetAiVideoButtons(bool canStart, bool running)
    {
        QueryAiVideoProductsBtn.IsEnabled = canStart;
        CreateAiVideoBtn.IsEnabled = canStart;
        SelectAllAiVideoProductsBtn.IsEnabled = canStart;
        InvertAiVideoProductsBtn.IsEnabled = canStart;
        ClearAiVideoProductsBtn.IsEnabled = canStart;
        StopAiVideoBtn.IsEnabled = running;
    }

    private void UpdateAiVideoSelectedCount()
    {
        var count = GetDisplayedAiVideoGroups().SelectMany(g => g.Products).Count(p => p.IsSelected);
        AiVideoSelectedCountText.Text = $"(已选 {count} 个)";
    }

    /// <summary>
    /// Each shop gets an equal share of the bar, as on the listed-product page.
    /// </summary>
    private void UpdateAiVideoProgress(int loaded, int total, int shopIndex, int shopCount)
    {
        double shopShare = shopCount <= 0 ? 100 : 100.0 / shopCount;
        double current = total > 0 ? Math.Clamp(loaded / (double)total, 0, 1) : 0;
        double percent = Math.Clamp(shopIndex * shopShare + current * shopShare, 0, 100);
        AiVideoProgressBar.Value = percent;
        AiVideoProgressText.Text = $"{percent:0}%";
    }

    private void TrackAiVideoProductSelection(KuaishouAiVideoProductItem product)
    {
        // Removed before adding, so a product tracked twice still updates the count once.
        product.PropertyChanged -= AiVideoProduct_PropertyChanged;
        product.PropertyChanged += AiVideoProduct_PropertyChanged;
    }

    private void AiVideoProduct_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(KuaishouAiVideoProductItem.IsSelected))
            UpdateAiVideoSelectedCount();
    }

    private void RefreshAiVideoProductListView(List<KuaishouAiVideoShopGroup> groups)
    {
        // The groups hold plain lists that grow while loading, so the view is rebound.
        AiVideoProductListView.ItemsSource = null;
        AiVideoProductListView.ItemsSource = groups;
        UpdateAiVideoSelectedCount();
    }

    private void SelectAllAiVideoProducts_Click(object sender, RoutedEventArgs e)
    {
        foreach (var product in GetDisplayedAiVideoGroups().SelectMany(g => g.Products))
            product.IsSelected = true;
        UpdateAiVideoSelectedCount();
    }

    private void InvertAiVideoProducts_Click(object sender, RoutedEventArgs e)
    {
        foreach (var product in GetDisplayedAiVideoGroups().SelectMany(g => g.Products))
            product.IsSelected = !product.IsSelected;
        UpdateAiVideoSelectedCount();
    }

    private void ClearAiVideoProducts_Click(object sender, RoutedEventArgs e)
    {
        foreach (var product in GetDisplayedAiVideoGroups().SelectMany(g => g.Products))
            product.IsSelected = false;
        UpdateAiVideoSelectedCount();
    }

    private async void CreateAiVideos_Click(object sender, RoutedEventArgs e)
    {
        var work = GetDisplayedAiVideoGroups()
            .SelectMany(g => g.Products.Where(p => p.IsSelected).Select(p => (g.ShopName, Product: p)))
            .ToList();
        if (work.Count == 0)
        {
            MessageBox.Show("请先勾选要生成 AI 视频的商品", "AI视频", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (!int.TryParse((AiVideoIntervalBox.Text ?? "").Trim(), out var intervalSeconds) || intervalSeconds < 0)
        {
            MessageBox.Show("间隔秒数必须大于等于 0", "AI视频", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var autoPublish = AiVideoAutoPublishCheck.IsChecked == true;
        var shops = _accountService.GetAllShops();
        _aiVideoCts = new CancellationTokenSource();
        var ct = _aiVideoCts.Token;
        SetAiVideoButtons(false, true);
        AiVideoProgressBar.Value = 0;
        AiVideoProgressText.Text = "0%";
        _logService.Info($"[AI视频] 开始生成: {work.Count} 个商品{(autoPublish ? "，生成后自动发布" : "")}");

        int success = 0, failed = 0;
        var messages = new List<string>();
        var stopped = false;
        try
        {
            for (var i = 0; i < work.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var (shopName, product) = work[i];
                AiVideoStatusText.Text = $"正在生成 {i + 1}/{work.Count}: {shopName} {product.ItemId}";
                // Products are linked to their shop by the group's shop name.
                var shop = shops.FirstOrDefault(s => s.ShopName == shopName);
                if (shop == null)
                {
                    failed++;
                    product.Status = "未找到店铺";
                    messages.Add($"{shopName} {product.ItemId}: 未找到店铺");
                }
                else
                {
                    var (ok, message) = await _aiVideoService.CreateAiVideoAsync(shop, product, autoPublish, ct);
                    // The row shows this run's outcome in place of what the query said.
                    product.Status = message;
                    if (ok)
                    {
                        success++;
                        product.IsSelected = false;
                        _logService.Success($"[AI视频] {shopName} {product.ItemId}: {message}");
                    }
                    else
                    {
                        failed++;
                        _logService.Error($"[AI视频] {shopName} {product.ItemId}: {message}");
                    }
                    messages.Add($"{shopName} {product.ItemId}: {(ok ? "成功" : "失败 " + message)}");
                }

                AiVideoProgressBar.Value = (i + 1) * 100.0 / work.Count;
                AiVideoProgressText.Text = $"{AiVideoProgressBar.Value:0}%";
                // The pause spaces the requests to the merchant site; none after the last one.
                if (intervalSeconds > 0 && i < work.Count - 1)
                    await Task.Delay(TimeSpan.FromSeconds(intervalSeconds), ct);
            }
        }
        catch (OperationCanceledException)
        {
            stopped = true;
            _logService.Warning("[AI视频] 用户停止生成");
        }
        catch (Exception ex)
        {
            _logService.Error("[AI视频] 生成异常: " + ex.Message);
            messages.Add("异常: " + ex.Message);
        }
        finally
        {
            _aiVideoCts?.Dispose();
            _aiVideoCts = null;
            SetAiVideoButtons(true, false);
        }

        AiVideoStatusText.Text = (stopped ? "已停止" : "生成完成") + $": 成功 {success}, 失败 {failed}";
        AiVideoResultText.Text = $"生成结果: 成功 {success}, 失败 {failed}\n{string.Join("\n", messages.Take(20))}";
        UpdateAiVideoSelectedCount();
    }

    private void StopAiVideo_Click(object sender, RoutedEventArgs e)
    {
        _aiVideoCts?.Cancel();
        AiVideoStatusText.Text = "正在停止...";
    }
}
