using System.Collections.Concurrent;

namespace KuaishouUploader.Services;

/// <summary>
/// Titles already on sale in a Douyin shop, so that an upload skips a product the shop already
/// sells. Read from the shop site's product list with the shop's cookie file.
/// </summary>
public class DouyinLiveProductService
{
    // One upload run asks once per shop; the cache spares a second run a few minutes later.
    private static readonly TimeSpan CacheFor = TimeSpan.FromMinutes(10);
    private static readonly ConcurrentDictionary<string, (DateTime At, HashSet<string> Titles)> Cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>An empty set when the list cannot be read; the caller then dedups by its own records only.</summary>
    public async Task<HashSet<string>> GetLiveTitlesAsync(string cookiePath, bool forceRefresh)
    {
        if (string.IsNullOrWhiteSpace(cookiePath) || !File.Exists(cookiePath)) return new HashSet<string>();
        if (!forceRefresh && Cache.TryGetValue(cookiePath, out var hit) && DateTime.UtcNow - hit.At < CacheFor)
            return new HashSet<string>(hit.Titles, StringComparer.Ordinal);

        var list = await DouyinProductAdminService.FetchAsync(cookiePath,
            new DouyinProductAdminService.ListQuery { Status = DyProductStatusKind.OnSale, MaxPages = 0 }, null);
        if (!list.Ok) return new HashSet<string>();
        var titles = new HashSet<string>(list.Rows.Select(r => Normalize(r.Name)).Where(t => t.Length > 0), StringComparer.Ordinal);
        Cache[cookiePath] = (DateTime.UtcNow, titles);
        return new HashSet<string>(titles, StringComparer.Ordinal);
    }

    /// <summary>
    /// Live titles were uploaded with the title prefix in front, so a live title that ends with
    /// the product's title counts too. Spaces are ignored.
    /// </summary>
    public static bool IsTitleLive(string title, HashSet<string>? liveTitles)
    {
        if (liveTitles == null || liveTitles.Count == 0) return false;
        var t = Normalize(title);
        if (t.Length == 0) return false;
        return liveTitles.Contains(t) || liveTitles.Any(l => l.EndsWith(t, StringComparison.Ordinal));
    }

    private static string Normalize(string? title) =>
        new string((title ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray());
}
