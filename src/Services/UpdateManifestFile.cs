namespace KuaishouUploader.Services;

/// <summary>One file of a released version: its path relative to the program folder, size and SHA-256 (hex).</summary>
public class UpdateManifestFile
{
    public string Path { get; set; } = "";
    public long Size { get; set; }
    public string Hash { get; set; } = "";
}
