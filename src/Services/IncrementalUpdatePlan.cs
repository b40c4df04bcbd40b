namespace KuaishouUploader.Services;

public class IncrementalUpdatePlan
{
    public string Version { get; set; } = "";
    /// <summary>Relative paths of the files that differ from the program folder and were downloaded.</summary>
    public List<string> NeededFiles { get; set; } = new();
    /// <summary>Holds the downloaded files in the program folder's layout.</summary>
    public string StagingDir { get; set; } = "";
    /// <summary>The program folder the staged files are copied over.</summary>
    public string TargetDir { get; set; } = "";
}
