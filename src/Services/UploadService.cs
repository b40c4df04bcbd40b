using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using KuaishouUploader.Models;

namespace KuaishouUploader.Services;

/// <summary>
/// Uploads products to Kuaishou shops through JST: each product is published as goods on the JST
/// account that the shop is bound to, then distributed to the bound Kuaishou shop. Shops of
/// different JST accounts run in parallel; shops of one account share that account's workers.
/// </summary>
public class UploadService
{
    private const string PublishUrl = "https://sc.scm121.com/api/goods/publish";
    private const string DistributeUrl = "https://sc.scm121.com/api/goods/distribute";
    // Main and detail drops each look at no more than this many images and always leave
    // MinImagesKept, as the settings page's hint tells the user.
    private const int MaxDropPerEnd = 5;
    private const int MinImagesKept = 1;

    private readonly object _gate = new();
    private CancellationTokenSource? _cts;
    private int _concurrency = 1;
    private BrandCheckService? _ownBrandCheck;

    public event Action<int, int, string>? ProgressChanged;
    public event Action<string>? LogMessage;
    public event Action<Product, int>? ProductProgressChanged;
    public event Action<Product, string>? ProductProgressTextChanged;
    public bool IsUploading { get; private set; }
    public bool EnableThreeFourMainImage { get; set; }
    public bool BrandCheckEnabled { get; set; }
    public string BrandCheckModel { get; set; } = "";
    public bool BrandCheckFailOpen { get; set; }
    public int BrandCheckTimeoutSeconds { get; set; }
    public string NvidiaApiKeys { get; set; } = "";
    public string ZhipuApiKeys { get; set; } = "";
    public string TitlePrefix { get; set; } = "";
    public bool NoSevenDayReturn { get; set; }
    public bool PriceTail99 { get; set; }
    public int DropMainFirst { get; set; }
    public int DropMainLast { get; set; }
    public int DropDetailFirst { get; set; }
    public int DropDetailLast { get; set; }
    public Func<Product, CancellationToken, Task<BrandCheckRecord?>>? BrandCheckBeforeUploadAsync { get; set; }

    /// <summary>The default worker count for a job that names none.</summary>
    public void SetConcurrency(int n) => _concurrency = JstConcurrencyPolicy.Clamp(n);

    /// <summary>
    /// Stops handing out products. Products already being uploaded finish (a half-done publish
    /// would leave goods on JST that no shop has); the rest end as 已取消.
    /// </summary>
    public void Stop()
    {
        lock (_gate) _cts?.Cancel();
    }

    public async Task<MultiShopUploadResult> StartMultiShopUploadAsync(List<ShopUploadJob> jobs, int totalSkipped)
    {
        var result = new MultiShopUploadResult();
        jobs = (jobs ?? new()).Where(j => j?.Shop != null && j.Products.Count > 0).ToList();
        var states = jobs.Select(j => new ShopState(j)).ToList();
        result.PerShop = states.Select(s => s.Result).ToList();
        if (states.Count == 0) return result;

        CancellationTokenSource cts;
        lock (_gate)
        {
            _cts?.Dispose();
            _cts = cts = new CancellationTokenSource();
        }
        IsUploading = true;

        // A product listed twice for one shop is uploaded once.
        var pairs = states.SelectMany(s => s.Job.Products.Select(p => new WorkItem(s, p))).Distinct().ToList();
        var views = MultiShopProductView.Build(pairs.Select(w => (w.Product, w.Shop.Name)));
        int total = totalSkipped + pairs.Count;
        int done = totalSkipped;

        // One group per JST account: its shops' products are interleaved so that every shop moves
        // forward, and the account's concurrency bounds the requests it receives.
        var groups = states.GroupBy(s => AccountKey(s.Job.Account), StringComparer.OrdinalIgnoreCase)
            .Select(g => new AccountWorkGroup<WorkItem>
            {
                AccountKey = g.Key,
                AccountName = g.First().Job.Account?.DisplayName ?? "",
                Concurrency = g.Max(s => s.Job.Concurrency > 0 ? s.Job.Concurrency : _concurrency),
                Items = AccountWorkQueue.Interleave(g.Select(s =>
                    (IReadOnlyList<WorkItem>)pairs.Where(w => w.Shop == s).ToList()))
            }).ToList();

        try
        {
            await AccountConcurrencyScheduler.RunAsync(groups, async (_, _, item, token) =>
            {
                var view = views[item.Product];
                var outcome = await UploadOneAsync(item, view, token).ConfigureAwait(false);
                // An item that never started is closed once, below, with the others left over.
                if (outcome == UploadItemOutcome.None) return;
                view.MarkFinished(item.Shop.Name, outcome);
                RaiseProduct(item.Product);
                ProgressChanged?.Invoke(Interlocked.Increment(ref done), total, item.Product.Title);
            }, cts.Token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // The caller is a UI handler: a broken listener must not take the whole window down.
            Log("上传任务异常: " + ex.Message);
        }
        finally
        {
            // Whatever was never started (stopped, or its shop hit the daily limit) is closed as
            // canceled, so the row leaves 上传中 and stays selected for the next run.
            foreach (var item in pairs)
            {
                var view = views[item.Product];
                if (view.IsShopHandled(item.Shop.Name)) continue;
                view.SetText(item.Shop.Name, item.Shop.LimitReached ? "今日上限，未上传" : "已停止，未上传");
                view.MarkFinished(item.Shop.Name, UploadItemOutcome.Canceled);
                RaiseProduct(item.Product);
            }
            IsUploading = false;
        }

        // Counts are copied once the workers are done, so no write races another worker's.
        foreach (var state in states)
        {
            state.Result.Success = state.SuccessCount;
            state.Result.Failed = state.FailedCount;
        }
        result.TotalSuccess = result.PerShop.Sum(r => r.Success);
        result.TotalFailed = result.PerShop.Sum(r => r.Failed);
        return result;
    }

    private async Task<UploadItemOutcome> UploadOneAsync(WorkItem item, MultiShopProductView view, CancellationToken token)
    {
        var shop = item.Shop;
        var product = item.Product;
        // A shop that reached its daily limit takes nothing more; the rest is closed as canceled.
        if (shop.LimitReached || token.IsCancellationRequested) return UploadItemOutcome.None;

        var watch = Stopwatch.StartNew();
        bool started = false;
        try
        {
            if (BrandCheckEnabled)
            {
                Report(view, product, shop.Name, 5, "品牌检测中...");
                var record = await CheckBrandAsync(product, token).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(record?.ResultText)) product.BrandCheckResult = record!.ResultText;
                // A check that could not be answered and was blocked (fail-closed) is a failure that
                // the next run retries, not a brand finding that skips the product for good.
                if (record?.Status == BrandCheckStatus.Failed && record.ResultText.StartsWith("品牌检测异常", StringComparison.Ordinal))
                    return Fail(view, item, record.ResultText);
                if (record?.Status == BrandCheckStatus.Failed)
                {
                    var text = string.IsNullOrWhiteSpace(record.ResultText) ? "品牌检测未通过，已跳过" : record.ResultText;
                    Report(view, product, shop.Name, 100, text);
                    Log($"[{shop.Name}] {product.Title}: {text}");
                    return UploadItemOutcome.Skipped;
                }
            }
            if (token.IsCancellationRequested) return UploadItemOutcome.None;

            // From here the product is started; it runs to its end even if Stop is pressed.
            started = true;
            using var client = PlatformHttp.CreateClient(shop.Job.Account?.CookieFilePath);
            Report(view, product, shop.Name, 30, "发布到聚水潭...");
            var published = await PlatformHttp.PostJsonAsync(client, PublishUrl, BuildGoods(shop.Job, product)).ConfigureAwait(false);
            if (!Succeeded(published))
                return Fail(view, item, Message(published, "发布到聚水潭失败（无有效应答，聚水潭账号可能已登录失效）"));
            var spuId = (string?)published["data"]?["spuId"] ?? "";
            product.JstSpuId = spuId;

            Report(view, product, shop.Name, 70, "铺货到快手店铺...");
            var distributed = await PlatformHttp.PostJsonAsync(client, DistributeUrl, new JObject
            {
                ["spuId"] = spuId,
                ["shopId"] = shop.Job.BoundShop?.ShopId ?? "",
                ["platform"] = "kuaishou",
                // The template chosen for the shop; empty lets the site pick the shop's default.
                ["freightTemplateId"] = shop.Job.Shop.FreightTemplateId ?? ""
            }).ConfigureAwait(false);
            if (!Succeeded(distributed))
                return Fail(view, item, Message(distributed, "铺货到快手店铺失败（无有效应答，聚水潭账号可能已登录失效）"));

            product.UploadDuration = $"{watch.Elapsed.TotalSeconds:F0}秒";
            Report(view, product, shop.Name, 100, "上传成功");
            Interlocked.Increment(ref shop.SuccessCount);
            Log($"[{shop.Name}] 上传成功: {product.Title}");
            try { shop.Job.OnProductSucceeded?.Invoke(product); }
            catch (Exception ex) { Log($"[{shop.Name}] 记录上传结果失败: {ex.Message}"); }
            return UploadItemOutcome.Success;
        }
        catch (OperationCanceledException) when (!started && token.IsCancellationRequested)
        {
            return UploadItemOutcome.None;
        }
        catch (Exception ex)
        {
            // A network error or timeout fails this product only; the other workers go on.
            return Fail(view, item, (ex is HttpRequestException or OperationCanceledException ? "网络错误: " : "") + ex.Message);
        }
    }

    /// <summary>
    /// The caller's hook (which reads cached records first) decides; without one the service asks
    /// a brand checker built from its own settings. A check that throws follows BrandCheckFailOpen.
    /// </summary>
    private async Task<BrandCheckRecord?> CheckBrandAsync(Product product, CancellationToken token)
    {
        try
        {
            if (BrandCheckBeforeUploadAsync != null)
                return await BrandCheckBeforeUploadAsync(product, token).ConfigureAwait(false);
            var settings = new UploadSettings
            {
                BrandCheckEnabled = true,
                BrandCheckModel = BrandCheckModel,
                BrandCheckFailOpen = BrandCheckFailOpen,
                BrandCheckTimeoutSeconds = BrandCheckTimeoutSeconds > 0 ? BrandCheckTimeoutSeconds : 25,
                NvidiaApiKeys = NvidiaApiKeys,
                ZhipuApiKeys = ZhipuApiKeys
            };
            lock (_gate) _ownBrandCheck ??= new BrandCheckService();
            _ownBrandCheck.Configure(settings);
            return await _ownBrandCheck.CheckProductAsync(product, settings, true, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            return new BrandCheckRecord
            {
                Status = BrandCheckFailOpen ? BrandCheckStatus.Passed : BrandCheckStatus.Failed,
                ResultText = (BrandCheckFailOpen ? "品牌检测异常，已放行：" : "品牌检测异常，已拦截：") + ex.Message
            };
        }
    }

    private JObject BuildGoods(ShopUploadJob job, Product product)
    {
        var (listPrice, salePrice) = ComputePrice(product.Price, job.PriceMultiply, job.PriceAdd, job.PriceDiscount, PriceTail99);
        var title = (TitlePrefix ?? "").Trim() + product.Title;
        var main = CutImages(product.Images, DropMainFirst, DropMainLast);
        var goods = new JObject
        {
            ["shopId"] = job.BoundShop?.ShopId ?? "",
            ["outerId"] = !string.IsNullOrWhiteSpace(product.ArticleNo) ? product.ArticleNo.Trim() : product.SourceId,
            ["title"] = title,
            ["price"] = listPrice,
            ["salePrice"] = salePrice,
            ["stock"] = product.Stock,
            ["mainImages"] = new JArray(main),
            ["detailImages"] = new JArray(CutImages(product.DetailImages, DropDetailFirst, DropDetailLast)),
            // Kuaishou shows a separate 3:4 main picture set; when on, the same pictures are sent
            // for it so that JST makes the 3:4 crops.
            ["threeFourMainImages"] = new JArray(EnableThreeFourMainImage ? main : new List<string>()),
            ["sevenDayReturn"] = !NoSevenDayReturn,
            ["sourceUrl"] = product.SourceUrlText
        };
        if (!string.IsNullOrWhiteSpace(product.SkusJson))
        {
            // Each SKU is priced by the same rule as the product.
            try
            {
                var skus = JArray.Parse(product.SkusJson);
                foreach (var sku in skus.OfType<JObject>())
                {
                    if (sku["price"] == null || !decimal.TryParse(sku["price"]!.ToString(), out var skuSource) || skuSource <= 0) continue;
                    var (skuList, skuSale) = ComputePrice(skuSource, job.PriceMultiply, job.PriceAdd, job.PriceDiscount, PriceTail99);
                    sku["price"] = skuList;
                    sku["salePrice"] = skuSale;
                }
                goods["skus"] = skus;
            }
            catch (Newtonsoft.Json.JsonException) { }
        }
        return goods;
    }

    /// <summary>
    /// The shop price rule that the price dialogs show (and DyPricePreview.Calc previews): sale
    /// price = round(source × multiply + add, 2); list price = sale ÷ discount, rounded up to the
    /// cent; with the .99 tail the list price moves up to the next x.99. Example: 40 × 1.5 + 6 = 66,
    /// discount 0.8 → 82.50, tail → 82.99.
    /// </summary>
    private static (decimal list, decimal sale) ComputePrice(decimal source, decimal multiply, decimal add, decimal discount, bool tail99)
    {
        if (multiply <= 0) multiply = 1m;
        if (discount <= 0 || discount > 1) discount = 1m;
        var sale = Math.Round(source * multiply + add, 2);
        var list = discount < 1m ? Math.Ceiling(sale / discount * 100m) / 100m : sale;
        if (tail99 && list > 0)
        {
            var tail = Math.Floor(list) + 0.99m;
            if (tail < list) tail += 1m;
            list = tail;
        }
        return (Math.Round(list, 2), sale);
    }

    /// <summary>
    /// Drops the first/last pictures, each end at most MaxDropPerEnd, while keeping MinImagesKept:
    /// 3 pictures with first 1 and last 5 keep only the second.
    /// </summary>
    internal static List<string> CutImages(List<string>? images, int first, int last)
    {
        var list = (images ?? new()).Where(u => !string.IsNullOrWhiteSpace(u)).ToList();
        first = Math.Clamp(first, 0, MaxDropPerEnd);
        last = Math.Clamp(last, 0, MaxDropPerEnd);
        var removable = Math.Max(0, list.Count - MinImagesKept);
        first = Math.Min(first, removable);
        last = Math.Min(last, removable - first);
        return list.Skip(first).Take(list.Count - first - last).ToList();
    }

    private UploadItemOutcome Fail(MultiShopProductView view, WorkItem item, string message)
    {
        var shop = item.Shop;
        // JST passes on Kuaishou's "today's new items limit" answer; it ends this shop only.
        if (IsDailyLimit(message))
        {
            shop.LimitReached = true;
            shop.Result.DailyLimitReached = true;
            Log($"[{shop.Name}] 今日新增商品数达到上限，停止该店铺上货: {message}");
        }
        Interlocked.Increment(ref shop.FailedCount);
        view.AppendError(shop.Name, message);
        Report(view, item.Product, shop.Name, 100, "失败: " + message);
        Log($"[{shop.Name}] 上传失败: {item.Product.Title} - {message}");
        return UploadItemOutcome.Failed;
    }

    internal static bool IsDailyLimit(string message) =>
        message.Contains("上限", StringComparison.Ordinal)
        && (message.Contains("今日", StringComparison.Ordinal) || message.Contains("当日", StringComparison.Ordinal)
            || message.Contains("每日", StringComparison.Ordinal));

    internal static bool Succeeded(JObject answer) => answer.Value<bool?>("success") == true;

    internal static string Message(JObject answer, string fallback)
    {
        var msg = (string?)answer["message"] ?? (string?)answer["msg"];
        return string.IsNullOrWhiteSpace(msg) ? fallback : msg!;
    }

    private void Report(MultiShopProductView view, Product product, string shopName, int percent, string text)
    {
        view.SetText(shopName, text);
        view.SetProgress(shopName, percent);
        RaiseProduct(product);
    }

    private void RaiseProduct(Product product)
    {
        ProductProgressTextChanged?.Invoke(product, product.ProgressText);
        ProductProgressChanged?.Invoke(product, product.ProgressPercent);
    }

    private void Log(string message) => LogMessage?.Invoke(message);

    private static string AccountKey(JstAccount? account) =>
        account == null ? "" : string.IsNullOrWhiteSpace(account.Alias) ? account.CookieFilePath : account.Alias;

    private sealed class ShopState
    {
        public ShopState(ShopUploadJob job)
        {
            Job = job;
            Result = new ShopUploadResult { ShopName = job.Shop.ShopName };
        }

        public ShopUploadJob Job { get; }
        public ShopUploadResult Result { get; }
        public string Name => Job.Shop.ShopName;
        public volatile bool LimitReached;
        public int SuccessCount;
        public int FailedCount;
    }

    private sealed record WorkItem(ShopState Shop, Product Product);

    public class ShopUploadJob
    {
        public Shop Shop { get; set; } = null!;
        public List<Product> Products { get; set; } = new();
        public JstAccount Account { get; set; } = null!;
        public BoundShop BoundShop { get; set; } = null!;
        public decimal PriceMultiply { get; set; }
        public decimal PriceAdd { get; set; }
        public decimal PriceDiscount { get; set; }
        public int Concurrency { get; set; }
        public Action<Product>? OnProductSucceeded { get; set; }
    }
}
