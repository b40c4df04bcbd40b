using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using KuaishouUploader.Services;

namespace KuaishouUploader.Views;

/// <summary>
/// Shows one product image at full size ("查看大图"), with a button that opens the image in the
/// default browser.
/// </summary>
public class ImagePreviewWindow : Window
{
    public ImagePreviewWindow(string imageUrl, string title)
    {
        Title = title;
        Width = 820;
        Height = 860;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var status = new TextBlock { Text = "正在加载图片...", Margin = new Thickness(6), Foreground = Brushes.Gray };
        var image = new Image { Stretch = Stretch.Uniform, Margin = new Thickness(6) };
        try
        {
            // Protocol-relative URLs ("//host/...") are completed with https.
            var url = imageUrl.StartsWith("//", StringComparison.Ordinal) ? "https:" + imageUrl : imageUrl;
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = new Uri(PlatformHttp.Resolve(url));
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            bitmap.DownloadCompleted += (_, _) => status.Text = imageUrl;
            bitmap.DownloadFailed += (_, e) => status.Text = "图片加载失败：" + e.ErrorException.Message;
            image.Source = bitmap;
        }
        catch (Exception ex)
        {
            status.Text = "图片地址无效：" + ex.Message;
        }

        var open = new Button { Content = "在浏览器打开", Padding = new Thickness(10, 2, 10, 2), Margin = new Thickness(6) };
        open.Click += (_, _) =>
        {
            try { Process.Start(new ProcessStartInfo(imageUrl) { UseShellExecute = true }); }
            catch (Exception ex) { status.Text = "打开失败：" + ex.Message; }
        };

        var top = new DockPanel();
        DockPanel.SetDock(open, Dock.Right);
        top.Children.Add(open);
        top.Children.Add(status);
        var dock = new DockPanel();
        DockPanel.SetDock(top, Dock.Top);
        dock.Children.Add(top);
        dock.Children.Add(image);
        Content = dock;
    }
}
