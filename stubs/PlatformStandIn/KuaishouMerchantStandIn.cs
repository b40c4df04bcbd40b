// Plain stand-in for the Kuaishou merchant site (s.kwaixiaodian.com): shop coupons, listed products,
// AI product videos, the seller's orders waiting to ship, courier lookup and merged delivery.
// State lives in the public lists below, which a test fills; every answer is computed from it.
using Newtonsoft.Json.Linq;

namespace PlatformStandIn;

public sealed class KuaishouMerchantStandIn
{
    public const string Host = "s.kwaixiaodian.com";
    public const string RateLimitMessage = "请求过于频繁，请稍后再试";
    public const int MaxOrdersPerDelivery = 10;

    public sealed class Coupon
    {
        public string CouponId { get; set; } = "";
        public string Name { get; set; } = "";
        public long ThresholdFen { get; set; }
        public long ReduceFen { get; set; }
        public int TotalStock { get; set; }
        public int ReceivePerLimit { get; set; }
        /// <summary>How many buyers have taken one; a test sets it.</summary>
        public int ReceivedCount { get; set; }
        public long StartTime { get; set; }
        public long EndTime { get; set; }
        /// <summary>0 not started, 1 running, 2 ended.</summary>
        public int Status { get; set; } = 1;
    }

    public sealed class Product
    {
        public string ItemId { get; set; } = "";
        public string Title { get; set; } = "";
        public long PriceFen { get; set; }
        public int Stock { get; set; }
        /// <summary>1 on sale, 0 off shelf.</summary>
        public int Status { get; set; } = 1;
        public DateTime CreateTime { get; set; } = DateTime.Now;
        public string MainImageUrl { get; set; } = "";
    }

    public sealed class Video
    {
        public string VideoId { get; set; } = "";
        public string ItemId { get; set; } = "";
        public bool Published { get; set; }
    }

    public sealed class Order
    {
        public string OrderId { get; set; } = "";
        public DateTime CreateTime { get; set; } = DateTime.Now;
        public string ReceiverName { get; set; } = "";
        public string Province { get; set; } = "";
        public string City { get; set; } = "";
        public string District { get; set; } = "";
        public string Town { get; set; } = "";
        public string Address { get; set; } = "";
        public string ItemTitle { get; set; } = "";
        public int Num { get; set; } = 1;
        public string ExpressNo { get; set; } = "";
        public string ExpressCode { get; set; } = "";
        public bool Shipped => ExpressNo.Length > 0;
    }

    /// <summary>A courier the shop may ship with; a tracking number starting with Prefix is theirs.</summary>
    public sealed class Courier
    {
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public string Prefix { get; set; } = "";
    }

    public List<Coupon> Coupons { get; } = new();
    public List<Product> Products { get; } = new();
    public List<Video> Videos { get; } = new();
    public List<Order> Orders { get; } = new();
    public List<Courier> Couriers { get; } = new();
    /// <summary>When set, every endpoint answers with the site's rate-limit refusal.</summary>
    public bool RateLimited { get; set; }

    private readonly object _gate = new();
    private int _nextId = 1000;

    public KuaishouMerchantStandIn(StandInServer server)
    {
        void Map(string method, string path, Func<StandInRequest, JObject> handler) =>
            server.Map(Host, method, path, request => StandInResponse.Json(Guard(request, handler)));

        Map("POST", "/rest/pc/marketing/coupon/create", CreateCoupon);
        Map("POST", "/rest/pc/marketing/coupon/end", EndCoupon);
        Map("POST", "/rest/pc/marketing/coupon/list", ListCoupons);
        Map("POST", "/rest/pc/product/manager/list", ListProducts);
        Map("GET", "/rest/pc/product/manager/detail", ProductDetail);
        Map("POST", "/rest/pc/product/manager/batchUpdateStatus", r => PerItem(r, p =>
        {
            p.Status = (int?)r.Json["status"] == 1 ? 1 : 0;
            return null;
        }));
        Map("POST", "/rest/pc/product/manager/batchDelete", r => PerItem(r, p =>
        {
            if (p.Status == 1) return "在售商品不能删除，请先下架";
            Products.Remove(p);
            return null;
        }));
        Map("POST", "/rest/pc/aigc/video/product/list", ListAiVideoProducts);
        Map("POST", "/rest/pc/aigc/video/create", CreateVideo);
        Map("POST", "/rest/pc/aigc/video/publish", PublishVideo);
        Map("GET", "/rest/pc/order/list", ListOrders);
        Map("GET", "/rest/pc/logistics/express/identify", r =>
            Ok(new JObject { ["list"] = CourierList(Couriers.Where(c =>
                (r.Query.GetValueOrDefault("expressNo") ?? "").StartsWith(c.Prefix, StringComparison.OrdinalIgnoreCase))) }));
        Map("POST", "/rest/pc/logistics/express/available", AvailableCouriers);
        Map("POST", "/rest/pc/order/deliver/merge", DeliverMerged);
    }

    private JObject Guard(StandInRequest request, Func<StandInRequest, JObject> handler)
    {
        lock (_gate)
        {
            if (RateLimited) return Fail(RateLimitMessage, 429);
            if (request.Cookies.Count == 0) return Fail("请先登录", 109);
            return handler(request);
        }
    }

    private static JObject Ok(JToken data) => new() { ["result"] = 1, ["data"] = data };
    private static JObject Fail(string message, int code = 0) => new() { ["result"] = code, ["error_msg"] = message };
    private static long Millis(DateTime time) => new DateTimeOffset(time).ToUnixTimeMilliseconds();
    private static bool Matches(string keyword, params string[] fields) =>
        keyword.Length == 0 || fields.Any(f => f.Contains(keyword, StringComparison.OrdinalIgnoreCase));

    private static JObject Page<T>(IEnumerable<T> items, JObject request, Func<T, JObject> write)
    {
        var all = items.ToList();
        var size = Math.Max(1, (int?)request["pageSize"] ?? 20);
        var page = Math.Max(1, (int?)request["pageNum"] ?? 1);
        return Ok(new JObject
        {
            ["total"] = all.Count,
            ["list"] = new JArray(all.Skip((page - 1) * size).Take(size).Select(write))
        });
    }

    private JObject CreateCoupon(StandInRequest r)
    {
        var body = r.Json;
        var name = (string?)body["couponName"] ?? "";
        var threshold = (long?)body["thresholdFen"] ?? 0;
        var reduce = (long?)body["reduceFen"] ?? 0;
        var stock = (int?)body["totalStock"] ?? 0;
        if (name.Length == 0 || name.Length > 20) return Fail("优惠券名称需为 1-20 个字");
        if (reduce <= 0 || reduce >= threshold) return Fail("优惠金额需大于 0 且小于使用门槛");
        if (stock <= 0) return Fail("发行量需大于 0");
        var coupon = new Coupon
        {
            CouponId = "C" + _nextId++,
            Name = name,
            ThresholdFen = threshold,
            ReduceFen = reduce,
            TotalStock = stock,
            ReceivePerLimit = (int?)body["receivePerLimit"] ?? 1,
            StartTime = (long?)body["startTime"] ?? 0,
            EndTime = (long?)body["endTime"] ?? 0
        };
        Coupons.Add(coupon);
        return Ok(new JObject { ["couponId"] = coupon.CouponId });
    }

    private JObject EndCoupon(StandInRequest r)
    {
        var coupon = Coupons.FirstOrDefault(c => c.CouponId == (string?)r.Json["couponId"]);
        if (coupon == null) return Fail("优惠券不存在");
        if (coupon.Status != 1) return Fail("优惠券不在进行中，不能结束");
        coupon.Status = 2;
        return Ok(new JObject());
    }

    private JObject ListCoupons(StandInRequest r)
    {
        var body = r.Json;
        var keyword = (string?)body["keyword"] ?? "";
        var statuses = (body["statusList"] as JArray)?.Select(s => (int)s).ToList() ?? new List<int>();
        var found = Coupons.Where(c => (statuses.Count == 0 || statuses.Contains(c.Status)) && Matches(keyword, c.Name, c.CouponId))
            .Reverse();
        return Page(found, body, c => new JObject
        {
            ["couponId"] = c.CouponId,
            ["couponName"] = c.Name,
            ["thresholdFen"] = c.ThresholdFen,
            ["reduceFen"] = c.ReduceFen,
            ["totalStock"] = c.TotalStock,
            ["receivedCount"] = c.ReceivedCount,
            ["startTime"] = c.StartTime,
            ["endTime"] = c.EndTime,
            ["status"] = c.Status
        });
    }

    private JObject ListProducts(StandInRequest r)
    {
        var body = r.Json;
        int? status = ((string?)body["status"] ?? "ALL") switch
        {
            "ON_SALE" => 1,
            "OFF_SALE" => 0,
            "ALL" => null,
            _ => -1
        };
        if (status == -1) return Fail("不支持的商品状态");
        var keyword = (string?)body["keyword"] ?? "";
        var from = (long?)body["createTimeStart"] ?? long.MinValue;
        var to = (long?)body["createTimeEnd"] ?? long.MaxValue;
        var found = Products
            .Where(p => (status == null || p.Status == status) && Matches(keyword, p.Title, p.ItemId)
                        && Millis(p.CreateTime) >= from && Millis(p.CreateTime) <= to)
            .OrderByDescending(p => p.CreateTime);
        return Page(found, body, p => new JObject
        {
            ["itemId"] = p.ItemId,
            ["title"] = p.Title,
            ["priceFen"] = p.PriceFen,
            ["stock"] = p.Stock,
            ["status"] = p.Status,
            ["createTime"] = Millis(p.CreateTime)
        });
    }

    private JObject ProductDetail(StandInRequest r)
    {
        var product = Products.FirstOrDefault(p => p.ItemId == r.Query.GetValueOrDefault("itemId"));
        if (product == null) return Fail("商品不存在");
        return Ok(new JObject
        {
            ["itemId"] = product.ItemId,
            ["title"] = product.Title,
            ["mainImageUrl"] = product.MainImageUrl,
            ["imageUrls"] = new JArray(product.MainImageUrl)
        });
    }

    /// <summary>A batch product action: the change returns null when done, or why it was refused.</summary>
    private JObject PerItem(StandInRequest r, Func<Product, string?> change)
    {
        var ids = (r.Json["itemIds"] as JArray)?.Select(t => (string?)t ?? "").ToList() ?? new List<string>();
        if (ids.Count == 0) return Fail("请选择商品");
        var results = new JArray();
        foreach (var id in ids)
        {
            var product = Products.FirstOrDefault(p => p.ItemId == id);
            var refusal = product == null ? "商品不存在" : change(product);
            results.Add(new JObject { ["itemId"] = id, ["success"] = refusal == null, ["message"] = refusal ?? "" });
        }
        return Ok(new JObject { ["results"] = results });
    }

    // Only products on sale can get an AI video.
    private JObject ListAiVideoProducts(StandInRequest r)
    {
        var keyword = (string?)r.Json["keyword"] ?? "";
        var found = Products.Where(p => p.Status == 1 && Matches(keyword, p.Title, p.ItemId)).OrderByDescending(p => p.CreateTime);
        return Page(found, r.Json, p => new JObject
        {
            ["itemId"] = p.ItemId,
            ["title"] = p.Title,
            ["mainImageUrl"] = p.MainImageUrl,
            ["priceFen"] = p.PriceFen,
            ["videoCount"] = Videos.Count(v => v.ItemId == p.ItemId)
        });
    }

    private JObject CreateVideo(StandInRequest r)
    {
        var product = Products.FirstOrDefault(p => p.ItemId == (string?)r.Json["itemId"]);
        if (product == null || product.Status != 1) return Fail("商品不存在或未在售，不能生成视频");
        var video = new Video { VideoId = "V" + _nextId++, ItemId = product.ItemId };
        Videos.Add(video);
        return Ok(new JObject { ["videoId"] = video.VideoId });
    }

    private JObject PublishVideo(StandInRequest r)
    {
        var video = Videos.FirstOrDefault(v => v.VideoId == (string?)r.Json["videoId"] && v.ItemId == (string?)r.Json["itemId"]);
        if (video == null) return Fail("视频不存在");
        if (video.Published) return Fail("视频已发布");
        video.Published = true;
        return Ok(new JObject());
    }

    private JObject ListOrders(StandInRequest r)
    {
        if (r.Query.GetValueOrDefault("status") != "WAIT_DELIVER") return Fail("不支持的订单状态");
        var request = new JObject
        {
            ["pageNum"] = int.TryParse(r.Query.GetValueOrDefault("pageNum"), out var page) ? page : 1,
            ["pageSize"] = int.TryParse(r.Query.GetValueOrDefault("pageSize"), out var size) ? size : 20
        };
        return Page(Orders.Where(o => !o.Shipped).OrderByDescending(o => o.CreateTime), request, o => new JObject
        {
            ["orderId"] = o.OrderId,
            ["createTime"] = Millis(o.CreateTime),
            ["receiver"] = new JObject
            {
                ["name"] = o.ReceiverName,
                ["province"] = o.Province,
                ["city"] = o.City,
                ["district"] = o.District,
                ["town"] = o.Town,
                ["address"] = o.Address
            },
            ["items"] = new JArray(new JObject { ["title"] = o.ItemTitle, ["num"] = o.Num })
        });
    }

    private static JArray CourierList(IEnumerable<Courier> couriers) =>
        new(couriers.Select(c => new JObject { ["expressCode"] = c.Code, ["expressName"] = c.Name }));

    private JObject AvailableCouriers(StandInRequest r)
    {
        var ids = (r.Json["orderIds"] as JArray)?.Select(t => (string?)t).ToList() ?? new List<string?>();
        if (ids.Count == 0 || ids.Any(id => !Orders.Any(o => o.OrderId == id && !o.Shipped)))
            return Fail("订单不存在或已发货");
        return Ok(new JObject { ["list"] = CourierList(Couriers) });
    }

    private JObject DeliverMerged(StandInRequest r)
    {
        var body = r.Json;
        var ids = (body["orderIds"] as JArray)?.Select(t => (string?)t).ToList() ?? new List<string?>();
        var orders = ids.Select(id => Orders.FirstOrDefault(o => o.OrderId == id && !o.Shipped)).ToList();
        if (ids.Count == 0 || orders.Any(o => o == null)) return Fail("订单不存在或已发货");
        if (ids.Count > MaxOrdersPerDelivery) return Fail($"单次合并发货最多 {MaxOrdersPerDelivery} 笔订单");
        if (orders.Select(o => (o!.ReceiverName, o.Province, o.City, o.District, o.Town, o.Address)).Distinct().Count() > 1)
            return Fail("订单收货信息不一致，不能合并发货");
        var expressNo = (string?)body["expressNo"] ?? "";
        var courier = Couriers.FirstOrDefault(c => c.Code == (string?)body["expressCode"]);
        if (courier == null) return Fail("快递公司不可用");
        if (!expressNo.StartsWith(courier.Prefix, StringComparison.OrdinalIgnoreCase)) return Fail("快递单号与快递公司不符");
        foreach (var order in orders)
        {
            order!.ExpressNo = expressNo;
            order.ExpressCode = courier.Code;
        }
        return Ok(new JObject());
    }
}
