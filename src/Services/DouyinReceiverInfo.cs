namespace KuaishouUploader.Services;

/// <summary>An order's receiver in plain text, as the Douyin back office shows it on request.</summary>
public class DouyinReceiverInfo
{
    public string Name { get; set; } = "";
    public string Mobile { get; set; } = "";
    /// <summary>The extension of a privacy (virtual) number; empty for a real number.</summary>
    public string Ext { get; set; } = "";
    public string Detail { get; set; } = "";
    /// <summary>Province, city and district separated by spaces.</summary>
    public string Region { get; set; } = "";
    public string NameWithExt => string.IsNullOrWhiteSpace(Ext) ? Name : $"{Name}[{Ext}]";
}
