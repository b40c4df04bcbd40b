// Plain stand-in for JST (sc.scm121.com): the goods publish and distribute-to-shop endpoints that
// UploadService calls. Published goods and distributions are kept in memory; each shop can be
// given a daily limit of new items.
using Newtonsoft.Json.Linq;

namespace PlatformStandIn;

public sealed class JstUploadStandIn
{
    private const string Host = "sc.scm121.com";
    private readonly object _gate = new();
    private int _nextSpu = 1000;

    public JstUploadStandIn(StandInServer server)
    {
        server.Map(Host, "POST", "/api/goods/publish", Publish);
        server.Map(Host, "POST", "/api/goods/distribute", Distribute);
    }

    /// <summary>Published goods by spu id (the body the client sent).</summary>
    public Dictionary<string, JObject> Goods { get; } = new();

    /// <summary>(shop id, spu id, freight template id) of every distribution accepted, in order.</summary>
    public List<(string ShopId, string SpuId, string FreightTemplateId)> Distributed { get; } = new();

    /// <summary>Shop id → how many new items the shop may still take today; absent = no limit.</summary>
    public Dictionary<string, int> DailyLimit { get; } = new();

    private StandInResponse Publish(StandInRequest request)
    {
        if (request.Cookies.Count == 0) return Answer(false, "登录已失效，请重新登录");
        var goods = request.Json;
        if (string.IsNullOrWhiteSpace((string?)goods["title"])) return Answer(false, "商品标题不能为空");
        if ((decimal?)goods["price"] is not > 0) return Answer(false, "商品价格必须大于0");
        lock (_gate)
        {
            var spuId = "SPU" + _nextSpu++;
            Goods[spuId] = goods;
            return Answer(true, "发布成功", new JObject { ["spuId"] = spuId });
        }
    }

    private StandInResponse Distribute(StandInRequest request)
    {
        if (request.Cookies.Count == 0) return Answer(false, "登录已失效，请重新登录");
        var shopId = (string?)request.Json["shopId"] ?? "";
        var spuId = (string?)request.Json["spuId"] ?? "";
        lock (_gate)
        {
            if (!Goods.ContainsKey(spuId)) return Answer(false, "商品不存在: " + spuId);
            if (DailyLimit.TryGetValue(shopId, out var left))
            {
                if (left <= 0) return Answer(false, "该店铺今日新增商品数已达上限，请明日再试");
                DailyLimit[shopId] = left - 1;
            }
            Distributed.Add((shopId, spuId, (string?)request.Json["freightTemplateId"] ?? ""));
            return Answer(true, "铺货成功", new JObject { ["itemId"] = "KS" + spuId });
        }
    }

    private static StandInResponse Answer(bool success, string message, JToken? data = null) =>
        StandInResponse.Json(new JObject
        {
            ["success"] = success,
            ["code"] = success ? 0 : 1,
            ["message"] = message,
            ["data"] = data ?? JValue.CreateNull()
        });
}
