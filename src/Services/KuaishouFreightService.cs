using System.IO;
using Newtonsoft.Json.Linq;
using KuaishouUploader.Models;

namespace KuaishouUploader.Services;

/// <summary>Reads a Kuaishou shop's freight templates from the merchant site, for the template picker.</summary>
public class KuaishouFreightService
{
    private const string ListUrl = "https://s.kwaixiaodian.com/rest/pc/logistics/template/list";
    private const int PageSize = 50;

    /// <summary>
    /// Every template of the shop, all pages. A refusal (signed out, no permission) is thrown with
    /// the site's message, which the caller shows.
    /// </summary>
    public async Task<List<KuaishouFreightTemplate>> FetchTemplatesAsync(Shop shop)
    {
        if (string.IsNullOrWhiteSpace(shop.CookieFilePath) || !File.Exists(shop.CookieFilePath))
            throw new InvalidOperationException("店铺未登录，请重新登录");

        using var client = PlatformHttp.CreateClient(shop.CookieFilePath);
        var templates = new List<KuaishouFreightTemplate>();
        var seen = 0;
        for (var page = 1; ; page++)
        {
            var answer = await PlatformHttp.GetJsonAsync(client, $"{ListUrl}?pageNum={page}&pageSize={PageSize}");
            if (!KuaishouMerchantApi.IsOk(answer))
                throw new InvalidOperationException(KuaishouMerchantApi.Error(answer, "运费模板接口未返回数据"));
            var list = answer["data"]?["list"] as JArray ?? new JArray();
            foreach (var item in list.OfType<JObject>())
            {
                var id = item["id"]?.ToString() ?? "";
                if (id.Length == 0) continue;
                templates.Add(new KuaishouFreightTemplate
                {
                    Id = id,
                    Name = item["name"]?.ToString() ?? "",
                    Used = item.Value<bool?>("used") ?? false
                });
            }
            // The total ends the loop; a short page also does, in case the site leaves it out.
            seen += list.Count;
            var total = answer["data"]?.Value<int?>("total") ?? 0;
            if (list.Count < PageSize || (total > 0 && seen >= total)) break;
        }
        return templates;
    }
}
