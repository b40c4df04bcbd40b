namespace KuaishouUploader.Services;

/// <summary>The saved 1688 purchase login as the 「抖音拍单」 page shows it.</summary>
public class AlibabaLoginInfo
{
    public bool LoggedIn { get; set; }
    public string LoginName { get; set; } = "";
    public DateTime? SavedAt { get; set; }
}
