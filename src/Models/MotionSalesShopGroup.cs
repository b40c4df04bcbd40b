namespace KuaishouUploader.Models;

/// <summary>A shop's products pulled for the "动销" feature set, which is not provided: a bare declaration.</summary>
public class MotionSalesShopGroup
{
    public string ShopName { get; set; } = "";
    public string Summary { get; set; } = "";
    public List<KuaishouProductItem> Products { get; set; } = new();
}
