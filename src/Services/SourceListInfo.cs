namespace KuaishouUploader.Services;

/// <summary>One named source product list in the index kept by SourceLibraryService.</summary>
public class SourceListInfo
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>Product count last stored by the window, so the selector can show it without loading the file.</summary>
    public int Count { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
