namespace KuaishouUploader.Models;

/// <summary>The site's answer for one item of a batch shelf or delete request.</summary>
public class KuaishouProductActionResult
{
    public bool Success { get; set; }
    public string ItemId { get; set; } = "";
    public string Message { get; set; } = "";
}
