namespace KuaishouUploader.Models;

public class CouponCreateOptions
{
    public string CouponName { get; set; } = "";
    /// <summary>Yuan; the order must reach this amount before the coupon applies.</summary>
    public decimal Threshold { get; set; }
    /// <summary>Yuan taken off the order.</summary>
    public decimal Amount { get; set; }
    public int Stock { get; set; }
    public int ValidDays { get; set; }
    public int ReceivePerLimit { get; set; }
}
