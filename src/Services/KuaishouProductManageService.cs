/*
 * Loads a shop's listed products from the merchant site page by page, with optional status,
 * keyword and creation-time filters and a cap on how many to fetch. It can then fill in main
 * images one product at a time. It also changes shelf status or deletes items in batches. The
 * query reports progress after each page and returns what it loaded with a message, instead of
 * throwing, when the site refuses, the network fails or the token is cancelled. SetStatusAsync and
 * DeleteAsync both go through BatchAsync, which returns one result per requested id.
 */
using System.Net.Http;
using KuaishouUploader.Models;
using Newtonsoft.Json.Linq;
using static KuaishouUploader.Services.KuaishouMerchantApi;

namespace KuaishouUploader.Services;

/// <summary>The shop's listed products on the Kuaishou merchant site: query, shelf status, delete.</summary>
public class KuaishouProductManageService
{
    /// <summary>
    /// A page shorter than this ends the query loop.
    /// </summary>
    private const int PageSize = 50;
    // The site's item states (also the status SetStatusAsync sends: 1 on shelf, 0 off shelf).
    private const int StatusOnSale = 1;

    /// <summary>
    /// The returned total is the site's full count, not capped by MaxFetchCount.
    /// </summary>
    public async Task<(List<KuaishouProductItem> products, int total, string message)> QueryProductsAsync(
        Shop shop, KuaishouProductQueryOptions options, IProgress<KuaishouProductQueryProgress>? progress, CancellationToken ct)
    {
        var products = new List<KuaishouProductItem>();
        if (!HasCookie(shop)) return (products, 0, NotSignedIn);
        // Declared outside the try so the catch blocks can return the last total seen.
        var total = 0;
        try
        {
            using var client = PlatformHttp.CreateClient(shop.CookieFilePath);
            for (var page = 1; ; page++)
            {
                // Cancellation is checked before each page request as well as inside it.
                ct.ThrowIfCancellationRequested();
                // A blank status filter is sent as "ALL".
                var request = new JObject
                {
                    ["status"] = string.IsNullOrWhiteSpace(options.StatusFilter) ? "ALL" : options.StatusFilter,
                    ["keyword"] = options.Keyword ?? "",
                    ["pageNum"] = page,
                    ["pageSize"] = PageSize
                };
                // The time filter is sent only when both ends are set; a single end is ignored.
                if (options.CreatedStart.HasValue && options.CreatedEnd.HasValue)
                {
                    request["createTimeStart"] = ToMillis(options.CreatedStart.Value);
                    request["createTimeEnd"] = ToMillis(options.CreatedEnd.Value);
                }

                var answer = await PlatformHttp.PostJsonAsync(client, Base + "/rest/pc/product/manager/list", request, ct);
                // A failure after some pages keeps what was loaded; the message says why it stopped.
                if (!IsOk(answer)) return (products, total, Error(answer, "查询商品失败"));

                // Refreshed from every page, so the last answer's total is the one returned.
                total = (int?)answer["data"]?["total"] ?? 0;
                var pageItems = List(answer["data"]?["list"]).ToList();
                foreach (var item in pageItems)
                {
                    // The cap can stop partway through a page. With a cap of 70, page 1 adds 50
                    // and page 2 adds only 20 of its 50.
                    if (options.MaxFetchCount > 0 && products.Count >= options.MaxFetchCount) break;
                    products.Add(ReadProduct(shop, item));
                }

                // Progress reports the capped target. With a total of 200 and a cap of 70 the
                // target is 70, and the loop stops after page 2 because 70 >= 70.
                var target = options.MaxFetchCount > 0 ? Math.Min(total, options.MaxFetchCount) : total;
                progress?.Report(new KuaishouProductQueryProgress { ShopName = shop.ShopName, Loaded = products.Count, Total = target });
                if (pageItems.Count < PageSize || products.Count >= target) break;
            }

            // Images are fetched only after paging, for products whose MainImage is still blank;
            // ReadProduct does not set it.
            if (options.IncludeImages)
            {
                foreach (var product in products.Where(p => string.IsNullOrWhiteSpace(p.MainImage)))
                {
                    ct.ThrowIfCancellationRequested();
                    // GetMainImageAsync takes no token, so cancellation is seen only between
                    // products. A failed lookup leaves the image null.
                    product.MainImage = await GetMainImageAsync(shop, product.ItemId);
                }
            }
            return (products, total, "查询成功");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Products loaded before cancelling are kept.
            return (products, total, "已取消");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return (products, total, "网络错误: " + ex.Message);
        }
    }

    private static KuaishouProductItem ReadProduct(Shop shop, JObject item)
    {
        // A missing status becomes -1. Any value other than 1 reads as off shelf.
        var status = (int?)item["status"] ?? -1;
        return new KuaishouProductItem
        {
            ItemId = (string?)item["itemId"] ?? "",
            ShopName = shop.ShopName,
            Title = (string?)item["title"] ?? "",
            PriceText = PriceText(item["priceFen"]),
            CreateTime = TimeText(item["createTime"]),
            Stock = (int?)item["stock"] ?? 0,
            IsOnSale = status == StatusOnSale,
            StatusText = status == StatusOnSale ? "在售" : "已下架"
        };
    }

    /// <summary>The main image URL from the product's detail, or null when it has none or the request fails.</summary>
    public async Task<string?> GetMainImageAsync(Shop shop, string itemId)
    {
        // Every failure path here gives null, never an exception.
        if (!HasCookie(shop)) return null;
        try
        {
            using var client = PlatformHttp.CreateClient(shop.CookieFilePath);
            var answer = await PlatformHttp.GetJsonAsync(client,
                Base + "/rest/pc/product/manager/detail?itemId=" + Uri.EscapeDataString(itemId));
            if (!IsOk(answer)) return null;
            // mainImageUrl is preferred; when it is absent, the first entry of imageUrls is used.
            var url = (string?)answer["data"]?["mainImageUrl"]
                      ?? (answer["data"]?["imageUrls"] as JArray)?.FirstOrDefault()?.ToString();
            // A blank URL becomes null, so the caller needs only one check.
            return string.IsNullOrWhiteSpace(url) ? null : url;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return null;
        }
    }

    /// <summary>Puts items on (status 1) or off (status 0) the shelf; one result per item.</summary>
    public Task<List<KuaishouProductActionResult>> SetStatusAsync(Shop shop, IEnumerable<string> itemIds, int status) =>
        BatchAsync(shop, itemIds, "/rest/pc/product/manager/batchUpdateStatus",
            new JObject { ["status"] = status }, status == StatusOnSale ? "上架失败" : "下架失败");

    /// <summary>
    /// The body starts empty; BatchAsync adds the item ids.
    /// </summary>
    public Task<List<KuaishouProductActionResult>> DeleteAsync(Shop shop, IEnumerable<string> itemIds) =>
        BatchAsync(shop, itemIds, "/rest/pc/product/manager/batchDelete", new JObject(), "删除失败");

    /// <summary>
    /// The site answers a batch with one entry per item. When the whole request is refused, or an
    /// item is missing from the answer, that item gets a failure, so the caller always has a
    /// result per item.
    /// </summary>
    private static async Task<List<KuaishouProductActionResult>> BatchAsync(
        Shop shop, IEnumerable<string> itemIds, string path, JObject body, string failText)
    {
        // The ids are materialised once, so the input is enumerated a single time and FailAll and
        // the results share one list.
        var ids = itemIds.ToList();
        List<KuaishouProductActionResult> FailAll(string message) =>
            ids.Select(id => new KuaishouProductActionResult { ItemId = id, Message = message }).ToList();

        // No ids means no request and an empty result list.
        if (ids.Count == 0) return new List<KuaishouProductActionResult>();
        if (!HasCookie(shop)) return FailAll(NotSignedIn);
        try
        {
            using var client = PlatformHttp.CreateClient(shop.CookieFilePath);
            // This writes into the caller's body object; both callers pass a new JObject per call.
            body["itemIds"] = new JArray(ids);
            var answer = await PlatformHttp.PostJsonAsync(client, Base + path, body);
            if (!IsOk(answer)) return FailAll(Error(answer, failText));

            // Results are keyed by itemId. Duplicate entries keep the first one, and entries
            // without an id gather under "".
            var perItem = List(answer["data"]?["results"])
                .GroupBy(r => (string?)r["itemId"] ?? "")
                .ToDictionary(g => g.Key, g => g.First());
            // The output follows the requested ids in order, duplicates included. An id the site
            // left out gets failText, and a failed entry with a blank message also gets failText.
            return ids.Select(id => perItem.TryGetValue(id, out var r)
                ? new KuaishouProductActionResult
                {
                    ItemId = id,
                    Success = (bool?)r["success"] == true,
                    Message = (bool?)r["success"] == true ? "成功" : FirstText((string?)r["message"], failText)
                }
                : new KuaishouProductActionResult { ItemId = id, Message = failText }).ToList();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // A network failure marks every requested id as failed with the same message.
            return FailAll("网络错误: " + ex.Message);
        }
    }

    /// <summary>
    /// Used so a failed item with a blank site message still shows failText.
    /// </summary>
    private static string FirstText(string? text, string fallback) => string.IsNullOrWhiteSpace(text) ? fallback : text;
}
