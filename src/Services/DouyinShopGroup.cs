using System.Text.Json.Serialization;

namespace KuaishouUploader.Services;

/// <summary>
/// A Douyin shop group and its markup, as stored in douyin_shop_groups.json by
/// DouyinShopGroupService. Shops in the group take this markup when they move into it.
/// </summary>
public class DouyinShopGroup
{
    public string GroupName { get; set; } = "";
    // A multiplier of 1 and a discount of 1 mean "price unchanged"; 0 would read as "0折".
    public decimal PriceMultiply { get; set; } = 1m;
    public decimal PriceAdd { get; set; }
    public decimal PriceDiscount { get; set; } = 1m;

    /// <summary>"x1.50 +6 · 8.5折", the same text the group dialogs log; not stored.</summary>
    [JsonIgnore]
    public string PriceText => DouyinShopGroupService.FormatPrice(PriceMultiply, PriceAdd, PriceDiscount);

    /// <summary>0.85 → "8.5折", 0.5 → "5折" (the way shoppers read a discount).</summary>
    public static string ZheText(decimal discount) => $"{discount * 10m:0.#}折";
}
