/*
 * Reads and changes a Douyin shop's products through the shop's cookie file, using PlatformHttp
 * for requests and DouyinFreightTemplateService for addresses, the success test and error text.
 * FetchAsync pages through the product list, turns each item into a DyProductRow and filters price
 * and creation date locally. FetchTemplateMapAsync builds a product-to-freight-template map, and
 * BindTemplateAsync posts one template id for products in batches, recording a result per product.
 * The three calls are independent and each opens its own client. Network failures and timeouts
 * come back as an Error result; other exceptions are not caught.
 */
using System.Net.Http;
using Newtonsoft.Json.Linq;
using KuaishouUploader.Models;

namespace KuaishouUploader.Services;

/// <summary>
/// The product tools of the Douyin shop site (fxg.jinritemai.com) that the product management tab
/// reads through the shop's cookie file: the product list, which freight template each product
/// uses, and binding a template to many products.
/// </summary>
public static class DouyinProductAdminService
{
    /// <summary>
    /// Passed to DouyinFreightTemplateService.SiteUrl together with the cookie file and the query
    /// text.
    /// </summary>
    private const string ListPath = "/product/tproduct/list";
    private const string MapPath = "/product/tproduct/freightMap";
    private const string BindPath = "/product/tproduct/batchEditFreight";
    /// <summary>
    /// With 50 rows per page, PageCap limits a full read to 10,000 products.
    /// </summary>
    private const int ListPageSize = 50;
    /// <summary>
    /// In paging mode PageCap limits the template map to 20,000 entries.
    /// </summary>
    private const int MapPageSize = 100;
    /// <summary>
    /// Forty-five ids become batches of 20, 20 and 5.
    /// </summary>
    private const int BindBatch = 20;
    // "All pages" (MaxPages 0) still stops somewhere, so a broken total never loops for ever.
    private const int PageCap = 200;

    public static async Task<ListResult> FetchAsync(string cookiePath, ListQuery query, IProgress<string>? progress)
    {
        // A missing login file gives an Error result before any request is made.
        if (string.IsNullOrWhiteSpace(cookiePath) || !File.Exists(cookiePath))
            return new ListResult { Error = "没有抖店后台登录态，请先登录抖店" };
        // MaxPages 0 or negative both mean reading to the end, within PageCap.
        var maxPages = query.MaxPages > 0 ? query.MaxPages : PageCap;
        // The default Status (All) and any other value ask for tab all.
        var tab = query.Status switch
        {
            DyProductStatusKind.OnSale => "on_sale",
            DyProductStatusKind.OffShelf => "off_shelf",
            _ => "all"
        };
        var result = new ListResult();
        var loaded = 0;
        try
        {
            using var client = PlatformHttp.CreateClient(cookiePath);
            for (var page = 0; page < maxPages; page++)
            {
                var q = $"page={page}&pageSize={ListPageSize}&tab={tab}";
                if (!string.IsNullOrWhiteSpace(query.Keyword)) q += "&name=" + Uri.EscapeDataString(query.Keyword.Trim());
                var answer = await PlatformHttp.GetJsonAsync(client, DouyinFreightTemplateService.SiteUrl(ListPath, cookiePath, q));
                if (!DouyinFreightTemplateService.IsOk(answer))
                    return new ListResult { Error = DouyinFreightTemplateService.ErrorOf(answer, "读取商品列表失败") };
                // Overwritten on each page, so ServerTotal ends as the last page's total; a
                // missing total reads as 0.
                result.ServerTotal = (int?)answer["total"] ?? 0;
                var items = (answer["data"] as JArray ?? new JArray()).OfType<JObject>().ToList();
                // Counts rows before filtering, because the stop test compares against the server
                // total.
                loaded += items.Count;
                // Price and date are not server filters, so they are applied to each page here.
                result.Rows.AddRange(items.Select(ToRow).Where(r => Matches(r, query)));
                progress?.Report($"第 {page + 1} 页：已读 {loaded} / {result.ServerTotal} 条，符合 {result.Rows.Count} 条");
                // A total of 120 reads pages 0, 1 and 2 (50, 50 and 20 rows) and stops on the
                // short page; a total of 0 stops after the first page.
                if (items.Count < ListPageSize || loaded >= result.ServerTotal) break;
            }
            // Reaching maxPages also ends with Ok, keeping the rows read so far.
            result.Ok = true;
            return result;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new ListResult { Error = "网络错误: " + ex.Message };
        }
    }

    /// <summary>Product id → (template id, template name); null ids = every product of the shop.</summary>
    public static async Task<TemplateMapResult> FetchTemplateMapAsync(string cookiePath, IEnumerable<string>? productIds, IProgress<string>? progress)
    {
        // Unlike FetchAsync, the cookie file is not checked first.
        var result = new TemplateMapResult();
        try
        {
            using var client = PlatformHttp.CreateClient(cookiePath);
            // Asked by id in batches when the caller names products, page by page otherwise.
            var batches = productIds?.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct().Chunk(MapPageSize)
                .Select(b => "product_ids=" + Uri.EscapeDataString(string.Join(",", b))).ToList();
            // In paging mode the empty steps only bound the loop, and the page number comes from
            // the index. An empty id list makes no steps and returns an empty map with Ok.
            var steps = batches ?? Enumerable.Range(0, PageCap).Select(p => "").ToList();
            for (var i = 0; i < steps.Count; i++)
            {
                // Each id batch asks for page 0 with room for 100 rows, the most ids a batch
                // holds.
                var q = batches != null ? $"page=0&pageSize={MapPageSize}&{steps[i]}" : $"page={i}&pageSize={MapPageSize}";
                var answer = await PlatformHttp.GetJsonAsync(client, DouyinFreightTemplateService.SiteUrl(MapPath, cookiePath, q));
                if (!DouyinFreightTemplateService.IsOk(answer))
                    return new TemplateMapResult { Error = DouyinFreightTemplateService.ErrorOf(answer, "读取商品运费模板失败") };
                var items = (answer["data"] as JArray ?? new JArray()).OfType<JObject>().ToList();
                foreach (var it in items)
                {
                    var id = it["product_id"]?.ToString() ?? "";
                    // Items without product_id are dropped, and a later entry for the same id
                    // replaces the earlier one.
                    if (id.Length > 0) result.Map[id] = (it["freight_id"]?.ToString() ?? "", (string?)it["freight_name"] ?? "");
                }
                progress?.Report($"读取商品运费模板：{result.Map.Count} 个");
                // Every id batch is sent. Paging alone stops early, on a short page or once the
                // map holds the server total.
                if (batches == null && (items.Count < MapPageSize || result.Map.Count >= ((int?)answer["total"] ?? 0))) break;
            }
            result.Ok = true;
            return result;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new TemplateMapResult { Error = "网络错误: " + ex.Message };
        }
    }

    public static async Task<BindResult> BindTemplateAsync(string cookiePath, List<string> productIds, string templateId, IProgress<string>? progress)
    {
        var result = new BindResult();
        // A blank template id returns before any request.
        if (string.IsNullOrWhiteSpace(templateId)) return new BindResult { Error = "没有选择运费模板" };
        // Blank and repeated ids are dropped, so each id is settled once, either in SuccessIds or
        // in Failures.
        var batches = productIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct().Chunk(BindBatch).ToList();
        var lastError = "";
        try
        {
            using var client = PlatformHttp.CreateClient(cookiePath);
            for (var i = 0; i < batches.Count; i++)
            {
                // Reported before each batch, so the counts cover only the batches already done.
                progress?.Report($"换模板 {i + 1}/{batches.Count} 批（成功 {result.SuccessCount}，失败 {result.FailCount}）");
                var body = new JObject { ["product_ids"] = new JArray(batches[i]), ["freight_id"] = templateId };
                // The ids and the template travel in the JSON body, so the query text is empty.
                var answer = await PlatformHttp.PostJsonAsync(client, DouyinFreightTemplateService.SiteUrl(BindPath, cookiePath, ""), body);
                if (!DouyinFreightTemplateService.IsOk(answer))
                {
                    // A refused batch fails each of its products with the site's reason.
                    lastError = DouyinFreightTemplateService.ErrorOf(answer, "换运费模板失败");
                    // lastError keeps the latest refusal and becomes Error when nothing succeeded.
                    foreach (var id in batches[i]) result.Failures[id] = lastError;
                    continue;
                }
                // The batch can pass while single products fail; an item without a code passed.
                var perItem = new Dictionary<string, JObject>();
                foreach (var x in (answer["data"] as JArray ?? new JArray()).OfType<JObject>())
                    perItem[x["product_id"]?.ToString() ?? ""] = x;
                foreach (var id in batches[i])
                {
                    // An id missing from data, or one whose code is missing or 0, counts as a
                    // success.
                    if (perItem.TryGetValue(id, out var it) && (it["code"]?.ToString() ?? "0") != "0")
                        result.Failures[id] = (string?)it["msg"] ?? $"code={it["code"]}";
                    else
                        result.SuccessIds.Add(id);
                }
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // A network failure skips the remaining batches but keeps the results already
            // recorded.
            lastError = "网络错误: " + ex.Message;
        }
        // Only a run where nothing got through is a failure as a whole; otherwise the caller shows
        // the per-product failures.
        result.Ok = result.SuccessCount > 0 || (result.FailCount > 0 && lastError.Length == 0) || batches.Count == 0;
        if (!result.Ok) result.Error = lastError;
        return result;
    }

    private static DyProductRow ToRow(JObject p)
    {
        // create_time is Unix seconds; when it is missing, the stamp is 0 and CreateTime stays
        // empty.
        var stamp = (int?)p["create_time"] ?? 0;
        // Only status 0 counts as on sale; every other value shows as 已下架.
        var onSale = p["status"]?.ToString() == "0";
        // A price_lower of 1990 becomes 19.90. A missing price_higher falls back to price_lower,
        // so a single-price product has equal bounds.
        return new DyProductRow
        {
            ProductId = p["product_id"]?.ToString() ?? "",
            Name = (string?)p["name"] ?? "",
            Image = (string?)p["img"] ?? "",
            // The site gives prices in fen.
            PriceLower = ((decimal?)p["price_lower"] ?? 0m) / 100m,
            PriceHigher = ((decimal?)p["price_higher"] ?? (decimal?)p["price_lower"] ?? 0m) / 100m,
            Stock = (long?)p["stock_num"] ?? 0,
            IsOnSale = onSale,
            StatusText = onSale ? "售卖中" : "已下架",
            CreateStamp = stamp,
            CreateTime = stamp > 0 ? DateTimeOffset.FromUnixTimeSeconds(stamp).LocalDateTime.ToString("yyyy-MM-dd HH:mm") : ""
        };
    }

    /// <summary>A price range matches when it overlaps [PriceMin, PriceMax].</summary>
    private static bool Matches(DyProductRow r, ListQuery q) =>
        (q.PriceMin == null || r.PriceHigher >= q.PriceMin)
        && (q.PriceMax == null || r.PriceLower <= q.PriceMax)
        && r.InCreateRange(q.CreateFrom, q.CreateTo);

    /// <summary>
    /// Status and Keyword are sent to the server; the price and date bounds are checked on each
    /// returned row.
    /// </summary>
    public class ListQuery
    {
        public DyProductStatusKind Status { get; set; }
        public string Keyword { get; set; } = "";
        /// <summary>
        /// A null bound leaves that side open and is compared against yuan prices.
        /// </summary>
        public decimal? PriceMin { get; set; }
        public decimal? PriceMax { get; set; }
        public DateTime? CreateFrom { get; set; }
        public DateTime? CreateTo { get; set; }
        /// <summary>0 = every page.</summary>
        public int MaxPages { get; set; }
    }

    public class ListResult
    {
        public bool Ok { get; set; }
        public string Error { get; set; } = "";
        public List<DyProductRow> Rows { get; set; } = new();
        /// <summary>
        /// The server's total from the last page read, not the count of filtered Rows.
        /// </summary>
        public int ServerTotal { get; set; }
    }

    public class TemplateMapResult
    {
        public bool Ok { get; set; }
        public string Error { get; set; } = "";
        /// <summary>
        /// Keyed by product id; the template id or name is an empty string when the site leaves it
        /// out.
        /// </summary>
        public Dictionary<string, (string Id, string Name)> Map { get; set; } = new();
    }

    /// <summary>Models.DyBatchOpResult's shape plus Ok/Error.</summary>
    public class BindResult
    {
        public bool Ok { get; set; }
        public string Error { get; set; } = "";
        /// <summary>
        /// Filled by BindTemplateAsync; the two counts below are derived from these collections,
        /// and so is Ok.
        /// </summary>
        public List<string> SuccessIds { get; } = new();
        public Dictionary<string, string> Failures { get; } = new();
        public int SuccessCount => SuccessIds.Count;
        public int FailCount => Failures.Count;
    }
}
