using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace KuaishouUploader.Services;

/// <summary>
/// Makes an order's receiver the default delivery address of the 1688 purchase account, so that
/// the 1688 order page picks it. Calls the 1688 member address API (mtop over h5api.m.1688.com)
/// with the saved 1688 login; each call is signed with the login's h5 token as that API requires.
/// </summary>
public class Alibaba1688AddressClient
{
    private const string ApiBase = "https://h5api.m.1688.com/h5/";
    private const string AppKey = "12574478";
    private const string ListApi = "mtop.1688.member.receiveaddress.list";
    private const string AddApi = "mtop.1688.member.receiveaddress.add";
    private const string SetDefaultApi = "mtop.1688.member.receiveaddress.setdefault";

    public class Receiver
    {
        public string Name { get; set; } = "";
        public string Mobile { get; set; } = "";
        public string Ext { get; set; } = "";
        public string Province { get; set; } = "";
        public string City { get; set; } = "";
        public string District { get; set; } = "";
        public string Detail { get; set; } = "";
    }

    public async Task<AddressResult> EnsureDefaultAddressAsync(Receiver receiver)
    {
        var cookie = AlibabaLoginState.CookieHeader();
        // The _m_h5_tk cookie holds the token, an underscore, then more text. Only the part before
        // the first underscore signs requests, so "abc_123" gives "abc". If the cookie appears
        // twice, the last one wins.
        var token = cookie.Split("; ").Select(p => p.Split('=', 2))
            .Where(p => p.Length == 2 && p[0] == "_m_h5_tk").Select(p => p[1].Split('_')[0]).LastOrDefault();
        if (string.IsNullOrWhiteSpace(token))
            throw new InvalidOperationException("1688 登录态缺失（没有 h5 Token），请先登录1688");

        // No cookie file is passed; the 1688 login travels only in the Cookie header set below.
        using var client = PlatformHttp.CreateClient(null);
        client.DefaultRequestHeaders.TryAddWithoutValidation("Cookie", cookie);
        // A virtual (privacy) number is only reachable with its extension, so the extension rides
        // on the receiver name where the courier sees it.
        var fullName = string.IsNullOrWhiteSpace(receiver.Ext) ? receiver.Name : $"{receiver.Name}[{receiver.Ext}]";

        var list = await CallAsync(client, token, ListApi, new JObject());
        // An address counts as existing only when name (with extension), mobile, detail and
        // district all match exactly. Province and city are not compared. A change in any matched
        // field adds a new entry instead.
        var existing = (list["addresses"] as JArray ?? new JArray()).OfType<JObject>().FirstOrDefault(a =>
            (string?)a["fullName"] == fullName && (string?)a["mobile"] == receiver.Mobile
            && (string?)a["address"] == receiver.Detail && (string?)a["district"] == receiver.District);
        if (existing != null)
        {
            // setdefault is skipped when the match already is the default, which saves a call.
            if ((bool?)existing["isDefault"] != true)
                await CallAsync(client, token, SetDefaultApi, new JObject { ["addressId"] = existing["addressId"] });
            return new AddressResult { Message = "1688 地址簿已有该收件地址，已设为默认" };
        }

        await CallAsync(client, token, AddApi, new JObject
        {
            ["fullName"] = fullName,
            ["mobile"] = receiver.Mobile,
            ["province"] = receiver.Province,
            ["city"] = receiver.City,
            ["district"] = receiver.District,
            ["address"] = receiver.Detail,
            ["isDefault"] = true
        });
        return new AddressResult { Message = "已把收件地址写入 1688 地址簿并设为默认" };
    }

    private static async Task<JObject> CallAsync(HttpClient client, string token, string api, JObject data)
    {
        // The same millisecond stamp must go into both the sign and the URL's t, or the API
        // rejects the call.
        var t = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
        // The sign covers this exact JSON text, so the form field must send this same string and
        // not a re-serialised copy.
        var json = data.ToString(Formatting.None);
        var sign = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes($"{token}&{t}&{AppKey}&{json}"))).ToLowerInvariant();
        var url = $"{ApiBase}{api}/1.0/?jsv=2.6.1&appKey={AppKey}&t={t}&sign={sign}&api={api}&v=1.0&type=json&dataType=json";
        using var content = new FormUrlEncodedContent(new Dictionary<string, string> { ["data"] = json });
        using var response = await client.PostAsync(PlatformHttp.Resolve(url), content);
        var answer = JObject.Parse(await response.Content.ReadAsStringAsync());
        // ret is an array whose first entry begins with "SUCCESS" on success. A missing ret
        // becomes "" and falls through to the error.
        var ret = (string?)answer["ret"]?.FirstOrDefault() ?? "";
        if (ret.StartsWith("SUCCESS", StringComparison.Ordinal)) return answer["data"] as JObject ?? new JObject();
        // Token or session errors get their own message so the user knows to log in to 1688 again.
        if (ret.Contains("TOKEN", StringComparison.OrdinalIgnoreCase) || ret.Contains("SESSION", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("1688 登录态已失效（Token 过期），请重新登录1688");
        throw new InvalidOperationException("1688 地址接口返回：" + (ret.Length > 0 ? ret : "无结果"));
    }
}
