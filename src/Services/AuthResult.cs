namespace KuaishouUploader.Services;

public class AuthResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    /// <summary>True only when the sign-in server could not be reached (AuthWindow then offers the offline path).</summary>
    public bool IsNetworkError { get; set; }
}
