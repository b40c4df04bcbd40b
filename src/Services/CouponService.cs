/*
 * Creates, ends and lists one shop's coupons by posting JSON to the merchant site with a client
 * built from the shop's cookie file. The base URL, answer check, error text and amount and time
 * conversions come from the statically imported KuaishouMerchantApi members. Each method first
 * checks that the shop has a cookie and, if not, returns a not-signed-in result without sending a
 * request. Each also turns network failures and timeouts into a message instead of throwing.
 */
using System.Net.Http;
using KuaishouUploader.Models;
using Newtonsoft.Json.Linq;
using static KuaishouUploader.Services.KuaishouMerchantApi;

namespace KuaishouUploader.Services;

/// <summary>Shop coupons (满减券) on the Kuaishou merchant site.</summary>
public class CouponService
{
    // The site's coupon states; only a running coupon can still be ended.
    private const int StatusNotStarted = 0;
    /// <summary>
    /// StatusRunning is also the only status sent as a filter when QueryCouponsAsync is asked for
    /// active coupons only.
    /// </summary>
    private const int StatusRunning = 1;

    /// <summary>
    /// Amounts go through ToFen and times through ToMillis, while Stock and ReceivePerLimit are
    /// sent as given.
    /// </summary>
    public async Task<CouponCreateResult> CreateCouponAsync(Shop shop, CouponCreateOptions options)
    {
        if (!HasCookie(shop)) return new CouponCreateResult { Message = NotSignedIn };
        try
        {
            using var client = PlatformHttp.CreateClient(shop.CookieFilePath);
            // The coupon starts at the moment of the request: with ValidDays 7, endTime is now
            // plus seven days.
            var now = DateTime.Now;
            var answer = await PlatformHttp.PostJsonAsync(client, Base + "/rest/pc/marketing/coupon/create", new JObject
            {
                ["couponName"] = options.CouponName,
                ["thresholdFen"] = ToFen(options.Threshold),
                ["reduceFen"] = ToFen(options.Amount),
                ["totalStock"] = options.Stock,
                ["receivePerLimit"] = options.ReceivePerLimit,
                ["startTime"] = ToMillis(now),
                ["endTime"] = ToMillis(now.AddDays(options.ValidDays))
            });
            // A refused answer gives Success false with the site's reason or the fallback text,
            // and CouponId stays empty.
            if (!IsOk(answer)) return new CouponCreateResult { Message = Error(answer, "创建优惠券失败") };
            // An accepted answer without data.couponId still counts as success, with an empty
            // CouponId.
            return new CouponCreateResult
            {
                Success = true,
                CouponId = (string?)answer["data"]?["couponId"] ?? "",
                Message = "创建成功"
            };
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Only network failures and timeouts are caught; other exceptions leave the method.
            return new CouponCreateResult { Message = "网络错误: " + ex.Message };
        }
    }

    public async Task<CouponCreateResult> EndCouponAsync(Shop shop, string couponId)
    {
        // Every outcome carries back the id it was given, so the caller can match each result to
        // its row.
        if (!HasCookie(shop)) return new CouponCreateResult { CouponId = couponId, Message = NotSignedIn };
        try
        {
            using var client = PlatformHttp.CreateClient(shop.CookieFilePath);
            var answer = await PlatformHttp.PostJsonAsync(client, Base + "/rest/pc/marketing/coupon/end",
                new JObject { ["couponId"] = couponId });
            return IsOk(answer)
                ? new CouponCreateResult { Success = true, CouponId = couponId, Message = "已结束" }
                : new CouponCreateResult { CouponId = couponId, Message = Error(answer, "结束优惠券失败") };
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new CouponCreateResult { CouponId = couponId, Message = "网络错误: " + ex.Message };
        }
    }

    /// <summary>
    /// One page of the shop's coupons. The message is exactly "查询成功" on success (the page
    /// counts a shop as queried only on that text); otherwise it is the reason.
    /// </summary>
    public async Task<(List<CouponItem> coupons, int total, string message)> QueryCouponsAsync(
        Shop shop, string keyword, int pageSize, int page, bool activeOnly)
    {
        // The same list is returned, empty, on every failure, so callers never get null.
        var coupons = new List<CouponItem>();
        if (!HasCookie(shop)) return (coupons, 0, NotSignedIn);
        try
        {
            using var client = PlatformHttp.CreateClient(shop.CookieFilePath);
            // Page and page size are clamped to at least 1, so page 0 asks for the first page.
            var answer = await PlatformHttp.PostJsonAsync(client, Base + "/rest/pc/marketing/coupon/list", new JObject
            {
                ["keyword"] = keyword ?? "",
                ["pageNum"] = Math.Max(1, page),
                ["pageSize"] = Math.Max(1, pageSize),
                // "已生效" on the page means running coupons; an empty list asks for every state.
                ["statusList"] = activeOnly ? new JArray(StatusRunning) : new JArray()
            });
            // A refused query returns total 0 with the site's reason and never the success text.
            if (!IsOk(answer)) return (coupons, 0, Error(answer, "查询优惠券失败"));

            var data = answer["data"];
            // Each item that List yields for data.list becomes one row tagged with this shop's
            // name.
            foreach (var item in List(data?["list"]))
            {
                // A missing status becomes -1, and any status other than 0 or 1 shows as 已结束 and
                // cannot be ended.
                var status = (int?)item["status"] ?? -1;
                coupons.Add(new CouponItem
                {
                    CouponId = (string?)item["couponId"] ?? "",
                    ShopName = shop.ShopName,
                    CouponName = (string?)item["couponName"] ?? "",
                    Threshold = ToYuan(item["thresholdFen"]),
                    Amount = ToYuan(item["reduceFen"]),
                    Stock = (int?)item["totalStock"] ?? 0,
                    ReceivedCount = (int?)item["receivedCount"] ?? 0,
                    StatusText = status switch { StatusNotStarted => "未开始", StatusRunning => "进行中", _ => "已结束" },
                    ValidText = $"{TimeText(item["startTime"])} 至 {TimeText(item["endTime"])}",
                    CanEnd = status == StatusRunning
                });
            }
            // The total falls back to the number of rows on this page when the answer has none.
            return (coupons, (int?)data?["total"] ?? coupons.Count, "查询成功");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return (coupons, 0, "网络错误: " + ex.Message);
        }
    }
}
