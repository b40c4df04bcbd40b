/*
 * Hosts a WebView2 login page for the seller site in a fresh browser profile, then turns the
 * resulting session into a saved storage file and a Shop record for the caller. Initialization
 * resets the profile folder and clears cookies before navigating. Each completed navigation checks
 * the address, and a landing on the seller host outside the login pages marks the user as logged
 * in and starts an automatic save. Saving can also start from the confirm button and is guarded
 * against overlap. It reads every cookie through the DevTools protocol, keeps the site's ones,
 * picks a shop name and writes the file before closing with a true dialog result.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using KuaishouUploader.Models;
using KuaishouUploader.Services;

namespace KuaishouUploader.Views;

public partial class LoginWindow : Window
{
    private readonly string _cookieDir;
    /// <summary>
    /// Set by the address check; it lets a save proceed without asking even when no cookie name
    /// looks like a login token.
    /// </summary>
    private bool _isLoggedIn;
    /// <summary>
    /// Blocks a second save while one runs, since the automatic save and the button can both start
    /// one. Every early return and the failure path clear it, while success leaves it set because
    /// the window closes.
    /// </summary>
    private bool _isSaving;
    /// <summary>
    /// Assigned only after the storage file is written, so callers should read it only when the
    /// dialog result is true.
    /// </summary>
    public Shop? ResultShop { get; private set; }

    public LoginWindow()
    {
        InitializeComponent();
        _cookieDir = UserDataService.Current.KuaishouCookieDir;
        Directory.CreateDirectory(_cookieDir);
        InitializeWebView();
    }

    private async void InitializeWebView()
    {
        try
        {
            var webViewDataDir = UserDataService.Current.KuaishouLoginWebViewDir;
            // Clearing the profile folder before creating the environment means no session from an
            // earlier login carries into this one.
            UserDataService.ResetProfileStorage(webViewDataDir);
            var env = await CoreWebView2Environment.CreateAsync(null, webViewDataDir);
            await WebView.EnsureCoreWebView2Async(env);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"初始化浏览器失败: {ex.Message}\n\n请确保已安装 WebView2 运行时。", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            Close();
        }
    }

    private void WebView_CoreWebView2InitializationCompleted(object sender, CoreWebView2InitializationCompletedEventArgs e)
    {
        if (!e.IsSuccess)
        {
            MessageBox.Show($"浏览器初始化失败: {e.InitializationException?.Message}", "错误");
            Close();
            return;
        }

        // Runs after EnsureCoreWebView2Async succeeds; all cookies are cleared again before the
        // login page loads, and that page redirects to the seller home that the address check
        // looks for.
        WebView.CoreWebView2!.CookieManager.DeleteAllCookies();

        var loginUrl = "https://login.kwaixiaodian.com/?biz=zone&redirect_url=https%3A%2F%2Fs.kwaixiaodian.com%2Fzone%2Fhome";
        WebView.CoreWebView2.Navigate(loginUrl);
        StatusText.Text = "正在加载登录页面...";
    }

    private void WebView_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        var currentUrl = WebView.Source?.ToString() ?? "";
        
        // Login counts as done when the address is on the seller host and contains no "login";
        // this can fire on several navigations, and the save guard keeps them from starting
        // overlapping saves.
        if (currentUrl.Contains("s.kwaixiaodian.com") && !currentUrl.Contains("login"))
        {
            _isLoggedIn = true;
            StatusText.Text = "✅ 检测到登录成功，请点击【登录完成】保存";
            StatusText.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(76, 175, 80));
                
            _ = AutoFillShopNameAsync();
        }
        else if (currentUrl.Contains("login"))
        {
            StatusText.Text = "请在上方完成登录...";
        }
    }

    private async Task AutoFillShopNameAsync()
    {
        try
        {
            // The two-second pause gives the logged-in page time to settle before its endpoints
            // are queried. The name only fills an empty box, the save runs either way, and any
            // exception is swallowed.
            await Task.Delay(2000);
            var shopName = await FetchShopNameFromWebViewAsync();
            if (!string.IsNullOrEmpty(shopName) && shopName != "{}" && !shopName.StartsWith("{"))
            {
                Dispatcher.Invoke(() =>
                {
                    if (string.IsNullOrEmpty(ShopNameBox.Text))
                        ShopNameBox.Text = shopName;
                    StatusText.Text = $"✅ 已获取店铺名: {shopName}，正在自动保存...";
                });
            }
            else
            {
                Dispatcher.Invoke(() => StatusText.Text = "✅ 登录成功，正在自动保存...");
            }
            await SaveLoginAsync();
        }
        catch { }
    }

    private async void Confirm_Click(object sender, RoutedEventArgs e)
    {
        await SaveLoginAsync();
    }

    private async Task SaveLoginAsync()
    {
        if (_isSaving) return;
        _isSaving = true;

        if (WebView.CoreWebView2 == null)
        {
            MessageBox.Show("浏览器未初始化", "错误");
            _isSaving = false;
            return;
        }

        try
        {
            StatusText.Text = "正在获取登录信息...";
            ConfirmBtn.IsEnabled = false;

            // The DevTools call returns every cookie the browser holds as a JSON object with a
            // cookies array, not only those visible to the current page.
            var cookiesResult = await WebView.CoreWebView2.CallDevToolsProtocolMethodAsync(
                "Network.getAllCookies", "{}");
            var jRoot = JObject.Parse(cookiesResult);
            var allCookies = jRoot["cookies"] as JArray ?? new JArray();
            var picked = allCookies.Where(c =>
                CookieDomainFilter.IsKuaishou(c["domain"]?.ToString())).ToList();

            if (picked.Count == 0)
            {
                MessageBox.Show("未检测到登录信息，请先完成登录", "提示");
                ConfirmBtn.IsEnabled = true;
                StatusText.Text = "请先完成登录";
                _isSaving = false;
                return;
            }

            var names = picked.Select(c => c["name"]?.ToString() ?? "")
                              .Where(n => n.Length > 0).ToList();
            // A name counts as a login cookie if it contains token, session or user in any case,
            // or is exactly did or didv; for example, userId qualifies.
            bool hasAuthCookie = names.Any(n =>
                n.Contains("token", StringComparison.OrdinalIgnoreCase) ||
                n.Contains("session", StringComparison.OrdinalIgnoreCase) ||
                n.Contains("user", StringComparison.OrdinalIgnoreCase) ||
                n == "did" || n == "didv");

            LogService.Instance.Info(
                $"[快手登录] 采集登录态 {picked.Count} 条: {string.Join(", ", names)}");

            if (!hasAuthCookie && !_isLoggedIn)
            {
                var confirm = MessageBox.Show(
                    "未检测到有效登录状态，是否仍要保存？", "确认",
                    MessageBoxButton.YesNo);
                if (confirm != MessageBoxResult.Yes)
                {
                    ConfirmBtn.IsEnabled = true;
                    _isSaving = false;
                    return;
                }
            }

            var shopName = ShopNameBox.Text.Trim();
            // The name comes from the box, else from the page's endpoints, else a time-stamped
            // fallback, so a save at 14:05:09 with no name gets the suffix 140509.
            if (string.IsNullOrEmpty(shopName) || shopName == "{}")
            {
                StatusText.Text = "正在获取店铺名...";
                var fetchedName = await FetchShopNameFromWebViewAsync();
                if (!string.IsNullOrEmpty(fetchedName) && fetchedName != "{}" && !fetchedName.StartsWith("{"))
                {
                    shopName = fetchedName;
                }
                else
                {
                    shopName = $"快手店铺_{DateTime.Now:HHmmss}";
                }
            }
            
            // Invalid file-name characters become underscores, so "A/B" is saved as "A_B"; a blank
            // result falls back to the time-stamped name.
            shopName = NormalizeFileName(shopName);
            if (string.IsNullOrWhiteSpace(shopName))
            {
                shopName = $"快手店铺_{DateTime.Now:HHmmss}";
            }


            var cookiePath = Path.Combine(_cookieDir, $"{shopName}.storage.json");
            var json = PlatformHttp.StorageStateJson(picked);
            await File.WriteAllTextAsync(cookiePath, json);

            ResultShop = new Shop
            {
                ShopId = Guid.NewGuid().ToString("N")[..8],
                ShopName = Path.GetFileNameWithoutExtension(cookiePath).Replace(".storage", ""),
                CookieFilePath = cookiePath,
                IsOnline = true,
                IsSelected = true,
                GroupName = AccountService.DefaultGroupName
            };

            StatusText.Text = "✅ 已保存: " + ResultShop.ShopName;
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"保存失败: {ex.Message}", "错误");
            ConfirmBtn.IsEnabled = true;
            StatusText.Text = "保存失败，请重试";
            _isSaving = false;
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private string NormalizeFileName(string name)
    {
        foreach (var c in Path.GetInvalidFileNameChars())
            name = name.Replace(c, '_');
        return name.Trim();
    }

    /// <summary>
    /// Tries three endpoints in order and returns the first plain-text value found. Each script
    /// sends a synchronous request from inside the page so the page's cookies go along, and it
    /// yields the field picked by the &amp;&amp; chain or an empty string.
    /// </summary>
    private async Task<string> FetchShopNameFromWebViewAsync()
    {
        try
        {
            if (WebView.CoreWebView2 == null) return "";
            
            var apis = new[]
            {
                ("https://s.kwaixiaodian.com/gateway/pc/workbench/service/stable/info", "json && json.data && json.data.userInfo && json.data.userInfo.userName"),
                ("https://s.kwaixiaodian.com/rest/app/merchant/user/info", "json && json.data && json.data.nickName"),
                ("https://s.kwaixiaodian.com/gateway/pc/shop/info", "json && json.data && json.data.shopName")
            };
            
            for (int i = 0; i < apis.Length; i++)
            {
                var js = $@"
                    (function() {{
                        try {{
                            var xhr = new XMLHttpRequest();
                            xhr.open('GET', '{apis[i].Item1}', false);
                            xhr.send();
                            if (xhr.status === 200) {{
                                var json = JSON.parse(xhr.responseText);
                                if ({apis[i].Item2}) {{
                                    return {apis[i].Item2};
                                }}
                            }}
                        }} catch(e) {{}}
                        return '';
                    }})()
                ";
                
                // ExecuteScriptAsync returns the script result as JSON, so an empty string arrives
                // as two quote characters and undefined as null; object or array results are
                // skipped.
                var result = await WebView.CoreWebView2.ExecuteScriptAsync(js);
                if (!string.IsNullOrEmpty(result) && result != "null" && result != "\"\"" && result != "{}")
                {
                    // A string result is JSON-escaped, so it is decoded rather than only unquoted.
                    var cleaned = result.StartsWith("\"") ? JsonConvert.DeserializeObject<string>(result) ?? "" : result;
                    if (!string.IsNullOrEmpty(cleaned) && !cleaned.StartsWith("{") && !cleaned.StartsWith("["))
                    {
                        return cleaned;
                    }
                }
            }
        }
        catch { }
        return "";
    }

    protected override void OnClosed(EventArgs e)
    {
        // Releases the browser control along with the window.
        WebView?.Dispose();
        base.OnClosed(e);
    }
}
