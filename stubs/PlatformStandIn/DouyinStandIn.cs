// Plain stand-in for the Douyin shop site (fxg.jinritemai.com: freight templates, regions, product
// list, product-template map and binding, material space), the JST endpoints that publish to a
// Douyin shop and list its templates (sc.scm121.com), and 1688 offer pages (detail.1688.com).
// One shop's state is kept in memory; tests fill it and read it back.
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace PlatformStandIn;

public sealed class DouyinStandIn
{
    private const string Fxg = "fxg.jinritemai.com";
    private const string Jst = "sc.scm121.com";
    private readonly object _gate = new();
    private long _nextId = 7000000000;

    public sealed class Template
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public JObject Body { get; set; } = new();
    }

    public sealed class Item
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public long PriceFen { get; set; }
        public bool OnSale { get; set; } = true;
        public long CreateTime { get; set; }
        public string TemplateId { get; set; } = "";
        public List<string> Images { get; set; } = new();
    }

    public sealed class Material
    {
        public string Id { get; set; } = "";
        public string Url { get; set; } = "";
        public string Md5 { get; set; } = "";
        public long Size { get; set; }
        public long CreateTime { get; set; }
        public bool InBin { get; set; }
    }

    /// <summary>The shop cookie a request must carry; without it the site answers "not logged in".</summary>
    public string SessionCookie { get; set; } = "sessionid";
    /// <summary>The __token the site wants on its URLs; empty = not checked.</summary>
    public string Token { get; set; } = "";
    public List<Template> Templates { get; } = new();
    public List<Item> Products { get; } = new();
    /// <summary>Product ids the bind endpoint refuses (e.g. under review).</summary>
    public HashSet<string> BindRefused { get; } = new();
    public List<Material> Materials { get; } = new();
    public long CapacityLimit { get; set; } = 5L * 1024 * 1024 * 1024;
    /// <summary>Province code → (name, cities code → name).</summary>
    public Dictionary<string, (string Name, Dictionary<string, string> Cities)> Regions { get; } = new();

    /// <summary>Bodies JST received for Douyin publishing, in order.</summary>
    public List<JObject> Published { get; } = new();
    /// <summary>JST shop id → publishes still allowed today; absent = no limit.</summary>
    public Dictionary<string, int> DailyLimit { get; } = new();
    /// <summary>Title words whose category needs a licence; such a publish without qualifications is refused.</summary>
    public List<string> LicenceWords { get; } = new();

    /// <summary>1688 offer id → price shown on its page; null = a page without a price.</summary>
    public Dictionary<string, string?> OfferPrices { get; } = new();

    public DouyinStandIn(StandInServer server)
    {
        server.Map(Fxg, "GET", "/api/freight/template/list", r => Guard(r, ListTemplates));
        server.Map(Fxg, "POST", "/api/freight/template/create", r => Guard(r, CreateTemplate));
        server.Map(Fxg, "GET", "/api/freight/region/list", _ => ListRegions());
        server.Map(Fxg, "GET", "/product/tproduct/list", r => Guard(r, ListProducts));
        server.Map(Fxg, "GET", "/product/tproduct/freightMap", r => Guard(r, FreightMap));
        server.Map(Fxg, "POST", "/product/tproduct/batchEditFreight", r => Guard(r, BindFreight));
        server.Map(Fxg, "GET", "/api/material/capacity", r => Guard(r, Capacity));
        server.Map(Fxg, "GET", "/api/material/list", r => Guard(r, ListMaterials));
        server.Map(Fxg, "GET", "/api/material/productImages", r => Guard(r, ProductImages));
        server.Map(Fxg, "POST", "/api/material/recycle", r => Guard(r, Recycle));
        server.Map(Fxg, "POST", "/api/material/recycleBin/clear", r => Guard(r, PurgeBin));
        server.Map(Jst, "POST", "/api/douyin/goods/publish", JstPublish);
        server.Map(Jst, "GET", "/api/douyin/freight/templates", JstTemplates);
        server.Map("detail.1688.com", "GET", "/offer/*", OfferPage);
    }

    private StandInResponse Guard(StandInRequest r, Func<StandInRequest, JObject> handler)
    {
        if (!r.Cookies.ContainsKey(SessionCookie))
            return StandInResponse.Json(new JObject { ["code"] = 10008, ["msg"] = "登录已失效，请重新登录" });
        if (Token.Length > 0 && r.Query.GetValueOrDefault("__token") != Token)
            return StandInResponse.Json(new JObject { ["code"] = 10001, ["msg"] = "请求令牌无效" });
        lock (_gate) return StandInResponse.Json(handler(r));
    }

    private static JObject Ok(JToken? data) => new() { ["code"] = 0, ["msg"] = "success", ["data"] = data };
    private static JObject Fail(int code, string msg) => new() { ["code"] = code, ["msg"] = msg };

    private static (int Page, int Size) Paging(StandInRequest r)
    {
        var page = int.TryParse(r.Query.GetValueOrDefault("page"), out var p) ? p : 0;
        var size = int.TryParse(r.Query.GetValueOrDefault("pageSize"), out var s) && s > 0 ? s : 20;
        return (page, size);
    }

    private static JObject PageOf<T>(StandInRequest r, List<T> all, Func<T, JToken> map)
    {
        var (page, size) = Paging(r);
        return new JObject
        {
            ["code"] = 0,
            ["msg"] = "success",
            ["data"] = new JArray(all.Skip(page * size).Take(size).Select(map)),
            ["total"] = all.Count
        };
    }

    private JObject ListTemplates(StandInRequest r) =>
        PageOf(r, Templates, t => new JObject { ["id"] = t.Id, ["name"] = t.Name });

    private JObject CreateTemplate(StandInRequest r)
    {
        var body = r.Json;
        var name = ((string?)body["template"]?["template_name"] ?? "").Trim();
        if (name.Length == 0) return Fail(40001, "模板名称不能为空");
        if (Templates.Any(t => t.Name == name)) return Fail(40002, "模板名称已存在");
        if (body["columns"] is not JArray { Count: > 0 }) return Fail(40003, "缺少计费规则");
        var id = (_nextId++).ToString();
        Templates.Add(new Template { Id = id, Name = name, Body = body });
        return Ok(new JObject { ["id"] = id });
    }

    private StandInResponse ListRegions() => StandInResponse.Json(Ok(new JArray(Regions.Select(p => new JObject
    {
        ["code"] = p.Key,
        ["name"] = p.Value.Name,
        ["children"] = new JArray(p.Value.Cities.Select(c => new JObject { ["code"] = c.Key, ["name"] = c.Value }))
    }))));

    private JObject ListProducts(StandInRequest r)
    {
        var tab = r.Query.GetValueOrDefault("tab") ?? "all";
        var name = r.Query.GetValueOrDefault("name") ?? "";
        var list = Products
            .Where(p => tab == "all" || (tab == "on_sale") == p.OnSale)
            .Where(p => name.Length == 0 || p.Name.Contains(name))
            .OrderByDescending(p => p.CreateTime).ToList();
        return PageOf(r, list, p => new JObject
        {
            ["product_id"] = p.Id,
            ["name"] = p.Name,
            ["img"] = p.Images.FirstOrDefault() ?? "",
            ["price_lower"] = p.PriceFen,
            ["price_higher"] = p.PriceFen,
            ["stock_num"] = 100,
            ["status"] = p.OnSale ? 0 : 1,
            ["create_time"] = p.CreateTime
        });
    }

    private JObject FreightMap(StandInRequest r)
    {
        var ids = (r.Query.GetValueOrDefault("product_ids") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);
        var list = Products.Where(p => ids.Length == 0 || ids.Contains(p.Id)).ToList();
        return PageOf(r, list, p => new JObject
        {
            ["product_id"] = p.Id,
            ["freight_id"] = p.TemplateId,
            ["freight_name"] = Templates.FirstOrDefault(t => t.Id == p.TemplateId)?.Name ?? ""
        });
    }

    private JObject BindFreight(StandInRequest r)
    {
        var templateId = (string?)r.Json["freight_id"] ?? "";
        if (Templates.All(t => t.Id != templateId)) return Fail(40004, "运费模板不存在");
        var results = new JArray();
        foreach (var id in (r.Json["product_ids"]?.Values<string>() ?? Enumerable.Empty<string>()).OfType<string>())
        {
            var p = Products.FirstOrDefault(x => x.Id == id);
            if (p == null || BindRefused.Contains(id))
            {
                results.Add(new JObject { ["product_id"] = id, ["code"] = 1, ["msg"] = p == null ? "商品不存在" : "商品审核中，暂不可编辑" });
                continue;
            }
            p.TemplateId = templateId;
            results.Add(new JObject { ["product_id"] = id, ["code"] = 0 });
        }
        return Ok(results);
    }

    private JObject Capacity(StandInRequest r) => Ok(new JObject
    {
        ["used_size"] = Materials.Sum(m => m.Size),
        ["total_size"] = CapacityLimit,
        ["material_num"] = Materials.Count(m => !m.InBin),
        ["product_num"] = Products.Count
    });

    private JObject ListMaterials(StandInRequest r) =>
        PageOf(r, Materials.Where(m => !m.InBin).ToList(), m => new JObject
        {
            ["material_id"] = m.Id,
            ["url"] = m.Url,
            ["md5"] = m.Md5,
            ["size"] = m.Size,
            ["create_time"] = m.CreateTime
        });

    private JObject ProductImages(StandInRequest r) =>
        PageOf(r, Products, p => new JObject { ["product_id"] = p.Id, ["images"] = new JArray(p.Images) });

    private JObject Recycle(StandInRequest r)
    {
        var failed = new JArray();
        foreach (var id in (r.Json["material_ids"]?.Values<string>() ?? Enumerable.Empty<string>()).OfType<string>())
        {
            var m = Materials.FirstOrDefault(x => x.Id == id && !x.InBin);
            if (m == null) failed.Add(new JObject { ["material_id"] = id, ["msg"] = "素材不存在" });
            else m.InBin = true;
        }
        return Ok(new JObject { ["failed"] = failed });
    }

    private JObject PurgeBin(StandInRequest r)
    {
        var deleted = Materials.RemoveAll(m => m.InBin);
        return Ok(new JObject { ["deleted"] = deleted });
    }

    private static StandInResponse JstAnswer(bool success, string message, JToken? data = null) =>
        StandInResponse.Json(new JObject
        {
            ["success"] = success,
            ["code"] = success ? 0 : 1,
            ["message"] = message,
            ["data"] = data ?? JValue.CreateNull()
        });

    private StandInResponse JstPublish(StandInRequest r)
    {
        if (r.Cookies.Count == 0) return JstAnswer(false, "登录已失效，请重新登录");
        var body = r.Json;
        var shopId = (string?)body["shopId"] ?? "";
        var title = (string?)body["title"] ?? "";
        if (shopId.Length == 0) return JstAnswer(false, "缺少店铺");
        if ((decimal?)body["price"] is not > 0) return JstAnswer(false, "商品价格必须大于0");
        if (LicenceWords.Any(title.Contains) && body["qualifications"] is not JArray { Count: > 0 })
            return JstAnswer(false, "该类目需上传资质（营业执照/食品经营许可证）");
        lock (_gate)
        {
            if (DailyLimit.TryGetValue(shopId, out var left))
            {
                if (left <= 0) return JstAnswer(false, "今日上架商品次数已达上限（1000次），请明日再试");
                DailyLimit[shopId] = left - 1;
            }
            Published.Add(body);
            var productId = (_nextId++).ToString();
            // The published product is then on sale in the shop (the shop site lists it).
            Products.Add(new Item
            {
                Id = productId,
                Name = title,
                PriceFen = (long)((decimal)body["price"]! * 100),
                CreateTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                TemplateId = (string?)body["costTemplateId"] ?? ""
            });
            return JstAnswer(true, "发布成功", new JObject { ["spuId"] = "SPU" + productId, ["productId"] = productId });
        }
    }

    private StandInResponse JstTemplates(StandInRequest r)
    {
        if (r.Cookies.Count == 0) return JstAnswer(false, "登录已失效，请重新登录");
        if (string.IsNullOrWhiteSpace(r.Query.GetValueOrDefault("shopId"))) return JstAnswer(false, "缺少店铺");
        lock (_gate)
            return JstAnswer(true, "ok", new JArray(Templates.Select(t => new JObject { ["id"] = t.Id, ["name"] = t.Name })));
    }

    private StandInResponse OfferPage(StandInRequest r)
    {
        var m = Regex.Match(r.Path, @"^/offer/(\d+)\.html$");
        if (!m.Success || !OfferPrices.TryGetValue(m.Groups[1].Value, out var price))
            return StandInResponse.Text("<html><body>商品不存在</body></html>", "text/html; charset=utf-8", 404);
        var data = new JObject { ["offerId"] = m.Groups[1].Value };
        if (price != null) data["priceDisplay"] = price;
        return StandInResponse.Text(
            $"<html><head><title>1688</title></head><body><script>window.__INIT_DATA={data.ToString(Newtonsoft.Json.Formatting.None)};</script></body></html>",
            "text/html; charset=utf-8");
    }
}
