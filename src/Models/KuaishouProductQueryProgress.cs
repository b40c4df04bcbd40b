namespace KuaishouUploader.Models;

public class KuaishouProductQueryProgress
{
    public string ShopName { get; set; } = "";
    public int Loaded { get; set; }
    /// <summary>What this query will load at most: the shop's count, capped by MaxFetchCount.</summary>
    public int Total { get; set; }
}
