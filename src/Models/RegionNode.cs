namespace KuaishouUploader.Models;

/// <summary>A region of the buyers' address picker of the "动销" feature set, which is not provided.</summary>
public class RegionNode
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public List<RegionNode> Children { get; set; } = new();
}
