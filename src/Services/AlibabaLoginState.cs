using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace KuaishouUploader.Services;

/// <summary>
/// The 1688 purchase login, kept as a cookie file under the user's data root. A login counts as
/// signed in when the member cookies 1688 sets after sign-in are there: the session cookie
/// "cookie2" together with the logged-on flag or the member's login id.
/// </summary>
public static class AlibabaLoginState
{
    public record CookieSnap(string Name, string Value, string Domain, string Path, DateTime Expires, bool IsHttpOnly, bool IsSecure);

    private sealed class SavedLogin
    {
        public DateTime SavedAt { get; set; }
        public List<CookieSnap> Cookies { get; set; } = new();
    }

    public static string LoginFile => Path.Combine(UserDataService.Current.RootDir, "alibaba_1688_login.json");

    public static AlibabaLoginInfo Read()
    {
        var saved = Load();
        if (saved == null) return new AlibabaLoginInfo();
        var pairs = LivePairs(saved.Cookies);
        return new AlibabaLoginInfo
        {
            LoggedIn = IsAuthed(pairs),
            LoginName = LoginNameOf(pairs) ?? "",
            SavedAt = saved.SavedAt
        };
    }

    public static bool IsAuthed(List<(string, string)> pairs)
    {
        string? Value(string name) => pairs.LastOrDefault(p => p.Item1 == name).Item2;
        if (string.IsNullOrWhiteSpace(Value("cookie2"))) return false;
        return Value("__cn_logon__") == "true" || !string.IsNullOrWhiteSpace(LoginNameOf(pairs));
    }

    public static void Save(List<CookieSnap> snaps)
    {
        var file = LoginFile;
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, JsonConvert.SerializeObject(new SavedLogin { SavedAt = DateTime.Now, Cookies = snaps }, Formatting.Indented));
    }

    /// <summary>The member's login id from the login cookies (URL- or \u-escaped as 1688 writes them).</summary>
    public static string? LoginNameOf(List<(string, string)> pairs)
    {
        foreach (var name in new[] { "__cn_logon_id__", "lid", "_nk_" })
        {
            var value = pairs.LastOrDefault(p => p.Item1 == name).Item2;
            if (string.IsNullOrWhiteSpace(value)) continue;
            var text = Uri.UnescapeDataString(value);
            return Regex.Replace(text, @"\\u([0-9a-fA-F]{4})", m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());
        }
        return null;
    }

    /// <summary>"name=value; ..." of the saved, unexpired cookies for requests to 1688.</summary>
    public static string CookieHeader()
    {
        var saved = Load();
        return saved == null ? "" : string.Join("; ", LivePairs(saved.Cookies).Select(p => p.Item1 + "=" + p.Item2));
    }

    private static SavedLogin? Load()
    {
        try
        {
            return File.Exists(LoginFile) ? JsonConvert.DeserializeObject<SavedLogin>(File.ReadAllText(LoginFile)) : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    // WebView2 gives session cookies an Expires at or before the epoch; they count as live.
    private static List<(string, string)> LivePairs(IEnumerable<CookieSnap> cookies) => cookies
        .Where(c => c.Expires <= DateTime.UnixEpoch.AddDays(1) || c.Expires > DateTime.Now)
        .Select(c => (c.Name, c.Value)).ToList();
}
