using System.Windows;
using System.Windows.Controls;
using KuaishouUploader.Models;
using KuaishouUploader.Services;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace KuaishouUploader.Views;

/// <summary>
/// Logs a JST account in inside WebView2 and saves its cookies (the storage-state JSON that
/// LoginWindow writes) to a file under JstCookieDir, or to ForceCookiePath for a re-login.
/// ResultAccount is set only after a save whose session JST accepts, or that the user chose to keep.
/// </summary>
public partial class JstLoginWindow : Window
{
    // A signed-out visit to the back office lands on JST's login page, and after signing in JST
    // returns here, which is how the login is noticed.
    private const string StartUrl = "https://sc.scm121.com/manage/goods/goodsManage/index";

    private readonly WebView2 _webView = new();
    private readonly TextBlock _statusText = new() { Margin = new Thickness(12, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
    private readonly Button _confirmButton = new() { Content = "登录完成", Padding = new Thickness(16, 4, 16, 4), Margin = new Thickness(0, 0, 8, 0) };
    private bool _isSaving;

    public JstAccount? ResultAccount { get; private set; }

    /// <summary>Set before ShowDialog to write the new login over an account's existing cookie file.</summary>
    public string? ForceCookiePath { get; set; }

    public JstLoginWindow()
    {
        Title = "聚水潭登录";
        Width = 1100;
        Height = 750;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var cancelButton = new Button { Content = "取消", Padding = new Thickness(16, 4, 16, 4) };
        _confirmButton.Click += async (_, _) => await SaveLoginAsync(automatic: false);
        cancelButton.Click += (_, _) => { DialogResult = false; Close(); };

        var bar = new DockPanel { Margin = new Thickness(12) };
        DockPanel.SetDock(cancelButton, Dock.Right);
        DockPanel.SetDock(_confirmButton, Dock.Right);
        bar.Children.Add(cancelButton);
        bar.Children.Add(_confirmButton);
        bar.Children.Add(_statusText);

        var root = new DockPanel();
        DockPanel.SetDock(bar, Dock.Bottom);
        root.Children.Add(bar);
        root.Children.Add(_webView);
        Content = root;

        _statusText.Text = "正在加载聚水潭登录页面...";
        Loaded += async (_, _) => await InitializeWebViewAsync();
    }

    private async Task InitializeWebViewAsync()
    {
        try
        {
            var dataDir = UserDataService.Current.JstWebViewDir;
            Directory.CreateDirectory(dataDir);
            var env = await CoreWebView2Environment.CreateAsync(null, dataDir);
            await _webView.EnsureCoreWebView2Async(env);
            // Another account's session in the shared profile must not be saved under this login.
            _webView.CoreWebView2.CookieManager.DeleteAllCookies();
            _webView.CoreWebView2.NavigationCompleted += WebView_NavigationCompleted;
            _webView.CoreWebView2.Navigate(StartUrl);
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
        if (url.Contains("scm121.com") && !url.Contains("login", StringComparison.OrdinalIgnoreCase))
        {
            _statusText.Text = "检测到登录，正在保存...";
            await SaveLoginAsync(automatic: true);
        }
        else
        {
            _statusText.Text = "请在上方完成聚水潭登录...";
        }
    }

    private async Task SaveLoginAsync(bool automatic)
    {
        // The automatic save and the button may both fire; only one save runs.
        if (_isSaving || _webView.CoreWebView2 == null) return;
        _isSaving = true;
        _confirmButton.IsEnabled = false;
        try
        {
            // The DevTools call also returns HttpOnly cookies, which page script cannot read.
            var all = JObject.Parse(await _webView.CoreWebView2.CallDevToolsProtocolMethodAsync("Network.getAllCookies", "{}"));
            var picked = (all["cookies"] as JArray ?? new JArray())
                .Where(c => (c["domain"]?.ToString() ?? "").EndsWith("scm121.com", StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (picked.Count == 0)
            {
                if (!automatic) MessageBox.Show("未检测到登录信息，请先完成登录", "提示");
                _statusText.Text = "请先完成聚水潭登录";
                return;
            }

            var cookieDir = UserDataService.Current.JstCookieDir;
            var cookiePath = !string.IsNullOrWhiteSpace(ForceCookiePath)
                ? ForceCookiePath
                : Path.Combine(cookieDir, $"jst_{DateTime.Now:yyyyMMdd_HHmmss}.storage.json");
            Directory.CreateDirectory(Path.GetDirectoryName(cookiePath)!);
            // Checked from a file beside the target first, so a page that only looked signed in
            // never overwrites an account's cookie file on re-login.
            var pendingPath = cookiePath + ".pending";
            await File.WriteAllTextAsync(pendingPath, PlatformHttp.StorageStateJson(picked));

            var alias = Path.GetFileName(cookiePath).Replace(".storage.json", "", StringComparison.OrdinalIgnoreCase);
            var account = new JstAccount { Alias = alias, DisplayName = alias, CookieFilePath = pendingPath };
            // The check also fills in the account's name and phone.
            bool online;
            try { online = await new JstService().VerifyAccountAsync(account); }
            catch { online = false; }
            if (!online)
            {
                if (automatic
                    || MessageBox.Show("未检测到有效登录状态，是否仍要保存？", "确认", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                {
                    File.Delete(pendingPath);
                    _statusText.Text = "尚未检测到有效登录，请完成登录后点【登录完成】";
                    return;
                }
            }

            File.Move(pendingPath, cookiePath, overwrite: true);
            account.CookieFilePath = cookiePath;
            ResultAccount = account;
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"保存失败: {ex.Message}", "错误");
            _statusText.Text = "保存失败，请重试";
        }
        finally
        {
            _isSaving = false;
            _confirmButton.IsEnabled = true;
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        // Releases the browser process and its hold on the profile folder.
        _webView.Dispose();
        base.OnClosed(e);
    }
}
