namespace KuaishouUploader.Services;

/// <summary>A product of the source lists that may be an order's 1688 source.</summary>
public class SourceCandidate
{
    public string OfferId { get; set; } = "";
    /// <summary>Title similarity, 0..1.</summary>
    public double Score { get; set; }
    public string Display { get; set; } = "";
}
