// Plain stand-in for the Douyin shop back office's order endpoints (fxg.jinritemai.com): the
// order list by page, an order's receiver and its detail, over orders a test sets up. A request
// without the shop's session cookie is answered as a lapsed login.
using Newtonsoft.Json.Linq;

namespace PlatformStandIn;

public sealed class DouyinOrderStandIn
{
    public sealed class Order
    {
        public string OrderId { get; set; } = "";
        public string StatusText { get; set; } = "待发货";
        public DateTime Created { get; set; } = DateTime.Now;
        public string ProductId { get; set; } = "";
        public string ProductName { get; set; } = "";
        public string Image { get; set; } = "";
        public int PayFen { get; set; }
        public string MaskedName { get; set; } = "";
        public string Name { get; set; } = "";
        public string Mobile { get; set; } = "";
        public string Ext { get; set; } = "";
        public string Province { get; set; } = "";
        public string City { get; set; } = "";
        public string Town { get; set; } = "";
        public string Detail { get; set; } = "";
    }

    public const string Host = "fxg.jinritemai.com";

    public List<Order> Orders { get; } = new();
    public string SessionCookie { get; set; } = "sessionid";
    public string SessionValue { get; set; } = "dy-session";

    public DouyinOrderStandIn(StandInServer server)
    {
        server.Map(Host, "GET", "/api/order/searchlist", List);
        server.Map(Host, "GET", "/api/order/receiveinfo", r => WithOrder(r, o => new JObject
        {
            ["receive_info"] = new JObject
            {
                ["post_receiver"] = o.Name, ["post_tel"] = o.Mobile, ["extension"] = o.Ext,
                ["post_addr"] = Address(o)
            }
        }));
        server.Map(Host, "GET", "/api/order/orderDetail", r => WithOrder(r, o => new JObject
        {
            ["product_item"] = new JArray(new JObject { ["img"] = o.Image })
        }));
    }

    private bool SignedIn(StandInRequest r) => r.Cookies.TryGetValue(SessionCookie, out var v) && v == SessionValue;

    private StandInResponse List(StandInRequest r)
    {
        if (!SignedIn(r)) return StandInResponse.Json(new { code = 10008, msg = "登录已失效" });
        var page = int.Parse(r.Query["page"]);
        var size = int.Parse(r.Query["pageSize"]);
        var rows = Orders.OrderByDescending(o => o.Created).Skip(page * size).Take(size).Select(o => new JObject
        {
            ["shop_order_id"] = o.OrderId,
            ["order_status_desc"] = o.StatusText,
            ["create_time"] = new DateTimeOffset(o.Created).ToUnixTimeSeconds(),
            ["receiver_info"] = new JObject { ["post_receiver"] = o.MaskedName, ["post_addr"] = Address(o) },
            ["product_item"] = new JArray(new JObject
            {
                ["product_id"] = o.ProductId, ["product_name"] = o.ProductName, ["img"] = o.Image,
                ["combo_num"] = 1, ["pay_amount"] = o.PayFen
            })
        });
        return StandInResponse.Json(new JObject { ["code"] = 0, ["data"] = new JArray(rows), ["total"] = Orders.Count });
    }

    private StandInResponse WithOrder(StandInRequest r, Func<Order, JObject> data)
    {
        if (!SignedIn(r)) return StandInResponse.Json(new { code = 10008, msg = "登录已失效" });
        var order = Orders.FirstOrDefault(o => o.OrderId == r.Query["order_id"]);
        return order == null
            ? StandInResponse.Json(new { code = 40004, msg = "订单不存在" })
            : StandInResponse.Json(new JObject { ["code"] = 0, ["data"] = data(order) });
    }

    private static JObject Address(Order o) => new()
    {
        ["province"] = new JObject { ["name"] = o.Province },
        ["city"] = new JObject { ["name"] = o.City },
        ["town"] = new JObject { ["name"] = o.Town },
        ["detail"] = o.Detail
    };
}
