/*
 * Reads a shop's orders that are waiting to ship, page by page, from the merchant site. It groups
 * them by receiver and full address, then ships a chosen set of one group's orders under one
 * tracking number. Each network method checks for a cookie first and opens its own HttpClient from
 * the shop's cookie file. Site refusals, network errors and cancellation all come back as a result
 * object carrying a message rather than as exceptions. The two courier lookups share
 * ReadCompaniesAsync, and each gives an ExpressCompany.Code of the kind SubmitMergedShipmentAsync
 * needs as expressCode.
 */
using System.Net.Http;
using KuaishouUploader.Models;
using Newtonsoft.Json.Linq;
using static KuaishouUploader.Services.KuaishouMerchantApi;

namespace KuaishouUploader.Services;

/// <summary>The seller's own orders waiting to ship on the Kuaishou merchant site, and shipping them merged by address.</summary>
public class KuaishouOrderService
{
    /// <summary>
    /// A page shorter than this ends the paging loop in GetMergeableOrdersAsync.
    /// </summary>
    private const int PageSize = 50;

    /// <summary>The loaded task records' orders of this shop among the pending orders (a plain id and shop match).</summary>
    public static IEnumerable<SellerOrderItem> FindMotionOrders(IEnumerable<SellerOrderItem> orders, IEnumerable<MotionTaskItem> tasks, string shopName)
    {
        // Only this shop's tasks with a non-blank order id count. The hash set means an order
        // named by several tasks still matches once.
        var ids = tasks.Where(t => t.ShopName == shopName && !string.IsNullOrWhiteSpace(t.OrderId))
            .Select(t => t.OrderId).ToHashSet();
        // Matching is by order id alone; the shop name filters the tasks, not the orders.
        return orders.Where(o => ids.Contains(o.OrderId));
    }

    /// <summary>The site's "too many requests" answer, on which the page keeps the orders it already shows.</summary>
    public static bool IsRateLimitedMessage(string? message) =>
        !string.IsNullOrWhiteSpace(message)
        && new[] { "频繁", "限流", "过快", "too many" }.Any(k => message.Contains(k, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Every order of the shop waiting to ship, grouped as the site merges deliveries: one group
    /// per receiver and full address, each group's orders oldest first.
    /// </summary>
    public async Task<SellerOrdersResult> GetMergeableOrdersAsync(Shop shop, CancellationToken ct)
    {
        // Checked before any request, so a signed-out shop costs no network call.
        if (!HasCookie(shop)) return new SellerOrdersResult { Message = NotSignedIn };
        // Each row keeps the four address parts beside the order, because a group needs them
        // separately while the order only holds the joined Address.
        var rows = new List<(SellerOrderItem Order, string Province, string City, string District, string Town)>();
        try
        {
            // One client serves every page of the loop.
            using var client = PlatformHttp.CreateClient(shop.CookieFilePath);
            for (var page = 1; ; page++)
            {
                var answer = await PlatformHttp.GetJsonAsync(client,
                    $"{Base}/rest/pc/order/list?status=WAIT_DELIVER&pageNum={page}&pageSize={PageSize}", ct);
                // A refusal on any page drops the rows already read and returns only the message,
                // so the caller never gets partial groups.
                if (!IsOk(answer)) return new SellerOrdersResult { Message = Error(answer, "读取待发货订单失败") };

                var pageItems = List(answer["data"]?["list"]).ToList();
                foreach (var item in pageItems)
                {
                    // A missing receiver becomes an empty object, so the name and every address
                    // part read as "".
                    var receiver = item["receiver"] as JObject ?? new JObject();
                    // The parts are trimmed, and indexes 0 to 3 are province, city, district and
                    // town. Address joins only the non-empty parts with spaces, so an empty town
                    // is skipped instead of leaving a double space.
                    var parts = new[] { "province", "city", "district", "town", "address" }
                        .Select(k => ((string?)receiver[k] ?? "").Trim()).ToArray();
                    // A line without "num" counts as 1. For example, lines with num 2 and no num
                    // give Quantity 3 and a summary like "A x2；B x1".
                    var goods = List(item["items"]).ToList();
                    rows.Add((new SellerOrderItem
                    {
                        OrderId = (string?)item["orderId"] ?? "",
                        CreateTime = FromMillis(item["createTime"]),
                        Receiver = ((string?)receiver["name"] ?? "").Trim(),
                        Address = string.Join(" ", parts.Where(p => p.Length > 0)),
                        Quantity = goods.Sum(g => (int?)g["num"] ?? 1),
                        ProductSummary = string.Join("；", goods.Select(g => $"{(string?)g["title"]} x{(int?)g["num"] ?? 1}"))
                    }, parts[0], parts[1], parts[2], parts[3]));
                }

                var total = (int?)answer["data"]?["total"] ?? 0;
                // Paging stops on a short page or once the rows reach the site's total. For
                // example, a total of 120 is read as pages of 50, 50 and 20.
                if (pageItems.Count < PageSize || rows.Count >= total) break;
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // This applies only when the caller's token is cancelled. Any other
            // TaskCanceledException, such as an HttpClient timeout, falls through to the network
            // error below.
            return new SellerOrdersResult { Message = "已取消" };
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new SellerOrdersResult { Message = "网络错误: " + ex.Message };
        }

        // The key compares the trimmed name and joined address as exact strings, so addresses
        // differing in any character form separate groups.
        var groups = rows
            .GroupBy(r => (r.Order.Receiver, r.Order.Address))
            .Select(g =>
            {
                // OrderBy is stable. Orders without a createTime get DateTime.MinValue from
                // FromMillis and sort first.
                var orders = g.Select(r => r.Order).OrderBy(o => o.CreateTime).ToList();
                // The separate address parts come from the first row as read from the site, not
                // from the oldest order.
                var first = g.First();
                // Named after its oldest order, which stays in the group until the group ships.
                var id = orders[0].OrderId;
                // This writes the group id onto each order, so an order alone still identifies its
                // group.
                foreach (var order in orders) order.MergeGroupId = id;
                return new SellerOrderMergeGroup
                {
                    Id = id,
                    Receiver = g.Key.Receiver,
                    Address = g.Key.Address,
                    Province = first.Province,
                    City = first.City,
                    District = first.District,
                    Town = first.Town,
                    Orders = orders
                };
            })
            .ToList();
        // GroupBy keeps the order in which each key first appears, so groups follow the site's
        // listing order.
        return new SellerOrdersResult { Success = true, Message = "读取成功", Groups = groups };
    }

    /// <summary>The courier companies a typed tracking number can belong to, as the site recognises it.</summary>
    public async Task<ExpressIdentifyResult> IdentifyExpressAsync(Shop shop, string expressNo, CancellationToken ct)
    {
        expressNo = (expressNo ?? "").Trim();
        // A null or blank number is rejected here before any cookie check or request; the trimmed
        // value goes into the URL.
        if (expressNo.Length == 0) return new ExpressIdentifyResult { Message = "请先填写快递单号" };
        // The noneText message is used when the site answers yes but lists no usable company.
        return await ReadCompaniesAsync(shop, ct, "未识别到快递公司，请检查单号或单独选择快递公司", client =>
            PlatformHttp.GetJsonAsync(client,
                Base + "/rest/pc/logistics/express/identify?expressNo=" + Uri.EscapeDataString(expressNo), ct));
    }

    /// <summary>The couriers the shop's shipping settings allow for these orders.</summary>
    public async Task<ExpressIdentifyResult> GetShippingTemplateAsync(Shop shop, List<string> orderIds, CancellationToken ct)
    {
        // With no orders selected, no request is sent.
        if (orderIds.Count == 0) return new ExpressIdentifyResult { Message = "请先选择订单" };
        return await ReadCompaniesAsync(shop, ct, "店铺发货设置中没有可用的快递公司", client =>
            PlatformHttp.PostJsonAsync(client, Base + "/rest/pc/logistics/express/available",
                new JObject { ["orderIds"] = new JArray(orderIds) }, ct));
    }

    /// <summary>
    /// Holds the shared cookie check, client, answer parsing and error handling; the delegate
    /// supplies only the request, so both lookups differ just in endpoint and empty-list text.
    /// </summary>
    private static async Task<ExpressIdentifyResult> ReadCompaniesAsync(
        Shop shop, CancellationToken ct, string noneText, Func<HttpClient, Task<JObject>> request)
    {
        if (!HasCookie(shop)) return new ExpressIdentifyResult { Message = NotSignedIn };
        try
        {
            using var client = PlatformHttp.CreateClient(shop.CookieFilePath);
            var answer = await request(client);
            if (!IsOk(answer)) return new ExpressIdentifyResult { Message = Error(answer, "查询快递公司失败") };
            // Entries without an expressCode are dropped, since shipping needs the code.
            var companies = List(answer["data"]?["list"])
                .Select(c => new ExpressCompany { Code = (string?)c["expressCode"] ?? "", Name = (string?)c["expressName"] ?? "" })
                .Where(c => c.Code.Length > 0)
                .ToList();
            // On success the message is empty and the list is non-empty; an empty list carries
            // noneText instead.
            return new ExpressIdentifyResult { Companies = companies, Message = companies.Count > 0 ? "" : noneText };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return new ExpressIdentifyResult { Message = "已取消" };
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new ExpressIdentifyResult { Message = "网络错误: " + ex.Message };
        }
    }

    /// <summary>Ships one batch (see MergedShipmentHelper) of one address group under one tracking number.</summary>
    public async Task<ShipmentSubmitResult> SubmitMergedShipmentAsync(
        Shop shop, List<SellerOrderItem> orders, string expressNo, string expressCode, CancellationToken ct)
    {
        // The input checks come before the cookie check, so missing data is reported even for a
        // signed-out shop.
        if (orders.Count == 0) return new ShipmentSubmitResult { Message = "没有要发货的订单" };
        if (string.IsNullOrWhiteSpace(expressNo) || string.IsNullOrWhiteSpace(expressCode))
            return new ShipmentSubmitResult { Message = "缺少快递单号或快递公司" };
        if (!HasCookie(shop)) return new ShipmentSubmitResult { Message = NotSignedIn };
        try
        {
            using var client = PlatformHttp.CreateClient(shop.CookieFilePath);
            // All order ids go in one request with one tracking number. expressNo is trimmed, but
            // expressCode is sent as given.
            var answer = await PlatformHttp.PostJsonAsync(client, Base + "/rest/pc/order/deliver/merge", new JObject
            {
                ["orderIds"] = new JArray(orders.Select(o => o.OrderId)),
                ["expressNo"] = expressNo.Trim(),
                ["expressCode"] = expressCode
            }, ct);
            // The whole batch gets one outcome; there is no per-order result.
            return IsOk(answer)
                ? new ShipmentSubmitResult { Success = true, Message = "发货成功" }
                : new ShipmentSubmitResult { Message = Error(answer, "提交发货失败") };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return new ShipmentSubmitResult { Message = "已取消" };
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new ShipmentSubmitResult { Message = "网络错误: " + ex.Message };
        }
    }
}
