using System.Windows;
using System.Windows.Controls;
using KuaishouUploader.Models;
using KuaishouUploader.Services;
using Microsoft.Web.WebView2.Wpf;

namespace KuaishouUploader.Views;

/// <summary>
/// 以图搜款: a 1688 image search with the order's product image, in the shared 1688 browser
/// environment so the purchase account's login applies.
/// </summary>
public class ImageSearchWindow : Window
{
    private readonly DouyinOrder _order;
    private readonly DouyinOrderService _service;
    private readonly string _cookieFilePath;
    private readonly WebView2 _webView = new();
    private readonly TextBlock _status = new() { Margin = new Thickness(8), TextWrapping = TextWrapping.Wrap };

    public ImageSearchWindow(DouyinOrder order, DouyinOrderService service, string cookieFilePath)
    {
        _order = order;
        _service = service;
        _cookieFilePath = cookieFilePath;
        Title = "以图搜款 · " + order.OrderId;
        Width = 1200;
        Height = 800;
        var root = new DockPanel();
        DockPanel.SetDock(_status, Dock.Top);
        root.Children.Add(_status);
        root.Children.Add(_webView);
        Content = root;
        Loaded += async (_, _) => await StartAsync();
    }

    private async Task StartAsync()
    {
        try
        {
            _status.Text = "正在读取商品图…";
            var image = await _service.EnsureProductImageAsync(_order, _cookieFilePath);
            if (string.IsNullOrWhiteSpace(image))
            {
                _status.Text = "这笔订单没有商品图，无法以图搜款。";
                return;
            }
            await _webView.EnsureCoreWebView2Async(await AlibabaBrowser.GetEnvironmentAsync());
            _status.Text = "1688 以图搜款：" + _order.ProductName;
            _webView.CoreWebView2.Navigate("https://s.1688.com/youyuan/index.htm?tab=imageSearch&imageAddress=" + Uri.EscapeDataString(image));
        }
        catch (Exception ex)
        {
            _status.Text = "以图搜款失败：" + ex.Message;
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        _webView.Dispose();
        base.OnClosed(e);
    }
}
