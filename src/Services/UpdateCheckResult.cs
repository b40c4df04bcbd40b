namespace KuaishouUploader.Services;

public class UpdateCheckResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    public bool HasUpdate { get; set; }
    public string LatestVersion { get; set; } = "";
    public string UpdateLog { get; set; } = "";
    public bool ForceUpdate { get; set; }
    /// <summary>The files of the latest version, as the update server lists them.</summary>
    public List<UpdateManifestFile> Files { get; set; } = new();
}
