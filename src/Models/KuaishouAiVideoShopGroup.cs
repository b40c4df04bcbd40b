using System.Collections.Generic;

namespace KuaishouUploader.Models;

/// <summary>
/// One shop's AI-video products for grouped display. Summary is caller-filled text.
/// </summary>
public class KuaishouAiVideoShopGroup
{
    public string ShopName { get; set; } = "";
    public string Summary { get; set; } = "";
    public List<KuaishouAiVideoProductItem> Products { get; set; } = new();
}
