// Plain stand-in for JST (聚水潭, sc.scm121.com): the account endpoints (user info, store list, goods
// quota, goods list and goods delete). Accounts are found by any cookie value equal to their token.
using Newtonsoft.Json.Linq;

namespace PlatformStandIn;

public sealed class JstStandIn
{
    public const string Host = "sc.scm121.com";

    public sealed class Account
    {
        public string Token { get; set; } = "";
        public string UserName { get; set; } = "";
        public string Mobile { get; set; } = "";
        public bool Expired { get; set; }
        public int MaxSpuQty { get; set; } = 1000;
        /// <summary>(shopId, shopName, platform "kuaishou" / "douyin" / ...)</summary>
        public List<(string ShopId, string ShopName, string Platform)> Stores { get; } = new();
        /// <summary>SPU ids of the goods in the account; deleting removes them.</summary>
        public List<string> Goods { get; } = new();
        /// <summary>While above zero, each delete is refused as busy and this counts down.</summary>
        public int BusyAnswers { get; set; }
        /// <summary>When set, deletes are refused with a risk check.</summary>
        public bool RiskCheck { get; set; }
        public int DeleteTasks { get; set; }
    }

    public List<Account> Accounts { get; } = new();

    public JstStandIn(StandInServer server)
    {
        server.Map(Host, "GET", "/api/user/info", r => WithAccount(r, a =>
            Ok(new JObject { ["userName"] = a.UserName, ["mobile"] = a.Mobile })));

        server.Map(Host, "POST", "/api/shop/list", r => WithAccount(r, a =>
        {
            var (index, size) = Paging(r.Json);
            var list = new JArray(a.Stores.Skip((index - 1) * size).Take(size)
                .Select(s => new JObject { ["shopId"] = s.ShopId, ["shopName"] = s.ShopName, ["platform"] = s.Platform }));
            return Ok(new JObject { ["list"] = list, ["total"] = a.Stores.Count });
        }));

        server.Map(Host, "GET", "/api/goods/quota", r => WithAccount(r, a =>
            Ok(new JObject { ["spuTotal"] = a.Goods.Count, ["maxSpuQty"] = a.MaxSpuQty, ["canAddGoods"] = a.Goods.Count < a.MaxSpuQty })));

        server.Map(Host, "POST", "/api/goods/list", r => WithAccount(r, a =>
        {
            var (index, size) = Paging(r.Json);
            var list = new JArray(a.Goods.Skip((index - 1) * size).Take(size).Select(id => new JObject { ["spuId"] = id }));
            return Ok(new JObject { ["list"] = list, ["total"] = a.Goods.Count });
        }));

        server.Map(Host, "POST", "/api/goods/delete", r => WithAccount(r, a =>
        {
            if (a.RiskCheck)
                return StandInResponse.Json(new { code = 1003, msg = "操作存在风险，请完成滑块验证后再试" });
            if (a.BusyAnswers > 0)
            {
                a.BusyAnswers--;
                return StandInResponse.Json(new { code = 1002, msg = "有商品正在删除中，请稍后再试" });
            }
            var ids = (r.Json["spuIds"] as JArray ?? new JArray()).Select(t => (string?)t).ToList();
            int removed = a.Goods.RemoveAll(g => ids.Contains(g));
            a.DeleteTasks++;
            return Ok(new JObject { ["taskId"] = "DEL" + a.DeleteTasks, ["count"] = removed });
        }));
    }

    private StandInResponse WithAccount(StandInRequest r, Func<Account, StandInResponse> answer)
    {
        Account? account;
        lock (Accounts) account = Accounts.FirstOrDefault(a => r.Cookies.Values.Contains(a.Token));
        // A signed-out session gets the login page, as the real site answers.
        if (account == null || account.Expired)
            return StandInResponse.Text("<html><title>登录</title></html>", "text/html; charset=utf-8");
        lock (account) return answer(account);
    }

    private static (int Index, int Size) Paging(JObject body) =>
        (Math.Max(1, (int?)body["pageIndex"] ?? 1), Math.Max(1, (int?)body["pageSize"] ?? 20));

    private static StandInResponse Ok(JObject data) => StandInResponse.Json(new JObject { ["code"] = 0, ["data"] = data });
}
