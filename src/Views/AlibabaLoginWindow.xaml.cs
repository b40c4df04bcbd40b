/*
 * Shows the 1688 login page in a WebView2 built from the shared AlibabaBrowser environment and
 * decides from its cookies when the user is logged in. Once the core is ready it navigates to the
 * sign-in page and starts a 1.5-second timer. Each tick and each successful page load run
 * CheckLoginAsync, which gathers cookies from three origins and asks AlibabaLoginState whether
 * they are authenticated. The first authenticated set is saved and the timer stops. The _ready and
 * _saved flags gate every check, and re-login clears the cookies and re-arms polling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using KuaishouUploader.Services;

namespace KuaishouUploader.Views;

/// <summary>
/// 1688 login window. Opens 1688's login page inside WebView2, watches for the auth cookie,
/// and saves it immediately on success — the caller does NOT have to call Save() again.
/// </summary>
public partial class AlibabaLoginWindow : Window
{
    /// <summary>
    /// Created only after core initialization succeeds, so every use is null-conditional; re-login
    /// and a failed save start it again.
    /// </summary>
    private DispatcherTimer? _poll;
    /// <summary>
    /// Set only after successful initialization, so checks fired by earlier events return at once.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// True from the moment an authenticated cookie set is found, which stops further checks; reset
    /// by a failed save or by re-login.
    /// </summary>
    private bool _saved;

    public AlibabaLoginWindow()
    {
        InitializeComponent();
        InitializeWebView();
    }

    /// <summary>
    /// The constructor cannot await, so this runs async void and the constructor returns before the
    /// core exists; setup errors go to the label and a warning box, and the window stays open.
    /// </summary>
    private async void InitializeWebView()
    {
        try
        {
            // Same browser environment as the other 1688 flows.
            var env = await AlibabaBrowser.GetEnvironmentAsync();
            await WebView.EnsureCoreWebView2Async(env);
        }
        catch (Exception ex)
        {
            LblState.Text = "1688 浏览器初始化失败：" + ex.Message;
            MessageBox.Show("初始化 1688 浏览器失败：\n" + ex.Message, "登录 1688",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void WebView_CoreWebView2InitializationCompleted(object sender,
        CoreWebView2InitializationCompletedEventArgs e)
    {
        if (!e.IsSuccess)
        {
            LblState.Text = "初始化失败：" + e.InitializationException?.Message;
            return;
        }

        _ready = true;
        WebView.CoreWebView2.NewWindowRequested += (_, args) =>
        {
            // Keep everything in this window instead of popping external windows.
            args.Handled = true;
            WebView.CoreWebView2?.Navigate(args.Uri);
        };

        WebView.CoreWebView2.Navigate("https://login.1688.com/member/signin.htm?Done=https%3A%2F%2Fwww.1688.com%2F");
        LblState.Text = "请在下方登录 1688（账号密码 / 扫码 / 淘宝账号都可以）…";

        // DispatcherTimer ticks on the UI thread, so the async check and the button handlers all
        // touch the flags from one thread.
        _poll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
        _poll.Tick += async (_, _) => await CheckLoginAsync();
        _poll.Start();
    }

    private void WebView_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (!e.IsSuccess)
        {
            LblState.Text = $"页面加载失败：{e.WebErrorStatus}（可点「刷新」重试）";
            return;
        }
        // Not awaited; the check catches its own exceptions, and the guard inside makes early
        // calls harmless.
        _ = CheckLoginAsync();
    }

    private async Task CheckLoginAsync()
    {
        if (!_ready || _saved || WebView.CoreWebView2 == null)
            return;
        try
        {
            var pairs = new List<(string, string)>();
            var snaps = new List<AlibabaLoginState.CookieSnap>();
            string[] domains = { "https://www.1688.com", "https://login.1688.com", "https://h5api.m.1688.com" };
            foreach (var domain in domains)
            {
                List<CoreWebView2Cookie> cookies;
                try
                {
                    cookies = await WebView.CoreWebView2.CookieManager.GetCookiesAsync(domain);
                }
                catch
                {
                    continue;
                }
                foreach (var c in cookies)
                {
                    // A cookie on a parent domain can come back for several origins; it is kept
                    // once per name and value pair, while the same name with a different value is
                    // kept twice.
                    if (pairs.Any(p => p.Item1 == c.Name && p.Item2 == c.Value))
                        continue;
                    pairs.Add((c.Name, c.Value));
                    // The snapshots keep domain, path, expiry and flags for Save, while the bare
                    // pairs only feed IsAuthed and LoginNameOf.
                    snaps.Add(new AlibabaLoginState.CookieSnap(
                        c.Name, c.Value, c.Domain, c.Path, c.Expires, c.IsHttpOnly, c.IsSecure));
                }
            }
            // Not logged in yet: return quietly and let the timer try again.
            if (!AlibabaLoginState.IsAuthed(pairs))
                return;

            // Set before Save so the catch can tell that a failure came after detection and re-arm
            // polling; errors before this point are ignored without a message.
            _saved = true;
            _poll?.Stop();
            AlibabaLoginState.Save(snaps);
            var name = AlibabaLoginState.LoginNameOf(pairs);
            LblState.Text = string.IsNullOrWhiteSpace(name)
                ? "1688 已登录 ✓  可以关掉这个窗口去拍单了"
                : "1688 已登录：" + name + " ✓  可以关掉这个窗口去拍单了";
            BtnDone.Content = "完成（已登录）";
        }
        catch (Exception ex)
        {
            // keep polling until the window is closed; a save that failed is tried again on the
            // next tick, and the user is told why it isn't saved yet.
            if (_saved)
            {
                _saved = false;
                _poll?.Start();
                LblState.Text = "1688 已登录，但登录状态保存失败（稍后自动重试）：" + ex.Message;
            }
        }
    }

    private void BtnReload_Click(object sender, RoutedEventArgs e)
    {
        WebView.CoreWebView2?.Reload();
    }

    /// <summary>
    /// 清掉当前 WebView2 里的 1688 cookie 再重新打开登录页。
    /// </summary>
    private void BtnRelogin_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Clears every cookie in this WebView's cookie manager, not only 1688's; a failure is
            // ignored and the re-login goes ahead.
            WebView.CoreWebView2?.CookieManager.DeleteAllCookies();
        }
        catch
        {
        }
        _saved = false;
        BtnDone.Content = "完成";
        LblState.Text = "已清掉当前 1688 登录态，请重新登录…";
        // The ticks value makes each address differ from the current one, so the page is loaded
        // fresh.
        WebView.CoreWebView2?.Navigate("https://login.1688.com/member/signin.htm?Done=https%3A%2F%2Fwww.1688.com%2F&t=" + DateTime.Now.Ticks);
        _poll?.Start();
    }

    private void BtnDone_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Each cleanup has its own try, so a failure in stopping the timer cannot skip disposal or
        // base.OnClosed.
        try { _poll?.Stop(); } catch { }
        try { WebView?.Dispose(); } catch { }
        base.OnClosed(e);
    }
}
