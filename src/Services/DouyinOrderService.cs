/*
 * Keeps Douyin shop orders together with the 1688 purchases made for them. FetchOrdersAsync pages
 * one status tab of the back office into DouyinOrder objects, and both it and LoadOrdersState
 * overlay purchase records matched by the shop|order-id key. UpsertOrdersState merges fetched
 * orders into a JSON file, and two more files hold the records and the Douyin-product-to-offer
 * map; one static lock serializes every access to these files. FindSourceCandidates ranks products
 * from all source lists by character-pair similarity to an order's product name, and
 * ExtractOfferId turns links or bare numbers into offer ids throughout. Receiver details and
 * product images are fetched per order on demand.
 */
using System.Text.RegularExpressions;
using KuaishouUploader.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace KuaishouUploader.Services;

/// <summary>
/// Douyin shop orders for the 「抖音拍单」 page: pulls them from the shop back office with the shop's
/// login file, keeps them (with the purchase records made on 1688) under the user's data root, and
/// matches each order to a 1688 source.
/// </summary>
public class DouyinOrderService
{
    /// <summary>
    /// Relative paths that SiteUrl combines with the cookie file.
    /// </summary>
    private const string OrderListPath = "/api/order/searchlist";
    private const string ReceiverPath = "/api/order/receiveinfo";
    private const string OrderDetailPath = "/api/order/orderDetail";

    /// <summary>
    /// Static, so every instance shares it; all reads and writes of the three JSON files go through
    /// it.
    /// </summary>
    private static readonly object FileLock = new();

    // AttachSources asks once per pulled order, so the source lists are read once and kept briefly.
    private List<Product>? _sourceProducts;
    private DateTime _sourceProductsAt;

    /// <summary>
    /// Built from the current data root on every access.
    /// </summary>
    private static string OrdersFile => Path.Combine(UserDataService.Current.RootDir, "douyin_orders.json");
    private static string RecordsFile => Path.Combine(UserDataService.Current.RootDir, "douyin_purchase_records.json");
    private static string OfferMapFile => Path.Combine(UserDataService.Current.RootDir, "douyin_product_offers.json");

    /// <summary>
    /// Pages through one status bucket ("all" for every order) until a short page or maxPages.
    /// The purchase records already kept are applied, so a re-pulled order keeps its status.
    /// </summary>
    public async Task<List<DouyinOrder>> FetchOrdersAsync(string shopName, string cookieFilePath, string bucket, int maxPages, int pageSize, CancellationToken ct)
    {
        using var client = PlatformHttp.CreateClient(cookieFilePath);
        // Records are read once, before paging, so records saved during the fetch are not applied.
        var records = LoadPurchaseRecords();
        var orders = new List<DouyinOrder>();
        // A maxPages of 0 or less returns an empty list without sending a request.
        for (var page = 0; page < maxPages; page++)
        {
            ct.ThrowIfCancellationRequested();
            var url = DouyinFreightTemplateService.SiteUrl(OrderListPath, cookieFilePath,
                $"page={page}&pageSize={pageSize}&tab={Uri.EscapeDataString(bucket)}&order_by=create_time&order=desc");
            var answer = await PlatformHttp.GetJsonAsync(client, url, ct);
            // A refused answer throws InvalidOperationException with the site's message, so the
            // fetch returns no partial result.
            var rows = EnsureSuccess(answer)["data"] as JArray ?? new JArray();
            foreach (var row in rows.OfType<JObject>())
            {
                var order = ParseOrder(shopName, row);
                if (records.TryGetValue(order.Key, out var record)) ApplyRecord(order, record);
                orders.Add(order);
            }
            // With pageSize 50 and 120 orders, pages of 50, 50 and 20 are read and the short third
            // page stops the loop; with exactly 100 orders, a third request returns an empty page.
            if (rows.Count < pageSize) break;
        }
        return orders;
    }

    /// <summary>Merges the orders into the saved order state by shop and order id.</summary>
    public void UpsertOrdersState(List<DouyinOrder> orders)
    {
        lock (FileLock)
        {
            // Keyed case-insensitively, so a new order replaces the saved one with the same shop
            // and id; saved orders absent from the new list stay.
            var saved = ReadList<OrderState>(OrdersFile).ToDictionary(o => o.Key, StringComparer.OrdinalIgnoreCase);
            foreach (var order in orders) saved[order.Key] = OrderState.From(order);
            // CreateTimeText has the form yyyy-MM-dd HH:mm:ss, so sorting the strings sorts by
            // time; the whole file is rewritten.
            UserDataService.WriteAllTextAtomically(OrdersFile, JsonConvert.SerializeObject(saved.Values.OrderByDescending(o => o.CreateTimeText).ToList(), Formatting.Indented));
        }
    }

    /// <summary>The saved orders with the purchase records merged in, newest first.</summary>
    public List<DouyinOrder> LoadOrdersState()
    {
        // Read before taking the lock, because LoadPurchaseRecords takes the lock itself.
        var records = LoadPurchaseRecords();
        List<OrderState> saved;
        lock (FileLock) saved = ReadList<OrderState>(OrdersFile);
        return saved.Select(s =>
        {
            var order = s.ToOrder();
            if (records.TryGetValue(order.Key, out var record)) ApplyRecord(order, record);
            return order;
        }).OrderByDescending(o => o.CreateTimeText).ToList();
    }

    /// <summary>
    /// Called by the Douyin upload for each published product: the new Douyin product id and the
    /// product's 1688 source, so that an order of that product finds its source later.
    /// </summary>
    public static void RecordProductOffer(string douyinProductId, string? sourceUrlOrId)
    {
        // Nothing is stored when the source has no recognizable offer id or the product id is
        // blank; a later call for the same product id replaces the mapping.
        var offerId = ExtractOfferId(sourceUrlOrId);
        if (string.IsNullOrWhiteSpace(douyinProductId) || offerId == null) return;
        lock (FileLock)
        {
            var map = ReadMap(OfferMapFile);
            map[douyinProductId] = offerId;
            UserDataService.WriteAllTextAtomically(OfferMapFile, JsonConvert.SerializeObject(map, Formatting.Indented));
        }
    }

    /// <summary>Douyin product id → 1688 offer id, as recorded by the Douyin upload.</summary>
    public Dictionary<string, string> LoadDouyinProductOfferMap()
    {
        // Returns a new case-insensitive map read from the file.
        lock (FileLock) return ReadMap(OfferMapFile);
    }

    /// <summary>
    /// The products of the user's source lists (both platforms) whose titles are most like the
    /// order's product name, best first. Only products with a 1688 offer id can be a source.
    /// </summary>
    public List<SourceCandidate> FindSourceCandidates(string productName, int top)
    {
        // A name with fewer than two letters or digits has no pairs and yields no candidates.
        var wanted = Bigrams(productName);
        if (wanted.Count == 0 || top <= 0) return new List<SourceCandidate>();
        var best = new Dictionary<string, SourceCandidate>();
        // The source lists are read again at most once a minute per instance.
        if (_sourceProducts == null || DateTime.UtcNow - _sourceProductsAt > TimeSpan.FromMinutes(1))
        {
            _sourceProducts = LoadSourceProducts().ToList();
            _sourceProductsAt = DateTime.UtcNow;
        }
        foreach (var product in _sourceProducts)
        {
            // Products without an offer id in their source link are skipped, because an order can
            // only be matched to an offer.
            var offerId = ExtractOfferId(product.SourceUrlText);
            if (offerId == null) continue;
            var score = Similarity(wanted, Bigrams(product.Title));
            // Only the best-scoring product per offer id is kept, and on a tie the first one seen
            // stays.
            if (score <= 0 || (best.TryGetValue(offerId, out var known) && known.Score >= score)) continue;
            // A score of 0.67 is shown as a percentage, followed by the product title and the
            // offer id.
            best[offerId] = new SourceCandidate
            {
                OfferId = offerId,
                Score = score,
                Display = $"{score:P0} · {product.Title} · {offerId}"
            };
        }
        return best.Values.OrderByDescending(c => c.Score).Take(top).ToList();
    }

    public async Task<DouyinReceiverInfo> FetchReceiverAsync(string orderId, string cookieFilePath, CancellationToken ct = default)
    {
        using var client = PlatformHttp.CreateClient(cookieFilePath);
        // Asks for the unmasked receiver of one order; a missing receive_info throws, because
        // there is nothing to fill in.
        var answer = await PlatformHttp.GetJsonAsync(client, DouyinFreightTemplateService.SiteUrl(ReceiverPath, cookieFilePath, "order_id=" + Uri.EscapeDataString(orderId)), ct);
        var info = EnsureSuccess(answer)["data"]?["receive_info"] as JObject
                   ?? throw new InvalidOperationException("抖店没有返回收件信息");
        var addr = info["post_addr"] as JObject ?? new JObject();
        // Region joins the province, city and town names with spaces; Detail joins the street name
        // and the detail text with no separator, skipping blank parts.
        return new DouyinReceiverInfo
        {
            Name = (string?)info["post_receiver"] ?? "",
            Mobile = (string?)info["post_tel"] ?? "",
            Ext = (string?)info["extension"] ?? "",
            Region = JoinRegion(addr),
            Detail = string.Join("", new[] { (string?)addr["street"]?["name"], (string?)addr["detail"] }.Where(s => !string.IsNullOrWhiteSpace(s)))
        };
    }

    /// <summary>Purchase records keyed like DouyinOrder.Key (shop name | order id).</summary>
    public Dictionary<string, DouyinPurchaseRecord> LoadPurchaseRecords()
    {
        List<DouyinPurchaseRecord> list;
        lock (FileLock) list = ReadList<DouyinPurchaseRecord>(RecordsFile);
        var map = new Dictionary<string, DouyinPurchaseRecord>(StringComparer.OrdinalIgnoreCase);
        // A later record with the same shop and order id replaces an earlier one.
        foreach (var record in list) map[$"{record.ShopName}|{record.OrderId}"] = record;
        return map;
    }

    public void SavePurchaseRecords(IEnumerable<DouyinPurchaseRecord> records)
    {
        // Replaces the whole file with the given records, so any record left out is removed.
        lock (FileLock) UserDataService.WriteAllTextAtomically(RecordsFile, JsonConvert.SerializeObject(records.ToList(), Formatting.Indented));
    }

    /// <summary>
    /// The 1688 offer id in a detail link (…/offer/123.html), an offerId= parameter, or a bare
    /// number of at least 6 digits. Null when there is none.
    /// </summary>
    public static string? ExtractOfferId(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Group 1 holds the id from a detail link and group 2 the id from an offerId parameter;
        // both need at least six digits, so ".../offer/612345678.html" gives 612345678.
        var match = Regex.Match(text, @"offer/(\d{6,})\.html|[?&]offer[Ii]d=(\d{6,})");
        if (match.Success) return match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value;
        var bare = text.Trim();
        // Without a match, the trimmed text counts only if all of it is digits: " 1234567 " gives
        // 1234567 and "12345" gives null.
        return bare.Length >= 6 && bare.All(char.IsDigit) ? bare : null;
    }

    /// <summary>The order's product image URL, read from the order detail when the list gave none.</summary>
    public async Task<string?> EnsureProductImageAsync(DouyinOrder order, string cookieFilePath)
    {
        // A known image is returned at once without a request.
        if (!string.IsNullOrWhiteSpace(order.ProductImage)) return order.ProductImage;
        using var client = PlatformHttp.CreateClient(cookieFilePath);
        var answer = await PlatformHttp.GetJsonAsync(client, DouyinFreightTemplateService.SiteUrl(OrderDetailPath, cookieFilePath, "order_id=" + Uri.EscapeDataString(order.OrderId)));
        // Takes the img of the first product item; a blank result leaves the order unchanged and
        // is returned as it is.
        var image = (string?)EnsureSuccess(answer)["data"]?["product_item"]?.FirstOrDefault()?["img"];
        if (!string.IsNullOrWhiteSpace(image)) order.ProductImage = image;
        return image;
    }

    /// <summary>Downloads the image to a temporary file (one file per URL) and returns its path.</summary>
    public async Task<string> DownloadProductImageAsync(string url)
    {
        // The file name comes from the first 16 hex characters of the URL's SHA-1, so the same URL
        // maps to the same file and a second call reuses it without downloading.
        var name = Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(url)))[..16];
        var ext = Path.GetExtension(new Uri(url).AbsolutePath);
        // An extension of 2 to 5 characters including the dot is kept, so ".jpeg" stays; an empty
        // or longer one becomes ".jpg".
        var file = Path.Combine(Path.GetTempPath(), $"ksu_dy_img_{name}{(ext.Length is > 1 and <= 5 ? ext : ".jpg")}");
        if (File.Exists(file)) return file;
        using var client = PlatformHttp.CreateClient(null);
        var bytes = await client.GetByteArrayAsync(PlatformHttp.Resolve(url));
        // The file is written only after the whole body is in memory.
        await File.WriteAllBytesAsync(file, bytes);
        return file;
    }

    /// <summary>
    /// Used by every request in this class: a refused answer becomes an InvalidOperationException
    /// with the site's message.
    /// </summary>
    private static JObject EnsureSuccess(JObject answer) => DouyinFreightTemplateService.IsOk(answer)
        ? answer
        : throw new InvalidOperationException(DouyinFreightTemplateService.ErrorOf(answer, "抖店接口返回异常"));

    private static DouyinOrder ParseOrder(string shopName, JObject row)
    {
        var statusText = (string?)row["order_status_desc"] ?? "";
        // create_time is in Unix seconds and shown in local time; a missing value gives the Unix
        // epoch in local time.
        var order = new DouyinOrder
        {
            ShopName = shopName,
            OrderId = (string?)row["shop_order_id"] ?? "",
            OrderStatusCode = (int?)row["order_status"] ?? 0,
            StatusText = statusText,
            BaseStatusBucket = DouyinOrder.BucketFromStatusText(statusText),
            CreateTimeText = DateTimeOffset.FromUnixTimeSeconds((long?)row["create_time"] ?? 0).ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"),
            BuyerWords = (string?)row["buyer_words"] ?? "",
            ReceiverMasked = (string?)row["receiver_info"]?["post_receiver"] ?? "",
            RegionText = JoinRegion(row["receiver_info"]?["post_addr"] as JObject ?? new JObject())
        };
        // Each item of the order becomes one DouyinOrderItem, and a missing quantity counts as 1.
        foreach (var item in (row["product_item"] as JArray ?? new JArray()).OfType<JObject>())
        {
            order.Items.Add(new DouyinOrderItem
            {
                ProductId = (string?)item["product_id"] ?? "",
                ProductName = (string?)item["product_name"] ?? "",
                Image = (string?)item["img"] ?? "",
                SpecText = string.Join(" ", (item["sku_spec"] as JArray ?? new JArray()).Select(s => (string?)s["value"])),
                Quantity = (int?)item["combo_num"] ?? 1,
                // Amounts come in fen.
                PayAmount = ((decimal?)item["pay_amount"] ?? 0) / 100m,
                MerchantSkuCode = (string?)item["code"] ?? ""
            });
        }
        // Name, spec, image and product id come from the first item, while quantity and amount sum
        // all items: pay amounts of 1990 and 500 give 24.90, and quantities of 2 and 1 give 3.
        var first = order.Items.FirstOrDefault();
        if (first != null)
        {
            order.ProductName = first.ProductName;
            order.SpecText = first.SpecText;
            order.ProductImage = first.Image;
            order.DouyinProductId = first.ProductId;
            order.Quantity = order.Items.Sum(i => i.Quantity);
            order.PayAmount = order.Items.Sum(i => i.PayAmount);
        }
        return order;
    }

    private static void ApplyRecord(DouyinOrder order, DouyinPurchaseRecord record)
    {
        // Purchase status and purchase order id always come from the record, even when they are
        // blank.
        order.PurchaseStatus = record.PurchaseStatus;
        order.PurchaseOrderId = record.PurchaseOrderId;
        // Receiver details are taken only when the record has a name or a mobile, and the region
        // only when the record has one, so otherwise the list's region stays.
        if (!string.IsNullOrWhiteSpace(record.ReceiverName) || !string.IsNullOrWhiteSpace(record.ReceiverMobile))
        {
            order.ReceiverName = record.ReceiverName;
            order.ReceiverMobile = record.ReceiverMobile;
            order.ReceiverExt = record.ReceiverExt;
            order.ReceiverAddress = record.ReceiverAddress;
            if (!string.IsNullOrWhiteSpace(record.ReceiverRegion)) order.RegionText = record.ReceiverRegion;
            order.HasPlainReceiver = true;
        }
        if (!string.IsNullOrWhiteSpace(record.SourceUrlOverride))
        {
            order.SourceUrl = record.SourceUrlOverride;
            // An override without a recognizable id still replaces the URL but keeps the order's
            // earlier offer id.
            order.OfferId = ExtractOfferId(record.SourceUrlOverride) ?? order.OfferId;
        }
    }

    /// <summary>
    /// Blank province, city or town names are skipped, so a partial address gives fewer names.
    /// </summary>
    private static string JoinRegion(JObject addr) => string.Join(" ",
        new[] { "province", "city", "town" }.Select(k => (string?)addr[k]?["name"]).Where(s => !string.IsNullOrWhiteSpace(s)));

    private static IEnumerable<Product> LoadSourceProducts()
    {
        // One settings object is pointed at each list file in turn before loading it, and products
        // are yielded lazily, so the files are read as the caller enumerates.
        var settings = new UploadSettingsService();
        foreach (var platform in new[] { SourcePlatform.Kuaishou, SourcePlatform.Douyin })
        {
            foreach (var list in SourceLibraryService.GetLists(platform))
            {
                var file = SourceLibraryService.FileOf(platform, list.Id);
                settings.SetActiveProductsFile(file);
                foreach (var product in settings.LoadProductList()) yield return product;
            }
        }
    }

    private static HashSet<string> Bigrams(string? text)
    {
        // Only letters and digits count, lowercased, and CJK characters count as letters, so
        // "红色T恤" gives 红色, 色t and t恤.
        var chars = (text ?? "").Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray();
        var set = new HashSet<string>();
        for (var i = 0; i + 1 < chars.Length; i++) set.Add(new string(chars, i, 2));
        return set;
    }

    // Dice coefficient of the two titles' character pairs: 1 for the same title, 0 for nothing shared.
    private static double Similarity(HashSet<string> a, HashSet<string> b) =>
        a.Count + b.Count == 0 ? 0 : 2.0 * a.Count(b.Contains) / (a.Count + b.Count);

    private static List<T> ReadList<T>(string file)
    {
        try
        {
            // A missing file, one that parses to null or one that fails to parse as JSON gives an
            // empty list.
            return File.Exists(file) ? JsonConvert.DeserializeObject<List<T>>(File.ReadAllText(file)) ?? new List<T>() : new List<T>();
        }
        catch (JsonException)
        {
            return new List<T>();
        }
    }

    private static Dictionary<string, string> ReadMap(string file)
    {
        try
        {
            var map = File.Exists(file) ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(file)) : null;
            // Rebuilt with a case-insensitive comparer, because the deserialized dictionary
            // compares case-sensitively.
            return new Dictionary<string, string>(map ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
        }
        catch (JsonException)
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>What is kept of an order between runs (the purchase side lives in the records).</summary>
    private sealed class OrderState
    {
        public string ShopName { get; set; } = "";
        public string OrderId { get; set; } = "";
        public int OrderStatusCode { get; set; }
        public string StatusText { get; set; } = "";
        public string BaseStatusBucket { get; set; } = "unknown";
        public string CreateTimeText { get; set; } = "";
        public string ProductName { get; set; } = "";
        public string SpecText { get; set; } = "";
        public int Quantity { get; set; } = 1;
        public decimal PayAmount { get; set; }
        public string ReceiverMasked { get; set; } = "";
        public string RegionText { get; set; } = "";
        public string ProductImage { get; set; } = "";
        public string DouyinProductId { get; set; } = "";
        public string BuyerWords { get; set; } = "";
        public string OfferId { get; set; } = "";
        public string SourceUrl { get; set; } = "";
        /// <summary>
        /// All items are stored, so a reloaded order keeps every line and not just the first item's
        /// summary.
        /// </summary>
        public List<DouyinOrderItem> Items { get; set; } = new();

        /// <summary>
        /// The same shop|order-id form used for the records, and the key for merging saved orders
        /// in UpsertOrdersState.
        /// </summary>
        public string Key => $"{ShopName}|{OrderId}";

        /// <summary>
        /// Copies Items into a new list, so the saved state does not share the order's list object.
        /// </summary>
        public static OrderState From(DouyinOrder o) => new()
        {
            ShopName = o.ShopName, OrderId = o.OrderId, OrderStatusCode = o.OrderStatusCode, StatusText = o.StatusText,
            BaseStatusBucket = o.BaseStatusBucket, CreateTimeText = o.CreateTimeText, ProductName = o.ProductName,
            SpecText = o.SpecText, Quantity = o.Quantity, PayAmount = o.PayAmount, ReceiverMasked = o.ReceiverMasked,
            RegionText = o.RegionText, ProductImage = o.ProductImage, DouyinProductId = o.DouyinProductId,
            BuyerWords = o.BuyerWords, OfferId = o.OfferId, SourceUrl = o.SourceUrl, Items = o.Items.ToList()
        };

        /// <summary>
        /// Rebuilds an order without purchase or receiver details; LoadOrdersState adds those from
        /// the records afterwards.
        /// </summary>
        public DouyinOrder ToOrder()
        {
            var order = new DouyinOrder
            {
                ShopName = ShopName, OrderId = OrderId, OrderStatusCode = OrderStatusCode, StatusText = StatusText,
                BaseStatusBucket = BaseStatusBucket, CreateTimeText = CreateTimeText, ProductName = ProductName,
                SpecText = SpecText, Quantity = Quantity, PayAmount = PayAmount, ReceiverMasked = ReceiverMasked,
                RegionText = RegionText, ProductImage = ProductImage, DouyinProductId = DouyinProductId,
                BuyerWords = BuyerWords, OfferId = OfferId, SourceUrl = SourceUrl
            };
            order.Items.AddRange(Items);
            return order;
        }
    }
}
