namespace KuaishouUploader.Services;

/// <summary>A JST account's goods quota: goods (SPU) in use, the maximum, and how many more fit.</summary>
public class JstQuotaResult
{
    public int SpuTotal { get; set; }
    public int MaxSpuQty { get; set; }
    public int AvailableQty { get; set; }
}
