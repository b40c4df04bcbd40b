namespace KuaishouUploader.Services;

/// <summary>One line of the run log. Entries never change once written, so they need no change notification.</summary>
public class LogEntry
{
    public DateTime Time { get; set; } = DateTime.Now;
    public LogLevel Level { get; set; }
    public string Message { get; set; } = "";

    public string TimeText => Time.ToString("HH:mm:ss");

    public string LevelText => Level switch
    {
        LogLevel.Success => "成功",
        LogLevel.Warning => "警告",
        LogLevel.Error => "错误",
        _ => "信息"
    };

    /// <summary>The form used in the log file and in copied text.</summary>
    public override string ToString() => $"[{Time:yyyy-MM-dd HH:mm:ss}] [{LevelText}] {Message}";
}
