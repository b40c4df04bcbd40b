using KuaishouUploader.Models;
using Newtonsoft.Json.Linq;

namespace KuaishouUploader.Services;

/// <summary>
/// What the coupon, listed-product, AI-video and order clients share about the Kuaishou merchant
/// site: its address, how it says yes (result == 1) and no (error_msg / errorMsg), and its units
/// (prices in fen, times in epoch milliseconds).
/// </summary>
internal static class KuaishouMerchantApi
{
    public const string Base = "https://s.kwaixiaodian.com";
    public const string NotSignedIn = "店铺未登录或登录已失效，请重新登录店铺";

    /// <summary>Without a cookie every call would be refused as signed out, so the clients ask for a login first.</summary>
    public static bool HasCookie(Shop shop) => PlatformHttp.ReadCookieHeader(shop.CookieFilePath).Length > 0;

    public static bool IsOk(JObject json) => (int?)json["result"] == 1;

    public static string Error(JObject json, string fallback)
    {
        foreach (var key in new[] { "error_msg", "errorMsg" })
        {
            var text = (string?)json[key];
            if (!string.IsNullOrWhiteSpace(text)) return text;
        }
        return fallback;
    }

    public static long ToFen(decimal yuan) => (long)Math.Round(yuan * 100m, MidpointRounding.AwayFromZero);

    public static decimal ToYuan(JToken? fen) => ((long?)fen ?? 0) / 100m;

    public static string PriceText(JToken? fen) => fen == null || fen.Type == JTokenType.Null ? "" : $"¥{ToYuan(fen):0.00}";

    public static long ToMillis(DateTime local) => new DateTimeOffset(local).ToUnixTimeMilliseconds();

    public static DateTime FromMillis(JToken? ms) =>
        (long?)ms is long value and > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(value).LocalDateTime : DateTime.MinValue;

    public static string TimeText(JToken? ms)
    {
        var time = FromMillis(ms);
        return time == DateTime.MinValue ? "" : time.ToString("yyyy-MM-dd HH:mm:ss");
    }

    public static IEnumerable<JObject> List(JToken? token) => (token as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>();
}
