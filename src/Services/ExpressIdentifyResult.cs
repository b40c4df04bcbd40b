using KuaishouUploader.Models;

namespace KuaishouUploader.Services;

public class ExpressIdentifyResult
{
    public List<ExpressCompany> Companies { get; set; } = new();
    /// <summary>Why no company came back (empty when some did).</summary>
    public string Message { get; set; } = "";
}
