using KuaishouUploader.Models;

namespace KuaishouUploader.Services;

/// <summary>
/// Applied on import when Kuaishou shops are selected. Shop stores no product template or
/// article-number prefix of its own, so the rule stays within what Product holds: a product
/// without an article number (货号) gets its source id (else its product id) as one, so the shop's
/// 货号 points back to the source and the upload record keys stay the id dedupe already uses.
/// An article number that came with the product is kept.
/// </summary>
public class TemplateService
{
    public static void ApplyToProducts(List<Product> products, List<string> shopNames)
    {
        if (shopNames == null || shopNames.Count == 0) return;
        foreach (var p in products)
        {
            if (!string.IsNullOrWhiteSpace(p.ArticleNo)) continue;
            var id = !string.IsNullOrWhiteSpace(p.SourceId) ? p.SourceId : p.ProductId;
            if (!string.IsNullOrWhiteSpace(id)) p.ArticleNo = id.Trim();
        }
    }
}
