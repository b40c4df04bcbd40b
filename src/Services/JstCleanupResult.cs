namespace KuaishouUploader.Services;

/// <summary>
/// One cleanup round: how many goods JST accepted for deletion, and the id of the last delete task
/// (JST finishes deleting in the background, so the quota drops later).
/// </summary>
public class JstCleanupResult
{
    public int DeletedCount { get; set; }
    public string? TaskId { get; set; }
}
