// Plain stand-in for the 1688 member address API (h5api.m.1688.com mtop calls): checks each call's
// signature against the h5 token cookie, and keeps the purchase account's address book in memory.
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace PlatformStandIn;

public sealed class Alibaba1688StandIn
{
    public const string Host = "h5api.m.1688.com";

    /// <summary>The address book; each entry has addressId, fullName, mobile, province, city, district, address, isDefault.</summary>
    public List<JObject> Addresses { get; } = new();

    public Alibaba1688StandIn(StandInServer server)
    {
        server.Map(Host, "POST", "/h5/*", Handle);
    }

    private StandInResponse Handle(StandInRequest r)
    {
        var token = r.Cookies.TryGetValue("_m_h5_tk", out var tk) ? tk.Split('_')[0] : "";
        var data = r.Form.TryGetValue("data", out var d) ? d : "{}";
        var expected = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes($"{token}&{r.Query["t"]}&{r.Query["appKey"]}&{data}"))).ToLowerInvariant();
        if (token.Length == 0 || expected != r.Query["sign"])
            return Answer("FAIL_SYS_TOKEN_EXOIRED::令牌过期", new JObject());

        var body = JObject.Parse(data);
        switch (r.Query["api"])
        {
            case "mtop.1688.member.receiveaddress.list":
                return Answer("SUCCESS::调用成功", new JObject { ["addresses"] = new JArray(Addresses) });
            case "mtop.1688.member.receiveaddress.add":
                if ((bool?)body["isDefault"] == true) Addresses.ForEach(a => a["isDefault"] = false);
                body["addressId"] = Addresses.Count + 1;
                Addresses.Add(body);
                return Answer("SUCCESS::调用成功", new JObject { ["addressId"] = body["addressId"] });
            case "mtop.1688.member.receiveaddress.setdefault":
                Addresses.ForEach(a => a["isDefault"] = (int?)a["addressId"] == (int?)body["addressId"]);
                return Answer("SUCCESS::调用成功", new JObject());
            default:
                return Answer("FAIL_SYS_API_NOT_FOUNDED::API不存在", new JObject());
        }
    }

    private static StandInResponse Answer(string ret, JObject data) =>
        StandInResponse.Json(new JObject { ["ret"] = new JArray(ret), ["data"] = data });
}
