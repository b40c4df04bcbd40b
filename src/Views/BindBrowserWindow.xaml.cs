/*
 * Hosts a WebView2 browser that opens a store-management page, where the user binds the shop named
 * in the title, using the browser profile folder held by UserDataService. The constructor starts
 * asynchronous initialization. When it completes, the completion handler hooks new-window requests
 * and navigates, and popups open in a separate BrowserWindow instead of inside this one.
 */
using System;
using System.IO;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace KuaishouUploader.Views
{
    public partial class BindBrowserWindow : Window
    {
        private readonly string _ksShopName;

        public BindBrowserWindow(string jstCookiePath, string ksCookiePath, string jstAccountName, string ksShopName)
        {
            InitializeComponent();
            _ksShopName = ksShopName;
            Title = "绑定快手店铺 - " + ksShopName;
            TitleText.Text = "聚水潭账号: " + jstAccountName + " → 快手店铺: " + ksShopName;
            InitializeWebView();
        }

        private async void InitializeWebView()
        {
            try
            {
                // The profile folder comes from UserDataService.Current, so it belongs to the
                // account configured at sign-in.
                var userDataFolder = KuaishouUploader.Services.UserDataService.Current.JstWebViewDir;
                Directory.CreateDirectory(userDataFolder);
                var env = await CoreWebView2Environment.CreateAsync(null, userDataFolder);
                await WebView.EnsureCoreWebView2Async(env);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"初始化浏览器失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                Close();
            }
        }

        /// <summary>
        /// Raised once EnsureCoreWebView2Async finishes. CoreWebView2 is usable only from this
        /// point, which is why the popup hook and the first navigation happen here.
        /// </summary>
        private void WebView_CoreWebView2InitializationCompleted(object sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            if (!e.IsSuccess)
            {
                MessageBox.Show($"浏览器初始化失败: {e.InitializationException?.Message}", "错误");
                Close();
                return;
            }

            WebView.CoreWebView2.NewWindowRequested += (s, args) =>
            {
                // Marking the request handled stops WebView2 from opening its own popup, and the
                // target URL opens in a BrowserWindow titled with the shop name.
                args.Handled = true;
                var authWindow = new BrowserWindow("", args.Uri, "快手授权 - " + _ksShopName, false, "", false, _ksShopName);
                authWindow.Show();
                StatusText.Text = "已打开快手授权窗口";
            };

            StatusText.Text = "正在打开聚水潭店铺管理页面...";
            WebView.CoreWebView2.Navigate("https://sc.scm121.com/storeManage/list");
        }

        private void WebView_NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            var url = WebView.Source?.ToString() ?? "";
            // Only pages on the management site update the status text; other navigations leave it
            // unchanged.
            if (url.Contains("scm121.com"))
            {
                StatusText.Text = "聚水潭后台已加载，请选择绑定快手店铺";
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            // Disposes the control so the embedded browser is released together with the window.
            WebView?.Dispose();
            base.OnClosed(e);
        }
    }
}
