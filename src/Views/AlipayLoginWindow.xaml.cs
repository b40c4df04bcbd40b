/*
 * Dialog that lets the user log in to Alipay in a WebView2 with its own data folder and hands the
 * result back through AccountName and CookieHeader when DialogResult is true. Setup clears old
 * cookies and opens the quick checkout page. After each page load a cookie check updates the
 * status text and remembers whether any Alipay cookies exist. Confirm reads cookies from ten
 * origins, keeps those whose domain mentions alipay, asks the user when nothing looks like a login
 * cookie, and builds a single Cookie header string. Nothing is saved to disk here; the caller
 * reads the properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using KuaishouUploader.Services;

namespace KuaishouUploader.Views;

/// <summary>交互式支付宝登录窗口：在 WebView2 中打开快捷收银台，登录完成后抓取 Cookie 保存。</summary>
public partial class AlipayLoginWindow : Window
{
    /// <summary>
    /// Result of the last page-load check; Confirm uses it as a second sign of login, so a true
    /// value skips the "save anyway" prompt.
    /// </summary>
    private bool _hasAlipayCookies;

    /// <summary>登录成功后保存的账户名称（用户在界面上输入的名称）。</summary>
    public string AccountName { get; private set; } = "";

    /// <summary>登录成功后抓取到的 Cookie 串（Name=Value; ...）。</summary>
    public string CookieHeader { get; private set; } = "";

    /// <summary>
    /// The name only pre-fills the box; AccountName is read back from the box, trimmed, on confirm.
    /// </summary>
    public AlipayLoginWindow(string accountName = "")
    {
        InitializeComponent();
        AccountNameBox.Text = accountName;
        InitializeWebView();
    }

    private async void InitializeWebView()
    {
        try
        {
            // A separate user-data folder under the user data root keeps this session's cookies
            // apart; CreateDirectory does nothing if it already exists.
            var dataDir = Path.Combine(
                UserDataService.Current.RootDir, "WebView2Data_Alipay");
            Directory.CreateDirectory(dataDir);
            var env = await CoreWebView2Environment.CreateAsync(null, dataDir);
            await WebView.EnsureCoreWebView2Async(env);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"初始化浏览器失败: {ex.Message}\n\n请确保已安装 WebView2 运行时。", "错误",
                MessageBoxButton.OK, MessageBoxImage.Error);
            // Closing without setting DialogResult leaves the caller with empty AccountName and
            // CookieHeader.
            Close();
        }
    }

    private void WebView_CoreWebView2InitializationCompleted(object sender,
        CoreWebView2InitializationCompletedEventArgs e)
    {
        if (!e.IsSuccess)
        {
            MessageBox.Show($"浏览器初始化失败: {e.InitializationException?.Message}",
                "错误");
            Close();
            return;
        }

        // 登录前先清残留账户的会话，避免新账户被旧 cookie 串到。
        WebView.CoreWebView2.CookieManager.DeleteAllCookies();

        // 先打开支付宝快捷收银台
        WebView.CoreWebView2.Navigate("https://mclient.alipay.com/index.htm");
        StatusText.Text = "正在加载支付宝快捷收银台...";
    }

    private async void WebView_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        // Pages outside alipay.com skip the cookie read and only show the waiting message.
        var url = WebView.Source?.ToString() ?? "";
        if (!url.Contains("alipay.com", StringComparison.OrdinalIgnoreCase))
        {
            StatusText.Text = "等待打开支付宝页面...";
            return;
        }

        _hasAlipayCookies = await HasAlipayCookiesAsync();

        // Counts as logged in only when cookies exist and the address has no "login"; a login page
        // that sets cookies still shows the prompt to log in.
        if (_hasAlipayCookies && !url.Contains("login", StringComparison.OrdinalIgnoreCase))
        {
            StatusText.Text = "已检测到支付宝 Cookie，确认登录完成后可保存";
            StatusText.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0x16, 0x77, 0xFF));
        }
        else
        {
            StatusText.Text = "请在页面中完成支付宝登录...";
        }
    }

    private async void Confirm_Click(object sender, RoutedEventArgs e)
    {
        if (WebView.CoreWebView2 == null)
        {
            MessageBox.Show("浏览器未初始化", "错误");
            return;
        }

        try
        {
            // Disabled against repeated clicks while reading; each early return and the catch
            // enable it again.
            ConfirmBtn.IsEnabled = false;
            StatusText.Text = "正在读取支付宝 Cookie...";

            var cookies = await GetAlipayCookiesAsync();

            if (cookies.Count == 0)
            {
                MessageBox.Show(
                    "未读取到支付宝 Cookie，请先完成网页登录",
                    "提示",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                StatusText.Text = "未读取到 Cookie";
                ConfirmBtn.IsEnabled = true;
                return;
            }

            // Name-based guess, case-insensitive: any name containing token, session or login
            // counts, so ALIPAYJSESSIONID and ctoken already match.
            var hasLoginCookie = cookies.Any(c => c.Name.Contains("token", StringComparison.OrdinalIgnoreCase)
                || c.Name.Contains("session", StringComparison.OrdinalIgnoreCase)
                || c.Name.Contains("login", StringComparison.OrdinalIgnoreCase)
                || c.Name.Equals("ctoken", StringComparison.OrdinalIgnoreCase)
                || c.Name.Equals("ALIPAYJSESSIONID", StringComparison.OrdinalIgnoreCase));

            // Cookies exist at this point, so the prompt appears only when no name matched and the
            // last page-load check had found no Alipay cookies.
            if (!hasLoginCookie && !_hasAlipayCookies)
            {
                var result = MessageBox.Show(
                    "未检测到明显的登录 Cookie，是否仍要保存？",
                    "确认",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (result != MessageBoxResult.Yes)
                {
                    ConfirmBtn.IsEnabled = true;
                    StatusText.Text = "请继续完成支付宝登录";
                    return;
                }
            }

            // No check for an empty name here; the caller receives whatever was typed.
            AccountName = AccountNameBox.Text.Trim();
            CookieHeader = BuildCookieHeader(cookies);

            StatusText.Text = "支付宝 Cookie 已保存";
            // The only path that sets true; Cancel sets false and other exits leave it unset.
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"保存失败: {ex.Message}", "错误",
                MessageBoxButton.OK, MessageBoxImage.Error);
            ConfirmBtn.IsEnabled = true;
            StatusText.Text = "保存失败，请重试";
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private async Task<bool> HasAlipayCookiesAsync()
    {
        var cookies = await GetAlipayCookiesAsync();
        return cookies.Count > 0;
    }

    private async Task<List<CoreWebView2Cookie>> GetAlipayCookiesAsync()
    {
        var domains = new[]
        {
            "https://alipay.com",
            "https://www.alipay.com",
            "https://my.alipay.com",
            "https://mclient.alipay.com",
            "https://auth.alipay.com",
            "https://passport.alibaba.com",
            "https://app.alipay.com",
            "https://render.alipay.com",
            "https://mobilecodec.alipay.com",
            "https://securitycore.alipay.com"
        };

        var cookieManager = WebView.CoreWebView2.CookieManager;
        var allCookies = new List<CoreWebView2Cookie>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var domain in domains)
        {
            try
            {
                var cookies = await cookieManager.GetCookiesAsync(domain);
                foreach (var cookie in cookies)
                {
                    // Cookies whose domain lacks "alipay" are dropped, so passport.alibaba.com
                    // contributes only cookies with alipay in their domain.
                    if (!cookie.Domain.Contains("alipay", StringComparison.OrdinalIgnoreCase))
                        continue;

                    // Name, domain and path, case-insensitive: the same name on two domains stays
                    // twice here and is collapsed later in BuildCookieHeader.
                    var key = $"{cookie.Name}|{cookie.Domain}|{cookie.Path}";
                    if (seen.Add(key))
                        allCookies.Add(cookie);
                }
            }
            catch
            {
                // 跳过读取失败的域名，继续尝试其他域名
            }
        }

        return allCookies;
    }

    /// <summary>
    /// Drops blank names, keeps one cookie per name (the later in input order wins, e.g. a ctoken
    /// from mclient.alipay.com replaces one from alipay.com), sorts by name and joins raw values,
    /// giving "a=1; b=2"; an empty input gives "".
    /// </summary>
    private static string BuildCookieHeader(IEnumerable<CoreWebView2Cookie> cookies)
    {
        var uniqueCookies = new Dictionary<string, CoreWebView2Cookie>(StringComparer.OrdinalIgnoreCase);
        foreach (var cookie in cookies)
        {
            if (string.IsNullOrWhiteSpace(cookie.Name))
                continue;

            uniqueCookies[cookie.Name] = cookie;
        }

        var builder = new StringBuilder();
        foreach (var cookie in uniqueCookies.Values.OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase))
        {
            if (builder.Length > 0)
                builder.Append("; ");
            builder.Append(cookie.Name).Append('=').Append(cookie.Value);
        }
        return builder.ToString();
    }
}
