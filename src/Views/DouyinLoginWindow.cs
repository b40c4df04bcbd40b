using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using KuaishouUploader.Models;
using KuaishouUploader.Services;

namespace KuaishouUploader.Views;

/// <summary>
/// Logs a Douyin shop in on fxg.jinritemai.com and saves its login as "&lt;shop&gt;.storage.json"
/// (cookies) and "&lt;shop&gt;.token.json" (the request token the shop site wants on its URLs) in
/// UserDataService.Current.DouyinCookieDir. Open with ShowDialog; ResultShop is set on success.
/// </summary>
public class DouyinLoginWindow : Window
{
    private const string LoginUrl = "https://fxg.jinritemai.com/login/common";
    // The page reads the shop name itself, so the session cookies go with the request.
    private const string ShopInfoJs = @"(function(){try{var x=new XMLHttpRequest();x.open('GET','/api/shop/info',false);x.send();
        if(x.status===200){var j=JSON.parse(x.responseText);return (j&&j.data&&(j.data.shop_name||j.data.name))||'';}}catch(e){}return '';})()";
    // Same search as the product tab's engine: a __token on a request the page already sent, else a cookie.
    private const string TokenJs = @"(function(){try{for(const e of performance.getEntriesByType('resource')){
        const m=/[?&]__token=([A-Za-z0-9]{8,64})/.exec(e.name);if(m)return m[1];}}catch(e){}
        try{return (document.cookie.match(/(?:^|;\s*)__token=([^;]+)/)||[])[1]||'';}catch(e){}return '';})()";

    private readonly WebView2 _webView = new();
    private readonly TextBox _shopNameBox = new() { Width = 200, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _status = new() { Margin = new Thickness(12, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
    private readonly Button _confirm = new() { Content = "登录完成", MinWidth = 100 };
    private readonly string _cookieDir;
    private bool _loggedIn;
    private bool _saving;

    public DouyinShop? ResultShop { get; set; }

    public DouyinLoginWindow()
    {
        Title = "抖店登录";
        Width = 1100;
        Height = 750;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        _cookieDir = UserDataService.Current.DouyinCookieDir;
        Directory.CreateDirectory(_cookieDir);

        var cancel = new Button { Content = "取消", MinWidth = 80, Margin = new Thickness(0, 0, 8, 0) };
        cancel.Click += (_, _) => { DialogResult = false; Close(); };
        _confirm.Click += async (_, _) => await SaveLoginAsync();

        var bar = new DockPanel { Margin = new Thickness(12), LastChildFill = true };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        buttons.Children.Add(cancel);
        buttons.Children.Add(_confirm);
        DockPanel.SetDock(buttons, Dock.Right);
        var label = new TextBlock { Text = "店铺名称：", VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(label, Dock.Left);
        DockPanel.SetDock(_shopNameBox, Dock.Left);
        bar.Children.Add(buttons);
        bar.Children.Add(label);
        bar.Children.Add(_shopNameBox);
        bar.Children.Add(_status);

        var root = new DockPanel();
        DockPanel.SetDock(bar, Dock.Bottom);
        root.Children.Add(bar);
        root.Children.Add(_webView);
        Content = root;

        _webView.NavigationCompleted += WebView_NavigationCompleted;
        Loaded += async (_, _) => await InitializeWebViewAsync();
    }

    private async Task InitializeWebViewAsync()
    {
        try
        {
            var dataDir = UserDataService.Current.DouyinLoginWebViewDir;
            // A fresh profile, so the page never opens inside another shop's login.
            UserDataService.ResetProfileStorage(dataDir);
            var env = await CoreWebView2Environment.CreateAsync(null, dataDir);
            await _webView.EnsureCoreWebView2Async(env);
            _webView.CoreWebView2.CookieManager.DeleteAllCookies();
            _webView.CoreWebView2.Navigate(LoginUrl);
            _status.Text = "正在加载抖店登录页...";
        }
        catch (Exception ex)
        {
            MessageBox.Show($"初始化浏览器失败: {ex.Message}\n\n请确保已安装 WebView2 运行时。", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            Close();
        }
    }

    private async void WebView_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        var url = _webView.Source?.ToString() ?? "";
        if (!url.Contains("fxg.jinritemai.com", StringComparison.OrdinalIgnoreCase) || url.Contains("login", StringComparison.OrdinalIgnoreCase))
        {
            _status.Text = "请在上方完成登录（扫码或手机号）...";
            return;
        }
        _loggedIn = true;
        _status.Text = "✅ 检测到登录成功，正在读取店铺名并保存...";
        try
        {
            // The back office sends its first requests (which carry __token) after the page loads.
            await Task.Delay(2500);
            var name = await EvalStringAsync(ShopInfoJs);
            if (name.Length > 0 && string.IsNullOrWhiteSpace(_shopNameBox.Text)) _shopNameBox.Text = name;
            await SaveLoginAsync();
        }
        catch { }
    }

    private async Task SaveLoginAsync()
    {
        if (_saving || _webView.CoreWebView2 == null) return;
        _saving = true;
        try
        {
            _confirm.IsEnabled = false;
            var all = JObject.Parse(await _webView.CoreWebView2.CallDevToolsProtocolMethodAsync("Network.getAllCookies", "{}"))["cookies"] as JArray ?? new JArray();
            var picked = all.OfType<JObject>().Where(c =>
            {
                var domain = c["domain"]?.ToString() ?? "";
                return domain.Contains("jinritemai", StringComparison.OrdinalIgnoreCase) || domain.Contains("douyin", StringComparison.OrdinalIgnoreCase);
            }).ToList();
            if (picked.Count == 0 || !_loggedIn)
            {
                MessageBox.Show("未检测到抖店登录状态，请先在页面里完成登录。", "提示");
                return;
            }

            var shopName = NormalizeFileName(_shopNameBox.Text);
            if (shopName.Length == 0) shopName = NormalizeFileName(await EvalStringAsync(ShopInfoJs));
            if (shopName.Length == 0) shopName = $"抖店_{DateTime.Now:HHmmss}";

            var cookiePath = Path.Combine(_cookieDir, shopName + ".storage.json");
            await File.WriteAllTextAsync(cookiePath, PlatformHttp.StorageStateJson(picked));

            // Without the token the shop site's product and template requests are refused; an empty
            // one is still written so DouyinFreightTemplateService.ReadToken falls back to the cookie.
            var token = await EvalStringAsync(TokenJs);
            var tokenPath = Path.Combine(_cookieDir, shopName + ".token.json");
            await File.WriteAllTextAsync(tokenPath, new JObject { ["token"] = token, ["savedAt"] = DateTime.Now }.ToString(Formatting.Indented));

            ResultShop = new DouyinShop
            {
                ShopName = shopName,
                CookieFilePath = cookiePath,
                IsOnline = true,
                IsSelected = true,
                GroupName = DouyinShopGroupService.DefaultGroupName
            };
            LogService.Instance.Info($"[抖店登录] 已保存 {shopName} 的登录态（{picked.Count} 条 Cookie）" + (token.Length == 0 ? "，未取到 __token" : ""));
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"保存失败: {ex.Message}", "错误");
        }
        finally
        {
            _saving = false;
            _confirm.IsEnabled = true;
        }
    }

    private async Task<string> EvalStringAsync(string js)
    {
        try
        {
            var raw = await _webView.CoreWebView2.ExecuteScriptAsync(js);
            // ExecuteScriptAsync answers JSON: a string arrives quoted.
            return (JToken.Parse(raw) as JValue)?.Value?.ToString()?.Trim() ?? "";
        }
        catch
        {
            return "";
        }
    }

    private static string NormalizeFileName(string? name)
    {
        var s = name ?? "";
        foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
        return s.Trim();
    }

    protected override void OnClosed(EventArgs e)
    {
        _webView.Dispose();
        base.OnClosed(e);
    }
}
