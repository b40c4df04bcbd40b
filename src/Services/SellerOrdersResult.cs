using KuaishouUploader.Models;

namespace KuaishouUploader.Services;

public class SellerOrdersResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    public List<SellerOrderMergeGroup> Groups { get; set; } = new();
}
