using KuaishouUploader.Models;

namespace KuaishouUploader.Services;

/// <summary>
/// Import-time dedupe for the Kuaishou list. A product's id is the one the upload record uses:
/// ArticleNo, else SourceId, else ProductId (trimmed, case ignored); a product without any id is
/// always kept, as the upload step does.
/// </summary>
public class ProductDedupService
{
    /// <summary>
    /// Drops incoming products already in the list or repeated in the batch. With the "global"
    /// dedupe mode it also drops those the upload record shows uploaded to any shop. With "shop"
    /// (per-shop) mode that check waits for upload time: the import does not know the target shops,
    /// and a product uploaded to one shop may still go to another.
    /// </summary>
    public static List<Product> Filter(List<Product> existing, List<Product> incoming, out int skipped, string dedupeMode)
    {
        var batch = NormalizeAndDedupe(incoming);
        var inList = new HashSet<string>(existing.Select(KeyOf).Where(k => k.Length > 0), StringComparer.OrdinalIgnoreCase);

        Func<string, bool> uploaded = _ => false;
        if (dedupeMode == "global")
        {
            // The settings service owns the upload record and its global rule.
            var settings = new UploadSettingsService();
            settings.Settings.DedupeMode = "global";
            var record = settings.LoadUploadedRecord();
            uploaded = id => settings.IsProductUploaded("", id, record);
        }

        var kept = batch.Where(p =>
        {
            var key = KeyOf(p);
            return key.Length == 0 || (!inList.Contains(key) && !uploaded(key));
        }).ToList();
        skipped = incoming.Count - kept.Count;
        // Appended after the existing rows, so number them on from there.
        for (var i = 0; i < kept.Count; i++) kept[i].RowIndex = existing.Count + i + 1;
        return kept;
    }

    /// <summary>Trims the ids and title and keeps the first product of each id in the batch.</summary>
    public static List<Product> NormalizeAndDedupe(List<Product> products)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<Product>();
        foreach (var p in products)
        {
            p.SourceId = (p.SourceId ?? "").Trim();
            p.ProductId = (p.ProductId ?? "").Trim();
            p.ArticleNo = (p.ArticleNo ?? "").Trim();
            p.Title = (p.Title ?? "").Trim();
            var key = KeyOf(p);
            if (key.Length == 0 || seen.Add(key)) result.Add(p);
        }
        return result;
    }

    private static string KeyOf(Product p) =>
        !string.IsNullOrWhiteSpace(p.ArticleNo) ? p.ArticleNo.Trim() :
        !string.IsNullOrWhiteSpace(p.SourceId) ? p.SourceId.Trim() :
        (p.ProductId ?? "").Trim();
}
