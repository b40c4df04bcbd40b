using System.Net.Http;
using KuaishouUploader.Models;
using Newtonsoft.Json.Linq;
using static KuaishouUploader.Services.KuaishouMerchantApi;

namespace KuaishouUploader.Services;

/// <summary>The merchant site's AI product videos: which products can get one, and making (and publishing) one.</summary>
public class KuaishouAiVideoService
{
    private const int PageSize = 20;

    /// <summary>
    /// Pages through the shop's products that can get an AI video, reporting each page as it
    /// arrives. The summary is exactly "查询成功" on success; otherwise it is the reason, and the
    /// products loaded before the failure are still returned.
    /// </summary>
    public async Task<(List<KuaishouAiVideoProductItem> products, string summary)> QueryProductsAsync(
        Shop shop, string keyword, int maxFetchCount, IProgress<KuaishouAiVideoQueryProgress>? progress)
    {
        var products = new List<KuaishouAiVideoProductItem>();
        if (!HasCookie(shop)) return (products, NotSignedIn);
        try
        {
            using var client = PlatformHttp.CreateClient(shop.CookieFilePath);
            for (var page = 1; ; page++)
            {
                var answer = await PlatformHttp.PostJsonAsync(client, Base + "/rest/pc/aigc/video/product/list", new JObject
                {
                    ["keyword"] = keyword ?? "",
                    ["pageNum"] = page,
                    ["pageSize"] = PageSize
                });
                if (!IsOk(answer)) return (products, Error(answer, "查询商品失败"));

                var pageItems = List(answer["data"]?["list"]).ToList();
                var fresh = new List<KuaishouAiVideoProductItem>();
                foreach (var item in pageItems)
                {
                    if (maxFetchCount > 0 && products.Count >= maxFetchCount) break;
                    var videoCount = (int?)item["videoCount"] ?? 0;
                    var product = new KuaishouAiVideoProductItem
                    {
                        ItemId = (string?)item["itemId"] ?? "",
                        ShopName = shop.ShopName,
                        Title = (string?)item["title"] ?? "",
                        MainImage = (string?)item["mainImageUrl"],
                        PriceText = PriceText(item["priceFen"]),
                        VideoCount = videoCount,
                        Status = videoCount > 0 ? $"已有 {videoCount} 个视频" : "未生成"
                    };
                    products.Add(product);
                    fresh.Add(product);
                }

                if (fresh.Count > 0)
                    progress?.Report(new KuaishouAiVideoQueryProgress { NewProducts = fresh, PageNum = page });
                var total = (int?)answer["data"]?["total"] ?? 0;
                if (pageItems.Count < PageSize || products.Count >= total
                    || (maxFetchCount > 0 && products.Count >= maxFetchCount))
                    break;
            }
            return (products, "查询成功");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return (products, "网络错误: " + ex.Message);
        }
    }

    /// <summary>
    /// Asks the site to make the AI video of one product and, when autoPublish, publishes the
    /// made video to the product.
    /// </summary>
    public async Task<(bool Success, string Message)> CreateAiVideoAsync(
        Shop shop, KuaishouAiVideoProductItem product, bool autoPublish, CancellationToken ct)
    {
        if (!HasCookie(shop)) return (false, NotSignedIn);
        try
        {
            using var client = PlatformHttp.CreateClient(shop.CookieFilePath);
            var created = await PlatformHttp.PostJsonAsync(client, Base + "/rest/pc/aigc/video/create",
                new JObject { ["itemId"] = product.ItemId }, ct);
            if (!IsOk(created)) return (false, "生成失败: " + Error(created, "未知错误"));

            var videoId = (string?)created["data"]?["videoId"] ?? "";
            if (!autoPublish) return (true, "已生成");

            var published = await PlatformHttp.PostJsonAsync(client, Base + "/rest/pc/aigc/video/publish",
                new JObject { ["itemId"] = product.ItemId, ["videoId"] = videoId }, ct);
            // The video exists even when publishing fails; the message says so, so it is not made twice.
            return IsOk(published)
                ? (true, "已生成并发布")
                : (false, "已生成，发布失败: " + Error(published, "未知错误"));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return (false, "已停止");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return (false, "网络错误: " + ex.Message);
        }
    }
}
