/*
 * Drives the Kuaishou merchant services (coupons, product queries, shelf status, deletion, main
 * images, AI videos and mergeable orders) against a simulated merchant site on the per-test
 * server. Each test first seeds the site's Products, Coupons, Orders or Couriers collections
 * directly. It then checks both the services' returned results and the site's own state. The
 * constructor writes a one-cookie file so the shared shop counts as signed in. The last test uses
 * a shop whose cookie file never exists, to show the services refuse before any request is sent.
 */
using KuaishouUploader.Models;
using KuaishouUploader.Services;
using PlatformStandIn;
using Xunit;
using Site = PlatformStandIn.KuaishouMerchantStandIn;

namespace KuaishouUploader.Tests;

public class KuaishouMerchantTests : TestEnvironment
{
    private readonly Site _site;
    private readonly Shop _shop;

    public KuaishouMerchantTests()
    {
        _site = new Site(Server);
        var cookieFile = Path.Combine(DataHome, "shop.json");
        // The services read the shop's cookies from this file, so it must exist before any call; a
        // missing file is the signed-out case at the end.
        File.WriteAllText(cookieFile, "{\"cookies\":[{\"name\":\"kuaishou.shop.b\",\"value\":\"s1\"}]}");
        _shop = new Shop { ShopName = "小店A", CookieFilePath = cookieFile };
    }

    /// <summary>
    /// Reports on the calling thread at once, unlike Progress&lt;T&gt;, which posts to a captured
    /// context or the thread pool. The lists filled by reports are therefore complete as soon as
    /// the awaited query returns.
    /// </summary>
    private sealed class Sync<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }

    /// <summary>
    /// ItemId joins title, status, age and index, so separate calls never collide. Each item is a
    /// minute older than the previous one, and 1250 fen shows as ¥12.50.
    /// </summary>
    private void AddProducts(int count, string title, int status = 1, int daysAgo = 0)
    {
        for (var i = 0; i < count; i++)
            _site.Products.Add(new Site.Product
            {
                ItemId = $"{title}{status}{daysAgo}-{i}", Title = title + i, PriceFen = 1250, Status = status,
                CreateTime = DateTime.Now.AddDays(-daysAgo).AddMinutes(-i), MainImageUrl = $"https://img/{i}.jpg"
            });
    }

    private Task<(List<KuaishouProductItem> products, int total, string message)> Query(string status, string keyword = "") =>
        new KuaishouProductManageService().QueryProductsAsync(_shop,
            new KuaishouProductQueryOptions { StatusFilter = status, Keyword = keyword }, null, CancellationToken.None);

    [Fact]
    public async Task Coupon_created_is_listed_and_can_be_ended_only_once()
    {
        var service = new CouponService();
        // Amount is in yuan and the site stores fen, so 5.5 becomes 550.
        var created = await service.CreateCouponAsync(_shop, new CouponCreateOptions
        {
            CouponName = "满百减五", Threshold = 100m, Amount = 5.5m, Stock = 200, ValidDays = 7, ReceivePerLimit = 1
        });
        Assert.True(created.Success, created.Message);
        Assert.Equal(550, _site.Coupons.Single().ReduceFen);

        var (active, total, message) = await service.QueryCouponsAsync(_shop, "满百", 50, 1, activeOnly: true);
        Assert.Equal("查询成功", message);
        var coupon = Assert.Single(active);
        Assert.Equal((created.CouponId, "小店A", 1, true), (coupon.CouponId, coupon.ShopName, total, coupon.CanEnd));

        Assert.True((await service.EndCouponAsync(_shop, created.CouponId)).Success);
        // Ending a coupon a second time must fail and carry a message.
        var again = await service.EndCouponAsync(_shop, created.CouponId);
        Assert.False(again.Success);
        Assert.NotEmpty(again.Message);

        // Once ended, the coupon drops out of the active-only list. It is still returned when
        // activeOnly is false, now with CanEnd false.
        Assert.Empty((await service.QueryCouponsAsync(_shop, "", 50, 1, activeOnly: true)).coupons);
        Assert.False(Assert.Single((await service.QueryCouponsAsync(_shop, "", 50, 1, activeOnly: false)).coupons).CanEnd);
    }

    [Fact]
    public async Task Product_query_filters_by_status_keyword_and_dates_and_stops_at_max_fetch_count()
    {
        // Seeds 60 on-sale 保温杯 items from today, 3 off-sale ones, 3 on-sale items with another
        // title and 2 on-sale ones 20 days old; only the 60 pass every filter.
        AddProducts(60, "保温杯");
        AddProducts(3, "保温杯", status: 0);
        AddProducts(3, "雨伞");
        AddProducts(2, "保温杯", daysAgo: 20);
        var reports = new List<KuaishouProductQueryProgress>();

        // The window runs from six days ago to 23:59:59 today, which excludes the 20-day-old
        // items. MaxFetchCount 55 caps the fetch although 60 match.
        var (products, total, message) = await new KuaishouProductManageService().QueryProductsAsync(_shop,
            new KuaishouProductQueryOptions
            {
                StatusFilter = "ON_SALE", Keyword = "保温杯", MaxFetchCount = 55,
                CreatedStart = DateTime.Today.AddDays(-6), CreatedEnd = DateTime.Today.AddDays(1).AddSeconds(-1)
            },
            new Sync<KuaishouProductQueryProgress>(reports.Add), CancellationToken.None);

        Assert.Equal("查询成功", message);
        Assert.Equal(60, total);
        Assert.Equal(55, products.Count);
        Assert.All(products, p => Assert.True(p.IsOnSale && p.Title.StartsWith("保温杯") && p.ShopName == "小店A"));
        Assert.Equal("¥12.50", products[0].PriceText);
        // Progress arrives per page: 50 after the first page, then 55 when the cap is reached.
        // Total reports the cap of 55, while the returned total counts all 60 matches.
        Assert.Equal(new[] { (50, 55), (55, 55) }, reports.Select(r => (r.Loaded, r.Total)));
    }

    [Fact]
    public async Task Off_shelf_then_on_shelf_changes_the_status()
    {
        AddProducts(2, "台灯");
        var service = new KuaishouProductManageService();
        var id = _site.Products[0].ItemId;

        // Status 0 takes items off sale and 1 restores them. Results come per id, so the unknown
        // id fails without stopping the real one.
        var down = await service.SetStatusAsync(_shop, new[] { id, "missing" }, 0);
        Assert.True(down.Single(r => r.ItemId == id).Success);
        Assert.False(down.Single(r => r.ItemId == "missing").Success);
        Assert.DoesNotContain((await Query("ON_SALE")).products, p => p.ItemId == id);
        Assert.False(Assert.Single((await Query("OFF_SALE")).products).IsOnSale);

        Assert.True(Assert.Single(await service.SetStatusAsync(_shop, new[] { id }, 1)).Success);
        Assert.True((await Query("ALL")).products.Single(p => p.ItemId == id).IsOnSale);
    }

    [Fact]
    public async Task Delete_refuses_items_on_sale_and_removes_off_shelf_items()
    {
        AddProducts(1, "台灯");
        var service = new KuaishouProductManageService();
        var id = _site.Products[0].ItemId;

        // An item still on sale is refused with a message naming 下架; the same delete succeeds
        // after SetStatusAsync with 0.
        var refused = Assert.Single(await service.DeleteAsync(_shop, new[] { id }));
        Assert.False(refused.Success);
        Assert.Contains("下架", refused.Message);

        await service.SetStatusAsync(_shop, new[] { id }, 0);
        Assert.True(Assert.Single(await service.DeleteAsync(_shop, new[] { id })).Success);
        Assert.Empty((await Query("ALL")).products);
    }

    [Fact]
    public async Task Main_image_comes_from_the_product_detail()
    {
        AddProducts(1, "台灯");
        var service = new KuaishouProductManageService();

        // Returns the URL seeded for index 0, and null rather than an error for an unknown item.
        Assert.Equal("https://img/0.jpg", await service.GetMainImageAsync(_shop, _site.Products[0].ItemId));
        Assert.Null(await service.GetMainImageAsync(_shop, "missing"));
    }

    [Fact]
    public async Task Ai_video_query_reports_each_page_of_products_on_sale()
    {
        AddProducts(25, "围巾");
        AddProducts(2, "围巾", status: 0);
        AddProducts(2, "手套");
        var pages = new List<(int Page, int Count)>();

        // Of the 29 items seeded, only the 25 on-sale 围巾 match. A limit of 0 returns all 25, while
        // 21 below stops at 21.
        var (products, summary) = await new KuaishouAiVideoService().QueryProductsAsync(_shop, "围巾", 0,
            new Sync<KuaishouAiVideoQueryProgress>(p => pages.Add((p.PageNum, p.NewProducts.Count))));

        Assert.Equal("查询成功", summary);
        Assert.Equal(25, products.Count);
        // Pages hold 20 items, so 25 matches arrive as 20 on page 1 and 5 on page 2.
        Assert.Equal(new[] { (1, 20), (2, 5) }, pages);
        Assert.Equal(21, (await new KuaishouAiVideoService().QueryProductsAsync(_shop, "围巾", 21, null)).products.Count);
    }

    [Fact]
    public async Task Ai_video_is_created_and_published_only_when_asked()
    {
        AddProducts(2, "围巾");
        var service = new KuaishouAiVideoService();
        var (products, _) = await service.QueryProductsAsync(_shop, "", 0, null);

        var published = await service.CreateAiVideoAsync(_shop, products[0], autoPublish: true, CancellationToken.None);
        var unpublished = await service.CreateAiVideoAsync(_shop, products[1], autoPublish: false, CancellationToken.None);

        Assert.True(published.Success && unpublished.Success);
        Assert.True(_site.Videos.Single(v => v.ItemId == products[0].ItemId).Published);
        Assert.False(_site.Videos.Single(v => v.ItemId == products[1].ItemId).Published);
    }

    /// <summary>
    /// Orders differ only in receiver and street address; Num 2 later appears as Quantity.
    /// </summary>
    private void AddOrder(string id, string receiver, int hoursAgo, string address = "幸福路 1 号") =>
        _site.Orders.Add(new Site.Order
        {
            OrderId = id, ReceiverName = receiver, Province = "浙江省", City = "杭州市", District = "西湖区",
            Address = address, ItemTitle = "保温杯", Num = 2, CreateTime = DateTime.Now.AddHours(-hoursAgo)
        });

    [Fact]
    public async Task Pending_orders_come_back_grouped_by_receiver_oldest_first_and_rate_limit_is_recognised()
    {
        // Same receiver and address: A1 is 9 hours old, A2 2 and A3 1, so oldest first gives A1,
        // A2, A3. C1's other address makes its own group, giving three groups with B1.
        AddOrder("A2", "张三", 2);
        AddOrder("B1", "李四", 5);
        AddOrder("A1", "张三", 9);
        AddOrder("A3", "张三", 1);
        AddOrder("C1", "张三", 3, address: "长安街 2 号");
        var service = new KuaishouOrderService();

        var result = await service.GetMergeableOrdersAsync(_shop, CancellationToken.None);

        Assert.True(result.Success, result.Message);
        var zhang = result.Groups.Single(g => g.Receiver == "张三" && g.Address.EndsWith("幸福路 1 号"));
        Assert.Equal(new[] { "A1", "A2", "A3" }, zhang.Orders.Select(o => o.OrderId));
        Assert.All(zhang.Orders, o => Assert.Equal(zhang.Id, o.MergeGroupId));
        Assert.Equal(3, result.Groups.Count);
        Assert.Equal(2, zhang.Orders[0].Quantity);

        // With the site throttling, the failure text must satisfy IsRateLimitedMessage, and an
        // ordinary error text must not.
        _site.RateLimited = true;
        var limited = await service.GetMergeableOrdersAsync(_shop, CancellationToken.None);
        Assert.False(limited.Success);
        Assert.True(KuaishouOrderService.IsRateLimitedMessage(limited.Message));
        Assert.False(KuaishouOrderService.IsRateLimitedMessage("订单不存在或已发货"));
    }

    [Fact]
    public async Task Typed_number_is_identified_and_a_group_ships_in_batches_then_leaves_the_list()
    {
        _site.Couriers.Add(new Site.Courier { Code = "YTO", Name = "圆通速递", Prefix = "YT" });
        _site.Couriers.Add(new Site.Courier { Code = "ZTO", Name = "中通快递", Prefix = "75" });
        // Twelve orders for one receiver, from A00 at 20 hours old down to A11 at 9, plus one
        // unrelated order.
        for (var i = 0; i < 12; i++) AddOrder($"A{i:00}", "张三", 20 - i);
        AddOrder("B1", "李四", 1);
        var service = new KuaishouOrderService();
        var group = (await service.GetMergeableOrdersAsync(_shop, CancellationToken.None)).Groups.Single(g => g.Receiver == "张三");

        // Surrounding spaces are trimmed and the YT prefix selects YTO. SF000 matches no prefix,
        // so the list is empty and a message explains.
        var identified = await service.IdentifyExpressAsync(_shop, " YT1234567890 ", CancellationToken.None);
        var company = Assert.Single(identified.Companies);
        Assert.Equal("YTO", company.Code);
        var unknown = await service.IdentifyExpressAsync(_shop, "SF000", CancellationToken.None);
        Assert.Empty(unknown.Companies);
        Assert.NotEmpty(unknown.Message);

        var batches = MergedShipmentHelper.ChunkOrdersByGroupId(group.Orders);
        // The group of 12 is split into batches of 10 and 2, each sent with the same tracking
        // number.
        Assert.Equal(new[] { 10, 2 }, batches.Select(b => b.Count));
        foreach (var batch in batches)
        {
            var sent = await service.SubmitMergedShipmentAsync(_shop, batch, "YT1234567890", company.Code, CancellationToken.None);
            Assert.True(sent.Success, sent.Message);
        }

        var after = await service.GetMergeableOrdersAsync(_shop, CancellationToken.None);
        // Shipped orders leave the pending list, leaving only B1.
        Assert.Equal("B1", Assert.Single(Assert.Single(after.Groups).Orders).OrderId);
    }

    [Fact]
    public async Task A_shop_without_cookies_is_asked_to_sign_in_without_a_request()
    {
        var shop = new Shop { ShopName = "小店B", CookieFilePath = Path.Combine(DataHome, "none.json") };

        var orders = await new KuaishouOrderService().GetMergeableOrdersAsync(shop, CancellationToken.None);
        var coupons = await new CouponService().QueryCouponsAsync(shop, "", 50, 1, true);

        Assert.False(orders.Success);
        Assert.Contains("登录", orders.Message);
        Assert.Contains("登录", coupons.message);
        // Nothing reached the server: both services return a sign-in message before sending.
        Assert.Empty(Server.Received);
    }
}
