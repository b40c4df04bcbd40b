namespace KuaishouUploader.Models;

/// <summary>
/// A Kuaishou shop group and its markup. AccountService keeps Shops and the shops' own price fields
/// in step with it; the tree is rebuilt by the window after each change.
/// </summary>
public class ShopGroup
{
    public string GroupName { get; set; } = "";
    public List<Shop> Shops { get; set; } = new();
    public decimal PriceMultiply { get; set; } = 1m;
    public decimal PriceAdd { get; set; }
    public decimal PriceDiscount { get; set; } = 1m;
}
