namespace KuaishouUploader.Services;

/// <summary>
/// A sign-in that the program's sign-in server accepted. Only AuthService creates one, from the
/// server's answer; the token is what the server asks for when the session is confirmed again.
/// </summary>
public class AuthSession
{
    public string Username { get; set; } = "";
    public string Token { get; set; } = "";
    /// <summary>When the server last accepted this session (UTC); bounds the offline fallback.</summary>
    public DateTime ConfirmedAtUtc { get; set; }
}
