using System.Collections.Generic;

namespace KuaishouUploader.Models;

/// <summary>
/// One shop's coupons for grouped display. Summary is whatever text the caller fills in.
/// </summary>
public class CouponShopGroup
{
    public string ShopName { get; set; } = "";
    public string Summary { get; set; } = "";
    public List<CouponItem> Coupons { get; set; } = new();
}
