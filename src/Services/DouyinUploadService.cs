/*
 * Publishes each shop's products to Douyin through the JST publish endpoint and reports progress
 * per product and shop. Before any worker starts, every job's prices are worked out once from the
 * shop's or its group's markup. Products are then paired with their shop, grouped by JST account,
 * and handed to AccountConcurrencyScheduler, which calls UploadOneAsync for each pair. A publish
 * that fails for lack of a licence is retried once with the saved certificates. A daily-limit
 * failure flags the shop, so its remaining pairs are skipped and later closed as canceled.
 */
using System.Net.Http;
using System.Diagnostics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using KuaishouUploader.Models;

namespace KuaishouUploader.Services;

/// <summary>
/// Publishes products to Douyin shops through JST: each job is one shop, published with the JST
/// account's cookie and the shop's JST shop id, its freight templates, and its markup. Jobs of one
/// JST account share that account's concurrency; a shop that reaches Douyin's daily listing limit
/// stops, the others go on.
/// </summary>
public class DouyinUploadService
{
    private const string PublishUrl = "https://sc.scm121.com/api/douyin/goods/publish";
    // DyPricePreview is one static configuration; pricing borrows it for one shop at a time.
    private static readonly object PreviewGate = new();

    /// <summary>
    /// Guards _cts, which Stop reads from another thread while a run may be swapping it.
    /// </summary>
    private readonly object _gate = new();
    private CancellationTokenSource? _cts;
    private int _concurrency = 1;
    /// <summary>
    /// Volatile because workers set it and the caller reads it. A run never clears it by itself;
    /// only ResetCounters does.
    /// </summary>
    private volatile bool _dailyLimitReached;

    public event Action<int, int, string>? ProgressChanged;
    public event Action<string>? LogMessage;
    public event Action<Product, int>? ProductProgressChanged;
    public event Action<Product, string>? ProductProgressTextChanged;

    public string TitlePrefix { get; set; } = "";
    public bool PriceTail99 { get; set; }
    public bool EnableThreeFourMainImage { get; set; }
    /// <summary>
    /// These four counts go to UploadService.CutImages, for the main and detail image lists.
    /// </summary>
    public int DropMainFirst { get; set; }
    public int DropMainLast { get; set; }
    public int DropDetailFirst { get; set; }
    public int DropDetailLast { get; set; }

    /// <summary>Set when any shop of the run got Douyin's "today's listing limit" answer.</summary>
    public bool IsDyDailyLimitReached => _dailyLimitReached;

    /// <summary>The fallback for a job that carries no concurrency of its own.</summary>
    public void SetConcurrency(int n) => _concurrency = JstConcurrencyPolicy.Clamp(n);

    public void ResetCounters() => _dailyLimitReached = false;

    /// <summary>Products already sent finish; nothing new starts.</summary>
    public void Stop()
    {
        lock (_gate) _cts?.Cancel();
    }

    public async Task<MultiShopUploadResult> StartMultiShopUploadAsync(List<DouyinShopUploadJob> jobs)
    {
        var cts = new CancellationTokenSource();
        lock (_gate) _cts = cts;
        var certs = LoadCertCredentials();

        // Prices are worked out here, on the caller's thread, before any worker starts, so that
        // DyPricePreview's Changed handlers run where the caller runs.
        var shops = jobs.Where(j => j.Shop != null).Select(j => new ShopRun(j, PriceAll(j))).ToList();
        // One work item per (shop, product) pair. A product sent to two shops is two items but one
        // view, keyed by shop name.
        var pairs = shops.SelectMany(s => s.Job.Products.Select(p => new WorkItem(s, p))).ToList();
        var views = MultiShopProductView.Build(pairs.Select(p => (p.Product, p.Shop.Name)));
        var groups = shops
            .GroupBy(s => s.Job.AccountKey ?? "", StringComparer.OrdinalIgnoreCase)
            .Select(g => new AccountWorkGroup<WorkItem>
            {
                AccountKey = g.Key,
                AccountName = g.First().Job.AccountName,
                Concurrency = g.Max(s => s.Job.Concurrency > 0 ? s.Job.Concurrency : _concurrency),
                // Shops of one account take turns, so each gets going early.
                Items = AccountWorkQueue.Interleave(g.Select(s => (IReadOnlyList<WorkItem>)pairs.Where(p => p.Shop == s).ToList()))
            }).ToList();

        // For example, two shops with 3 and 2 products give total 5. Only items that end in
        // Success or Failed raise done toward it.
        var total = pairs.Count;
        var done = 0;
        try
        {
            await AccountConcurrencyScheduler.RunAsync(groups, async (_, _, item, token) =>
            {
                var outcome = await UploadOneAsync(item, views[item.Product], certs, token).ConfigureAwait(false);
                // None means the item was skipped because the shop had hit its limit or the run
                // was stopped. It stays unhandled, so the finally block closes it.
                if (outcome == UploadItemOutcome.None) return;
                views[item.Product].MarkFinished(item.Shop.Name, outcome);
                ProgressChanged?.Invoke(Interlocked.Increment(ref done), total, item.Product.Title);
            }, cts.Token).ConfigureAwait(false);
        }
        finally
        {
            // Whatever never started (stopped, or its shop hit the limit) is closed as canceled.
            foreach (var item in pairs)
            {
                var view = views[item.Product];
                // Items already finished by a worker keep their own outcome. Only untouched pairs
                // get the stopped or limit text.
                if (view.IsShopHandled(item.Shop.Name)) continue;
                view.SetText(item.Shop.Name, item.Shop.LimitReached ? "今日上限，未上传" : "已停止，未上传");
                view.MarkFinished(item.Shop.Name, UploadItemOutcome.Canceled);
            }
            lock (_gate) if (_cts == cts) _cts = null;
        }

        // Counts are read after the scheduler has returned, so no worker is still changing them.
        var result = new MultiShopUploadResult { PerShop = shops.Select(s => s.Result).ToList() };
        result.TotalSuccess = result.PerShop.Sum(r => r.Success);
        result.TotalFailed = result.PerShop.Sum(r => r.Failed);
        return result;
    }

    private async Task<UploadItemOutcome> UploadOneAsync(WorkItem item, MultiShopProductView view, List<DouyinCertCredential> certs, CancellationToken token)
    {
        var shop = item.Shop;
        var product = item.Product;
        // Checked again for each item, because another worker on the same shop may have set
        // LimitReached since this item was queued.
        if (shop.LimitReached || token.IsCancellationRequested) return UploadItemOutcome.None;
        var watch = Stopwatch.StartNew();
        try
        {
            // The client carries the JST account's cookie. A new client is made for each product
            // and disposed when the method ends.
            using var client = PlatformHttp.CreateClient(shop.Job.CookieFilePath);
            Report(view, product, shop.Name, 30, "发布到抖店（聚水潭）...");
            var goods = BuildGoods(shop, product);
            var answer = await PlatformHttp.PostJsonAsync(client, PublishUrl, goods).ConfigureAwait(false);
            // A category that needs a licence is refused without one; the saved certificates are
            // then sent with this product only.
            if (!UploadService.Succeeded(answer) && NeedsLicence(UploadService.Message(answer, "")) && certs.Count > 0)
            {
                Report(view, product, shop.Name, 60, "该类目需要资质，附上证件重试...");
                // The same body is resent with the extra field, so price, images and SKUs match
                // the first attempt.
                goods["qualifications"] = Qualifications(certs);
                answer = await PlatformHttp.PostJsonAsync(client, PublishUrl, goods).ConfigureAwait(false);
            }
            if (!UploadService.Succeeded(answer)) return Fail(view, item, UploadService.Message(answer, "发布到抖店失败"));

            // Missing ids become empty strings, and the product still counts as a success.
            var productId = answer["data"]?["productId"]?.ToString() ?? "";
            var spuId = answer["data"]?["spuId"]?.ToString() ?? "";
            product.DouyinProductId = productId;
            product.JstSpuId = spuId;
            product.UploadDuration = $"{watch.Elapsed.TotalSeconds:F0}秒";
            Report(view, product, shop.Name, 100, "上传成功");
            // Several workers can finish products of one shop at once, so the counter is changed
            // under the ShopRun lock.
            lock (shop) shop.Result.Success++;
            Log($"[{shop.Name}] 上传成功: {product.Title}（商品ID {productId}）");
            // Kept so that a Douyin order of this product later finds its 1688 source (抖音拍单).
            DouyinOrderService.RecordProductOffer(productId, product.SourceUrlText);
            // A callback failure is only logged. The product has already been published, so the
            // outcome stays Success.
            try { shop.Job.OnProductSucceeded?.Invoke(product, productId, spuId); }
            catch (Exception ex) { Log($"[{shop.Name}] 记录上传结果失败: {ex.Message}"); }
            return UploadItemOutcome.Success;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException)
        {
            // One product fails; the other workers go on.
            return Fail(view, item, (ex is IOException or UnauthorizedAccessException ? "读取证件图片失败: " : "网络错误: ") + ex.Message);
        }
    }

    private JObject BuildGoods(ShopRun shop, Product product)
    {
        var job = shop.Job;
        // Every product of a job is priced in PriceAll, so the default (0, 0, null) only appears
        // for a product outside the job.
        var price = shop.Prices.GetValueOrDefault(product);
        var main = UploadService.CutImages(product.Images, DropMainFirst, DropMainLast);
        var goods = new JObject
        {
            ["shopId"] = job.Shop.ShopId,
            ["costTemplateId"] = job.CostTemplateId ?? "",
            ["limitCostTemplateId"] = job.LimitCostTemplateId ?? "",
            ["outerId"] = !string.IsNullOrWhiteSpace(product.ArticleNo) ? product.ArticleNo.Trim() : product.SourceId,
            ["title"] = (TitlePrefix ?? "").Trim() + product.Title,
            ["price"] = price.List,
            ["salePrice"] = price.Sale,
            ["stock"] = product.Stock,
            ["mainImages"] = new JArray(main),
            ["detailImages"] = new JArray(UploadService.CutImages(product.DetailImages, DropDetailFirst, DropDetailLast)),
            ["threeFourMainImages"] = new JArray(EnableThreeFourMainImage ? main : new List<string>()),
            ["licenseLookup"] = job.Shop.LicenseLookupEnabled,
            ["sourceUrl"] = product.SourceUrlText
        };
        // A copy is sent, so the priced array kept in Prices stays separate from each request
        // body.
        if (price.Skus != null) goods["skus"] = price.Skus.DeepClone();
        return goods;
    }

    /// <summary>
    /// Every product's list and sale price by the shop's markup, the way DyPricePreview shows it
    /// (the group's saved markup when the shop has none). SKUs carrying a price get theirs too.
    /// </summary>
    private Dictionary<Product, Price> PriceAll(DouyinShopUploadJob job)
    {
        var shop = job.Shop;
        decimal multiply = shop.PriceMultiply, add = shop.PriceAdd, discount = shop.PriceDiscount;
        // A multiplier of 0 or less means the shop has no markup of its own. The group's saved
        // values then replace all three numbers, not only the multiplier.
        if (multiply <= 0 && DouyinShopGroupService.TryGetSaved(shop.GroupName) is { } group)
            (multiply, add, discount) = (group.PriceMultiply, group.PriceAdd, group.PriceDiscount);

        var prices = new Dictionary<Product, Price>();
        // The lock keeps two runs from interleaving their Configure calls on the shared static
        // preview.
        lock (PreviewGate)
        {
            var (oldMultiply, oldAdd, oldDiscount, oldTail99, oldShopName) = (DyPricePreview.Multiply, DyPricePreview.Add, DyPricePreview.Discount, DyPricePreview.Tail99, DyPricePreview.ShopName);
            // The shop's settings stay in force for every Calc in the block, including the SKU
            // prices in PriceSkus. The previous settings are restored even if pricing throws.
            DyPricePreview.Configure(multiply, add, discount, PriceTail99, shop.ShopName);
            try
            {
                foreach (var p in job.Products)
                {
                    var calc = DyPricePreview.Calc(p.Price);
                    // A null result from Calc prices the product at 0 for both list and sale.
                    prices[p] = new Price(calc?.final ?? 0m, calc?.selling ?? 0m, PriceSkus(p.SkusJson));
                }
            }
            finally
            {
                DyPricePreview.Configure(oldMultiply, oldAdd, oldDiscount, oldTail99, oldShopName);
            }
        }
        return prices;
    }

    /// <summary>
    /// Relies on DyPricePreview having been configured for the shop, so it must only be called
    /// inside PriceAll's lock.
    /// </summary>
    private static JArray? PriceSkus(string skusJson)
    {
        if (string.IsNullOrWhiteSpace(skusJson)) return null;
        try
        {
            var skus = JArray.Parse(skusJson);
            foreach (var sku in skus.OfType<JObject>())
            {
                // A SKU whose price is missing or does not parse keeps its original fields.
                // decimal.TryParse uses the current culture here.
                if (!decimal.TryParse(sku["price"]?.ToString(), out var source)) continue;
                var calc = DyPricePreview.Calc(source);
                if (calc == null) continue;
                sku["price"] = calc.Value.final;
                sku["salePrice"] = calc.Value.selling;
            }
            return skus;
        }
        catch (JsonException)
        {
            // Malformed SKU JSON means no skus field is sent at all.
            return null;
        }
    }

    private UploadItemOutcome Fail(MultiShopProductView view, WorkItem item, string message)
    {
        var shop = item.Shop;
        // After the limit is reached, the shop's pending items return None and are closed in the
        // finally block. The item that hit the limit still counts as one failure.
        if (UploadService.IsDailyLimit(message))
        {
            shop.LimitReached = true;
            shop.Result.DailyLimitReached = true;
            _dailyLimitReached = true;
            Log($"[{shop.Name}] 今日上架商品次数已达上限，停止该店铺上货: {message}");
        }
        lock (shop) shop.Result.Failed++;
        view.AppendError(shop.Name, message);
        Report(view, item.Product, shop.Name, 100, "失败: " + message);
        Log($"[{shop.Name}] 上传失败: {item.Product.Title} - {message}");
        return UploadItemOutcome.Failed;
    }

    /// <summary>
    /// Matches on either of two fixed words in JST's refusal text, compared ordinally.
    /// </summary>
    private static bool NeedsLicence(string message) =>
        message.Contains("资质", StringComparison.Ordinal) || message.Contains("许可证", StringComparison.Ordinal);

    private void Report(MultiShopProductView view, Product product, string shopName, int percent, string text)
    {
        view.SetProgress(shopName, percent);
        view.SetText(shopName, text);
        // The events pass the product's own progress fields, not the shop-specific percent and
        // text given to this method.
        ProductProgressChanged?.Invoke(product, product.ProgressPercent);
        ProductProgressTextChanged?.Invoke(product, product.ProgressText);
    }

    private void Log(string message) => LogMessage?.Invoke(message);

    // ==================== 证件（营业执照 / 食品经营许可证） ====================

    private static string CertFile => Path.Combine(UserDataService.Current.RootDir, "douyin_cert_credentials.json");

    /// <summary>
    /// A missing, unreadable or malformed file gives an empty list, which turns off the licence
    /// retry. It is read once per run, so edits during a run take effect on the next one.
    /// </summary>
    public List<DouyinCertCredential> LoadCertCredentials()
    {
        try
        {
            if (!File.Exists(CertFile)) return new List<DouyinCertCredential>();
            return JsonConvert.DeserializeObject<List<DouyinCertCredential>>(File.ReadAllText(CertFile)) ?? new List<DouyinCertCredential>();
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            return new List<DouyinCertCredential>();
        }
    }

    public void SaveCertCredentials(List<DouyinCertCredential> credentials)
    {
        // A null list is saved as an empty array.
        UserDataService.WriteAllTextAtomically(CertFile,
            JsonConvert.SerializeObject(credentials ?? new List<DouyinCertCredential>(), Formatting.Indented));
    }

    /// <summary>Each certificate with its picture inline, since JST cannot read the seller's disk.</summary>
    private static JArray Qualifications(List<DouyinCertCredential> certs) => new(certs
        .Where(c => !string.IsNullOrWhiteSpace(c.ImagePath) && File.Exists(c.ImagePath))
        .Select(c => new JObject
        {
            ["type"] = c.CertType,
            ["number"] = c.CertNumber,
            ["imageName"] = Path.GetFileName(c.ImagePath),
            ["image"] = Convert.ToBase64String(File.ReadAllBytes(c.ImagePath))
        }));

    private readonly record struct Price(decimal List, decimal Sale, JArray? Skus);

    /// <summary>
    /// Per-shop state that all workers share. Name is the key into each product view, and Result is
    /// labelled with the shop's display text.
    /// </summary>
    private sealed class ShopRun
    {
        public ShopRun(DouyinShopUploadJob job, Dictionary<Product, Price> prices)
        {
            Job = job;
            Prices = prices;
            Name = job.Shop.ShopName;
            Result = new ShopUploadResult { ShopName = job.Shop.DisplayText };
        }

        public DouyinShopUploadJob Job { get; }
        public Dictionary<Product, Price> Prices { get; }
        public string Name { get; }
        public ShopUploadResult Result { get; }
        /// <summary>
        /// Volatile because the worker that hits the limit sets it and other workers of the shop
        /// read it.
        /// </summary>
        public volatile bool LimitReached;
    }

    private sealed record WorkItem(ShopRun Shop, Product Product);

    public class DouyinShopUploadJob
    {
        public DouyinShop Shop { get; set; }
        public List<Product> Products { get; set; } = new();
        /// <summary>The JST account's cookie file (publishing goes through JST).</summary>
        public string CookieFilePath { get; set; } = "";
        public string AccountKey { get; set; } = "";
        public string AccountName { get; set; } = "";
        public int Concurrency { get; set; }
        public string CostTemplateId { get; set; } = "";
        public string LimitCostTemplateId { get; set; } = "";
        /// <summary>(product, new Douyin product id, JST spu id).</summary>
        public Action<Product, string, string>? OnProductSucceeded { get; set; }
    }
}
