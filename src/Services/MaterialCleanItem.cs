namespace KuaishouUploader.Services;

/// <summary>One image of the shop's material space that a cleanup may move to the recycle bin.</summary>
public class MaterialCleanItem
{
    public string MaterialId { get; set; } = "";
    /// <summary>无引用 (no product uses it) or 重复 (a copy of an image kept elsewhere).</summary>
    public string Reason { get; set; } = "";
    public double SizeMb { get; set; }
    public int AgeDays { get; set; }
    public string CreateTime { get; set; } = "";
    public string Url { get; set; } = "";
    public string Md5 { get; set; } = "";
    /// <summary>Unix seconds; the age filter is applied again from it when the report is reused.</summary>
    public long CreateStamp { get; set; }
}
