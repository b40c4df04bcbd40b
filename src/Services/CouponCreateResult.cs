namespace KuaishouUploader.Services;

/// <summary>Outcome of creating or ending one coupon.</summary>
public class CouponCreateResult
{
    public bool Success { get; set; }
    public string CouponId { get; set; } = "";
    public string Message { get; set; } = "";
}
