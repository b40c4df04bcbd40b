using System.IO;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using KuaishouUploader.Services;

namespace KuaishouUploader.Views;

/// <summary>
/// An in-app browser on a shop's or account's back office (Kuaishou, JST or Douyin). It loads the
/// saved cookie file into its own WebView2 profile, then opens the page.
/// <para>profileKey names that profile: each shop gets its own folder, so two shops' sessions never
/// mix; an empty key uses a folder named after the cookie file (the platform's shared folder only
/// when that is blank too).</para>
/// <para>bindOnly: the JST shop-binding mode. JST opens the Kuaishou authorisation in a popup; that
/// popup opens in a BrowserWindow signed in as the Kuaishou shop being bound
/// (bindingKuaishouShopCookiePath) and in that shop's profile.</para>
/// <para>managed: the session is exactly the cookie file's (the Douyin views read their request
/// token from that file), so cookies the profile kept from earlier visits are dropped first.</para>
/// </summary>
public partial class BrowserWindow : Window
{
    private readonly WebView2 _webView = new();
    private readonly string _cookieFilePath;
    private readonly string _url;
    private readonly bool _bindOnly;
    private readonly string _bindingKuaishouShopCookiePath;
    private readonly bool _managed;
    private readonly string _profileDir;

    public BrowserWindow(string cookieFilePath, string url, string title, bool bindOnly, string bindingKuaishouShopCookiePath, bool managed, string profileKey)
    {
        _cookieFilePath = cookieFilePath ?? "";
        _url = url;
        _bindOnly = bindOnly;
        _bindingKuaishouShopCookiePath = bindingKuaishouShopCookiePath ?? "";
        _managed = managed;
        // A blank key falls back to the cookie file's own name, so each account keeps its own session.
        _profileDir = ProfileDirFor(url, string.IsNullOrWhiteSpace(profileKey) ? ShopKeyOfCookieFile(_cookieFilePath) : profileKey);

        Title = title;
        Width = 1280;
        Height = 820;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Content = _webView;
        // Started once shown: a failure closes the window, and closing it inside the constructor
        // would make the caller's Show() throw.
        Loaded += (_, _) => InitializeWebView();
    }

    /// <summary>async void: every failure is reported here and the window closes.</summary>
    private async void InitializeWebView()
    {
        try
        {
            Directory.CreateDirectory(_profileDir);
            var env = await CoreWebView2Environment.CreateAsync(null, _profileDir);
            await _webView.EnsureCoreWebView2Async(env);
            var core = _webView.CoreWebView2;
            if (_managed) core.CookieManager.DeleteAllCookies();
            // Cookies go in before the first navigation, so the page opens already signed in.
            await LoadCookiesAsync(core, _cookieFilePath);
            if (_bindOnly) core.NewWindowRequested += OnBindPopupRequested;
            core.Navigate(_url);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"初始化浏览器失败: {ex.Message}\n\n请确保已安装 WebView2 运行时。", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            Close();
        }
    }

    private void OnBindPopupRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        e.Handled = true;
        var shopKey = ShopKeyOfCookieFile(_bindingKuaishouShopCookiePath);
        var title = shopKey.Length > 0 ? "快手授权 - " + shopKey : Title;
        new BrowserWindow(_bindingKuaishouShopCookiePath, e.Uri, title, false, "", false, shopKey).Show();
    }

    /// <summary>
    /// Loads a storage-state cookie file (as the login windows save it) in one DevTools call. A
    /// missing or unreadable file loads nothing: the profile's own session, if any, is used.
    /// </summary>
    private static async Task LoadCookiesAsync(CoreWebView2 core, string cookieFilePath)
    {
        if (string.IsNullOrWhiteSpace(cookieFilePath) || !File.Exists(cookieFilePath)) return;
        JArray saved;
        try { saved = JObject.Parse(await File.ReadAllTextAsync(cookieFilePath))["cookies"] as JArray ?? new JArray(); }
        catch (JsonException) { return; }

        var cookies = new JArray();
        foreach (var c in saved.OfType<JObject>())
        {
            var name = c["name"]?.ToString() ?? "";
            var domain = c["domain"]?.ToString() ?? "";
            if (name.Length == 0 || domain.Length == 0) continue;
            var cookie = new JObject
            {
                ["name"] = name,
                ["value"] = c["value"]?.ToString() ?? "",
                ["domain"] = domain,
                ["path"] = string.IsNullOrEmpty(c["path"]?.ToString()) ? "/" : c["path"]!.ToString(),
                ["secure"] = c["secure"]?.ToObject<bool>() ?? false,
                ["httpOnly"] = c["httpOnly"]?.ToObject<bool>() ?? false,
                ["sameSite"] = (c["sameSite"]?.ToString() ?? "").ToLowerInvariant() switch
                {
                    "strict" => "Strict",
                    "none" => "None",
                    _ => "Lax"
                }
            };
            // No expiry (or -1) makes a session cookie, as it was in the browser it came from.
            var expires = c["expires"]?.ToObject<double>() ?? -1;
            if (expires > 0) cookie["expires"] = expires;
            cookies.Add(cookie);
        }
        if (cookies.Count == 0) return;
        await core.CallDevToolsProtocolMethodAsync("Network.setCookies",
            new JObject { ["cookies"] = cookies }.ToString(Formatting.None));
    }

    /// <summary>
    /// The platform's folder under UserDataService.Current (chosen by the page's site), with one
    /// sub-folder per profile key.
    /// </summary>
    private static string ProfileDirFor(string url, string? profileKey)
    {
        var data = UserDataService.Current;
        var host = Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.Host : "";
        var baseDir = host.EndsWith("jinritemai.com", StringComparison.OrdinalIgnoreCase)
            ? data.DouyinShopWebViewDir
            : host.EndsWith("scm121.com", StringComparison.OrdinalIgnoreCase)
                ? data.JstWebViewDir
                : data.KuaishouShopWebViewDir;
        var key = (profileKey ?? "").Trim();
        if (key.Length == 0) return baseDir;
        foreach (var c in Path.GetInvalidFileNameChars()) key = key.Replace(c, '_');
        return Path.Combine(baseDir, key);
    }

    /// <summary>
    /// The login window names a shop's cookie file "{ShopName}.storage.json", and the shop's profile
    /// key is its name, so the file name gives the key.
    /// </summary>
    private static string ShopKeyOfCookieFile(string cookieFilePath)
    {
        var name = Path.GetFileName(cookieFilePath ?? "");
        const string suffix = ".storage.json";
        return name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase) ? name[..^suffix.Length] : Path.GetFileNameWithoutExtension(name);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Disposing releases the browser process and its hold on the profile folder.
        _webView.Dispose();
        base.OnClosed(e);
    }
}
