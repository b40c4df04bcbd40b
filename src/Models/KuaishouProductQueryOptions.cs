namespace KuaishouUploader.Models;

public class KuaishouProductQueryOptions
{
    /// <summary>ON_SALE, OFF_SALE or ALL (the status list's tags); empty means ALL.</summary>
    public string StatusFilter { get; set; } = "";
    public string Keyword { get; set; } = "";
    public DateTime? CreatedStart { get; set; }
    public DateTime? CreatedEnd { get; set; }
    /// <summary>0 means no limit.</summary>
    public int MaxFetchCount { get; set; }
    /// <summary>Also fetch each product's main image (one more request per product).</summary>
    public bool IncludeImages { get; set; }
}
