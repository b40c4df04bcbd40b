/*
 * Reads and creates Douyin shop freight templates over HTTP, turning each JSON answer into a small
 * result object with Ok and Error instead of throwing on network errors or timeouts. Shop-site
 * calls go through SiteUrl, which adds the __token that ReadToken finds in the login window's
 * token file or in the cookie file. Their answers are judged by IsOk and explained by ErrorOf. The
 * JST list is judged by its own success flag, and the region list is requested without a cookie
 * file. Other product tools reuse Site, SiteUrl, IsOk and ErrorOf.
 */
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using KuaishouUploader.Models;

namespace KuaishouUploader.Services;

/// <summary>
/// Freight templates of a Douyin shop: listed and created on the shop site (fxg.jinritemai.com)
/// with the shop's cookie file, or listed through JST when the shop's own login has expired.
/// Also the shop-site helpers the product tools share (request token, answer reading).
/// </summary>
public static class DouyinFreightTemplateService
{
    internal const string Site = "https://fxg.jinritemai.com";
    private const string ListPath = "/api/freight/template/list";
    private const string CreatePath = "/api/freight/template/create";
    private const string RegionPath = "/api/freight/region/list";
    private const string JstTemplatesUrl = "https://sc.scm121.com/api/douyin/freight/templates";
    /// <summary>
    /// With 50 per page and at most 20 pages, FetchAsync reads at most 1000 templates.
    /// </summary>
    private const int PageSize = 50;
    private const int MaxPages = 20;

    public static async Task<FetchResult> FetchAsync(string cookiePath, CancellationToken ct = default)
    {
        // A missing cookie file is reported before any client is created or request sent.
        if (string.IsNullOrWhiteSpace(cookiePath) || !File.Exists(cookiePath))
            return new FetchResult { Error = "没有抖店后台登录态，请先登录抖店" };
        try
        {
            using var client = PlatformHttp.CreateClient(cookiePath);
            var templates = new List<DyTemplateOption>();
            for (var page = 0; page < MaxPages; page++)
            {
                // Pages are numbered from 0, so the first request carries page=0&pageSize=50.
                var answer = await PlatformHttp.GetJsonAsync(client, SiteUrl(ListPath, cookiePath, $"page={page}&pageSize={PageSize}"), ct);
                // A refused page drops the pages already read: the result then carries only the
                // error.
                if (!IsOk(answer)) return new FetchResult { Error = ErrorOf(answer, "读取运费模板失败") };
                var list = answer["data"] as JArray ?? new JArray();
                // Example: a total of 120 gives pages of 50, 50 and 20, and the short third page
                // ends the loop. A missing total counts as 0, so then only the first page is read.
                templates.AddRange(list.OfType<JObject>().Select(ToOption));
                // The total says when the last page has been read; a short page ends it too.
                if (list.Count < PageSize || templates.Count >= ((int?)answer["total"] ?? 0)) break;
            }
            return new FetchResult { Ok = true, Templates = templates };
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new FetchResult { Error = "网络错误: " + ex.Message };
        }
    }

    /// <summary>
    /// JST keeps the Douyin shop authorised on its side, so its list still works when the shop's
    /// own back-office login has expired.
    /// </summary>
    public static async Task<FetchResult> FetchViaJstAsync(string jstCookiePath, string shopId, CancellationToken ct)
    {
        try
        {
            using var client = PlatformHttp.CreateClient(jstCookiePath);
            // A null shopId is sent as an empty value.
            var answer = await PlatformHttp.GetJsonAsync(client, JstTemplatesUrl + "?shopId=" + Uri.EscapeDataString(shopId ?? ""), ct);
            // JST answers are judged by a boolean success field rather than IsOk; a missing or
            // false flag returns JST's message, or else the fallback text.
            if (answer.Value<bool?>("success") != true)
                return new FetchResult { Error = (string?)answer["message"] ?? "聚水潭没有返回运费模板" };
            var list = answer["data"] as JArray ?? new JArray();
            return new FetchResult { Ok = true, Templates = list.OfType<JObject>().Select(ToOption).ToList() };
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new FetchResult { Error = "网络错误: " + ex.Message };
        }
    }

    /// <summary>Provinces with their cities, for the template's ship-from place. The list is public.</summary>
    public static async Task<RegionsResult> FetchRegionsAsync(string shopId, CancellationToken ct)
    {
        try
        {
            // The region list is requested with no cookie file and no __token.
            using var client = PlatformHttp.CreateClient(null);
            var answer = await PlatformHttp.GetJsonAsync(client, Site + RegionPath + "?shop_id=" + Uri.EscapeDataString(shopId ?? ""), ct);
            if (!IsOk(answer)) return new RegionsResult { Error = ErrorOf(answer, "读取地区列表失败") };
            // Each province keeps its nested children through the recursive ToRegion.
            return new RegionsResult
            {
                Ok = true,
                Provinces = (answer["data"] as JArray ?? new JArray()).OfType<JObject>().Select(ToRegion).ToList()
            };
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new RegionsResult { Error = "网络错误: " + ex.Message };
        }
    }

    public static async Task<CreateResult> CreateAsync(string cookiePath, CreateOptions options, CancellationToken ct)
    {
        // The name is checked after trimming and before any request, and the trimmed name is the
        // one sent and reported.
        var name = (options.Name ?? "").Trim();
        if (name.Length == 0) return new CreateResult { Error = "模板名称不能为空" };
        var payload = BuildCreatePayload(options, name);
        var preview = payload.ToString(Formatting.None);
        // The preview keeps the first 300 characters plus an ellipsis. The result carries it and
        // the name even when creation fails, so a failure can be shown with what was sent.
        var result = new CreateResult { PayloadPreview = preview.Length > 300 ? preview[..300] + "…" : preview, TemplateName = name };
        try
        {
            using var client = PlatformHttp.CreateClient(cookiePath);
            // The token goes in the URL with an empty query, and the template itself is the JSON
            // body.
            var answer = await PlatformHttp.PostJsonAsync(client, SiteUrl(CreatePath, cookiePath, ""), payload, ct);
            if (!IsOk(answer))
            {
                result.Error = ErrorOf(answer, "创建运费模板失败");
                return result;
            }
            result.Ok = true;
            // An accepted answer without data.id still returns Ok with an empty TemplateId.
            result.TemplateId = (string?)answer["data"]?["id"] ?? "";
            return result;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            result.Error = "网络错误: " + ex.Message;
            return result;
        }
    }

    /// <summary>
    /// The request token (__token) the shop site wants on its URLs: saved by the login window in
    /// "&lt;shop&gt;.token.json" beside "&lt;shop&gt;.storage.json", else a "__token" cookie.
    /// </summary>
    public static string? ReadToken(string cookiePath)
    {
        if (string.IsNullOrWhiteSpace(cookiePath)) return null;
        const string suffix = ".storage.json";
        // For "shop.storage.json" the token file is "shop.token.json". The suffix test ignores
        // case, and any other cookie path goes straight to the cookie.
        if (cookiePath.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
        {
            var tokenPath = cookiePath[..^suffix.Length] + ".token.json";
            try
            {
                if (File.Exists(tokenPath))
                {
                    // An unreadable or malformed token file, or a blank token, falls through to
                    // the cookie rather than failing.
                    var token = (string?)JObject.Parse(File.ReadAllText(tokenPath))["token"];
                    if (!string.IsNullOrWhiteSpace(token)) return token.Trim();
                }
            }
            catch (Exception ex) when (ex is IOException or JsonException) { }
        }
        // The cookie value is returned untrimmed, and a blank one gives null.
        var fromCookie = PlatformHttp.ReadCookie(cookiePath, "__token");
        return string.IsNullOrWhiteSpace(fromCookie) ? null : fromCookie;
    }

    /// <summary>A shop-site URL with the token and the query; shared by the product and material tools.</summary>
    internal static string SiteUrl(string path, string cookiePath, string query)
    {
        // A missing token is sent as an empty __token. Example: ListPath with query
        // "page=0&pageSize=50" gives Site + ListPath +
        // "?appid=1&__token=<token>&page=0&pageSize=50". The query is appended unescaped, so
        // callers pass it already encoded.
        var token = ReadToken(cookiePath) ?? "";
        var q = "appid=1&__token=" + Uri.EscapeDataString(token) + (string.IsNullOrEmpty(query) ? "" : "&" + query);
        return Site + path + "?" + q;
    }

    /// <summary>The shop site answers code 0 on success (some endpoints say st or errno instead).</summary>
    internal static bool IsOk(JObject answer) =>
        (answer["code"] ?? answer["st"] ?? answer["errno"])?.ToString() == "0";

    internal static string ErrorOf(JObject answer, string fallback)
    {
        // The reason prefers msg, then message, and the code shown comes from code or st, not
        // errno.
        var msg = (string?)answer["msg"] ?? (string?)answer["message"];
        var code = (answer["code"] ?? answer["st"])?.ToString();
        // Example: an answer with no message and code 1 gives the fallback followed by （code=1）.
        // An answer with neither a message nor a code gets the note that the login may have
        // expired.
        if (string.IsNullOrWhiteSpace(msg)) return code == null ? fallback + "（无有效响应，登录态可能已失效）" : $"{fallback}（code={code}）";
        return msg!;
    }

    /// <summary>
    /// Numeric ids are turned into text, the id and name keys fall back to template_id and
    /// template_name, and IsSystem is true only for a boolean true.
    /// </summary>
    private static DyTemplateOption ToOption(JObject t) => new()
    {
        Id = (t["id"] ?? t["template_id"])?.ToString() ?? "",
        Name = (string?)(t["name"] ?? t["template_name"]) ?? "",
        Description = (string?)t["desc"] ?? "",
        IsSystem = t.Value<bool?>("is_system") == true
    };

    /// <summary>
    /// Children are converted the same way at any depth, and a missing children array gives an
    /// empty list.
    /// </summary>
    private static RegionNode ToRegion(JObject r) => new()
    {
        Code = r["code"]?.ToString() ?? "",
        Name = (string?)r["name"] ?? "",
        Children = (r["children"] as JArray ?? new JArray()).OfType<JObject>().Select(ToRegion).ToList()
    };

    /// <summary>
    /// The template the create flow fills: a default rule for the whole country plus one rule for
    /// the remote provinces (first N items at a price, each further M items at a price).
    /// </summary>
    private static JObject BuildCreatePayload(CreateOptions o, string name)
    {
        // The default column (is_default 1) is always present and first. Amounts are sent as the
        // strings given and counts as integers.
        var columns = new JArray
        {
            new JObject
            {
                ["is_default"] = 1,
                ["first_num"] = o.DefaultStartNum,
                ["first_num_price"] = o.DefaultStartAmount,
                ["add_num"] = o.DefaultStepNum,
                ["add_num_price"] = o.DefaultStepAmount
            }
        };
        // The remote column is added only when at least one province code is given, with each code
        // wrapped as {"id": code}. With no codes, the Remote counts and prices are not sent.
        if (o.RemoteProvinceCodes is { Count: > 0 })
        {
            columns.Add(new JObject
            {
                ["is_default"] = 0,
                ["first_num"] = o.RemoteStartNum,
                ["first_num_price"] = o.RemoteStartAmount,
                ["add_num"] = o.RemoteStepNum,
                ["add_num_price"] = o.RemoteStepAmount,
                ["province_infos"] = new JArray(o.RemoteProvinceCodes.Select(c => new JObject { ["id"] = c }))
            });
        }
        // Mode is sent unchanged as calculate_type.
        return new JObject
        {
            ["template"] = new JObject
            {
                ["template_name"] = name,
                ["calculate_type"] = o.Mode,
                // The create flow's hint names Jingdezhen, Jiangxi as the default ship-from place.
                ["product_province"] = string.IsNullOrWhiteSpace(o.ProvinceCode) ? "36" : o.ProvinceCode,
                ["product_city"] = string.IsNullOrWhiteSpace(o.CityCode) ? "360200" : o.CityCode
            },
            ["columns"] = columns
        };
    }

    /// <summary>
    /// Error is empty when Ok is true, and Templates is empty on failure.
    /// </summary>
    public class FetchResult
    {
        public bool Ok { get; set; }
        public string Error { get; set; } = "";
        public List<DyTemplateOption> Templates { get; set; } = new();
    }

    /// <summary>
    /// One level of the region tree: provinces at the top, with their cities in Children.
    /// </summary>
    public class RegionNode
    {
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public List<RegionNode> Children { get; set; } = new();
    }

    public class RegionsResult
    {
        public bool Ok { get; set; }
        public string Error { get; set; } = "";
        public List<RegionNode> Provinces { get; set; } = new();
    }

    /// <summary>
    /// The Start and Step pairs are the first-N and each-further-M item counts with their prices,
    /// one set for the default rule and one for the remote provinces.
    /// </summary>
    public class CreateOptions
    {
        public string Name { get; set; } = "";
        public int Mode { get; set; }
        public int DefaultStartNum { get; set; }
        public string DefaultStartAmount { get; set; } = "";
        public int DefaultStepNum { get; set; }
        public string DefaultStepAmount { get; set; } = "";
        public List<string> RemoteProvinceCodes { get; set; } = new();
        public int RemoteStartNum { get; set; }
        public string RemoteStartAmount { get; set; } = "";
        public int RemoteStepNum { get; set; }
        public string RemoteStepAmount { get; set; } = "";
        public string ProvinceCode { get; set; } = "";
        public string CityCode { get; set; } = "";
    }

    /// <summary>
    /// PayloadPreview and TemplateName are set on every outcome after the name check, and
    /// TemplateId only on success.
    /// </summary>
    public class CreateResult
    {
        public bool Ok { get; set; }
        public string Error { get; set; } = "";
        public string PayloadPreview { get; set; } = "";
        public string TemplateId { get; set; } = "";
        public string TemplateName { get; set; } = "";
    }
}
