using System.Collections.Generic;

namespace KuaishouUploader.Models;

/// <summary>
/// One shop's products for grouped display. Summary is caller-filled text.
/// </summary>
public class KuaishouProductShopGroup
{
    public string ShopName { get; set; } = "";
    public string Summary { get; set; } = "";
    public List<KuaishouProductItem> Products { get; set; } = new();
}
