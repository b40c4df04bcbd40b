using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace KuaishouUploader.Services;

/// <summary>
/// Sign-in against the program's own sign-in server. A session exists only after the server
/// accepted the user's input; it is saved so the next start can ask the server to confirm it.
/// </summary>
public class AuthService
{
    private const string AuthBaseUrl = "https://auth.ksu-app.example";
    // A saved session may stand in for the server only this long after the server last accepted
    // it, so an expired or revoked account cannot keep working by staying offline.
    private static readonly TimeSpan OfflineGrace = TimeSpan.FromDays(3);
    // Ties the DPAPI blob to this program, so another program's protected data is not read as a session.
    private static readonly byte[] SessionEntropy = Encoding.UTF8.GetBytes("KuaishouUploader.AuthSession.v1");

    /// <summary>Set only from an answer of the sign-in server (or the offline fallback of a session it accepted before).</summary>
    public AuthSession? CurrentSession { get; private set; }

    private static string SessionFile => Path.Combine(UserDataService.Current.DataRoot, "session.dat");

    /// <summary>The saved session, or null. Reading it signs nobody in: CurrentSession is left as it is.</summary>
    public AuthSession? LoadSession() => ReadSavedSession(out _);

    public void Logout()
    {
        CurrentSession = null;
        try { if (File.Exists(SessionFile)) File.Delete(SessionFile); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    public async Task<AuthResult> LoginAsync(string username, string password)
    {
        // A new sign-in attempt replaces whatever session was current, so a refused one leaves none.
        CurrentSession = null;
        username = (username ?? "").Trim();
        if (username.Length == 0 || string.IsNullOrEmpty(password))
            return Fail("请输入用户名和密码");

        var (answer, failure) = await PostAsync("/api/auth/login", new JObject
        {
            ["username"] = username,
            ["password"] = password,
            ["client_version"] = ClientVersion()
        });
        if (failure != null) return failure;
        if (!IsAccepted(answer!)) return Fail(MessageOf(answer!, "登录失败"));

        var data = answer!["data"] as JObject;
        var token = data?["token"]?.ToString() ?? "";
        if (token.Length == 0) return Fail("服务器未返回登录凭证");
        var name = data!["username"]?.ToString();
        Accept(new AuthSession
        {
            Username = string.IsNullOrWhiteSpace(name) ? username : name,
            Token = token
        });
        return new AuthResult { Success = true, Message = MessageOf(answer, "登录成功") };
    }

    public async Task<AuthResult> RegisterAsync(string username, string password, string activationCode, string email)
    {
        username = (username ?? "").Trim();
        // The window shows the code in dash-separated groups; the server gets the bare 16 characters.
        var code = new string((activationCode ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        if (username.Length == 0 || string.IsNullOrEmpty(password) || code.Length == 0)
            return Fail("请填写激活码、用户名和密码");

        var (answer, failure) = await PostAsync("/api/auth/register", new JObject
        {
            ["username"] = username,
            ["password"] = password,
            ["activation_code"] = code,
            ["email"] = (email ?? "").Trim(),
            ["client_version"] = ClientVersion()
        });
        if (failure != null) return failure;
        // Registering creates no session: AuthWindow signs in with LoginAsync afterwards.
        return IsAccepted(answer!)
            ? new AuthResult { Success = true, Message = MessageOf(answer!, "注册成功") }
            : Fail(MessageOf(answer!, "注册失败"));
    }

    public async Task<AuthResult> ValidateCachedSessionAsync()
    {
        var saved = ReadSavedSession(out var protectedOnDevice);
        if (saved == null || saved.Token.Length == 0)
            return Fail("没有可用的登录会话，请重新登录");

        var (answer, failure) = await PostAsync("/api/auth/validate", new JObject
        {
            ["username"] = saved.Username,
            ["token"] = saved.Token,
            ["client_version"] = ClientVersion()
        });
        if (failure != null)
        {
            // Offline fallback: only a session that this server accepted before, saved on this
            // device under the user's DPAPI key (Windows), and confirmed recently. A plain file
            // (other systems) is never trusted without the server.
            var age = DateTime.UtcNow - saved.ConfirmedAtUtc;
            if (failure.IsNetworkError && protectedOnDevice && age >= TimeSpan.Zero && age < OfflineGrace)
            {
                CurrentSession = saved;
                return new AuthResult { Success = true, IsNetworkError = true, Message = "服务器暂时无法连接，使用上次登录的会话" };
            }
            return failure;
        }
        if (!IsAccepted(answer!))
        {
            // The server no longer accepts it: forget it so the offline path cannot use it either.
            Logout();
            return Fail(MessageOf(answer!, "登录已失效，请重新登录"));
        }
        Accept(new AuthSession { Username = saved.Username, Token = (answer!["data"] as JObject)?["token"]?.ToString() is { Length: > 0 } t ? t : saved.Token });
        return new AuthResult { Success = true, Message = MessageOf(answer, "会话有效") };
    }

    /// <summary>Keeps and saves a session; called only after the server accepted it.</summary>
    private void Accept(AuthSession session)
    {
        session.ConfirmedAtUtc = DateTime.UtcNow;
        CurrentSession = session;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SessionFile)!);
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(session));
            File.WriteAllBytes(SessionFile, OperatingSystem.IsWindows() ? Dpapi.Protect(bytes) : bytes);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            // The sign-in still holds for this run; only the next start will ask for it again.
        }
    }

    private static AuthSession? ReadSavedSession(out bool protectedOnDevice)
    {
        protectedOnDevice = false;
        try
        {
            if (!File.Exists(SessionFile)) return null;
            var bytes = File.ReadAllBytes(SessionFile);
            if (OperatingSystem.IsWindows())
            {
                bytes = Dpapi.Unprotect(bytes);
                protectedOnDevice = true;
            }
            var session = JsonConvert.DeserializeObject<AuthSession>(Encoding.UTF8.GetString(bytes));
            return string.IsNullOrWhiteSpace(session?.Username) ? null : session;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException)
        {
            protectedOnDevice = false;
            return null;
        }
    }

    private static async Task<(JObject? Answer, AuthResult? Failure)> PostAsync(string path, JObject body)
    {
        try
        {
            // Sent to the sign-in server's own host as written, never through PlatformHttp.Resolve:
            // the stand-in setting must not be able to answer a sign-in.
            using var client = PlatformHttp.CreateClient(null, TimeSpan.FromSeconds(15));
            using var content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
            using var response = await client.PostAsync(AuthBaseUrl + path, content);
            return (PlatformHttp.ParseObject(await response.Content.ReadAsStringAsync()), null);
        }
        catch (HttpRequestException ex) when (ex.HttpRequestError is HttpRequestError.ConnectionError
                                                  or HttpRequestError.NameResolutionError
                                                  or HttpRequestError.SecureConnectionError
                                                  or HttpRequestError.ProxyTunnelError)
        {
            return (null, new AuthResult { IsNetworkError = true, Message = "无法连接登录服务器，请检查网络: " + ex.Message });
        }
        catch (TaskCanceledException)
        {
            // No caller cancels these requests, so a cancellation here is the client's timeout.
            return (null, new AuthResult { IsNetworkError = true, Message = "连接登录服务器超时，请检查网络" });
        }
        catch (HttpRequestException ex)
        {
            // The server was reached but the exchange broke; that is not a reason to go offline.
            return (null, Fail("登录服务器响应异常: " + ex.Message));
        }
    }

    private static bool IsAccepted(JObject answer) => answer["success"]?.Type == JTokenType.Boolean && (bool)answer["success"]!;

    private static string MessageOf(JObject answer, string fallback)
    {
        var message = answer["message"]?.ToString();
        // An empty object is what PlatformHttp gives for an answer that is not JSON.
        if (!answer.HasValues) return "登录服务器返回了无法识别的响应";
        return string.IsNullOrWhiteSpace(message) ? fallback : message;
    }

    private static AuthResult Fail(string message) => new() { Message = message };

    private static string ClientVersion() => typeof(AuthService).Assembly.GetName().Version?.ToString(3) ?? "";

    /// <summary>
    /// DPAPI lives in a Windows-only assembly; keeping its calls in methods that are never inlined
    /// means the rest of AuthService still loads where that assembly is missing (the Linux tests).
    /// </summary>
    private static class Dpapi
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static byte[] Protect(byte[] data) => ProtectedData.Protect(data, SessionEntropy, DataProtectionScope.CurrentUser);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static byte[] Unprotect(byte[] data) => ProtectedData.Unprotect(data, SessionEntropy, DataProtectionScope.CurrentUser);
    }
}
