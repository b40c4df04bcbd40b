namespace KuaishouUploader.Services;

/// <summary>One shop's counts after a run of UploadService or DouyinUploadService.</summary>
public class ShopUploadResult
{
    public string ShopName { get; set; } = "";
    public int Success { get; set; }
    public int Failed { get; set; }
    public bool DailyLimitReached { get; set; }
}

/// <summary>The totals and per-shop counts of one multi-shop upload, Kuaishou or Douyin.</summary>
public class MultiShopUploadResult
{
    public int TotalSuccess { get; set; }
    public int TotalFailed { get; set; }
    public List<ShopUploadResult> PerShop { get; set; } = new();
}
