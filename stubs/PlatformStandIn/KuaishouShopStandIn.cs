// Plain stand-in for the Kuaishou merchant site (s.kwaixiaodian.com): who is signed in, and the
// shop's freight templates, for AccountService.VerifyShopAsync and KuaishouFreightService.
namespace PlatformStandIn;

public sealed class KuaishouShopStandIn
{
    public const string Host = "s.kwaixiaodian.com";

    public sealed class Merchant
    {
        /// <summary>The session cookie that signs this merchant in; any other value is signed out.</summary>
        public string CookieName { get; set; } = "kuaishou.shop.b_st";
        public string CookieValue { get; set; } = "";
        public string UserName { get; set; } = "";
        public string ShopName { get; set; } = "";
        public List<FreightTemplate> FreightTemplates { get; } = new();
    }

    public sealed class FreightTemplate
    {
        public long Id { get; set; }
        public string Name { get; set; } = "";
        public bool Used { get; set; }
    }

    public List<Merchant> Merchants { get; } = new();

    public KuaishouShopStandIn(StandInServer server)
    {
        server.Map(Host, "GET", "/gateway/pc/workbench/service/stable/info",
            r => Answer(r, m => new { userInfo = new { userName = m.UserName } }));
        server.Map(Host, "GET", "/rest/app/merchant/user/info",
            r => Answer(r, m => new { nickName = m.UserName }));
        server.Map(Host, "GET", "/gateway/pc/shop/info",
            r => Answer(r, m => new { shopName = m.ShopName }));
        server.Map(Host, "GET", "/rest/pc/logistics/template/list", r => Answer(r, m =>
        {
            var page = int.TryParse(r.Query.GetValueOrDefault("pageNum"), out var p) && p > 0 ? p : 1;
            var size = int.TryParse(r.Query.GetValueOrDefault("pageSize"), out var s) && s > 0 ? s : 20;
            var list = m.FreightTemplates.Skip((page - 1) * size).Take(size)
                .Select(t => new { id = t.Id, name = t.Name, used = t.Used });
            return new { list, total = m.FreightTemplates.Count };
        }));
    }

    private StandInResponse Answer(StandInRequest request, Func<Merchant, object> data)
    {
        Merchant? merchant;
        lock (Merchants)
            merchant = Merchants.FirstOrDefault(m =>
                m.CookieValue.Length > 0 && request.Cookies.TryGetValue(m.CookieName, out var v) && v == m.CookieValue);
        return merchant == null
            ? StandInResponse.Json(new { result = 109, error_msg = "登录已失效，请重新登录" })
            : StandInResponse.Json(new { result = 1, data = data(merchant) });
    }
}
