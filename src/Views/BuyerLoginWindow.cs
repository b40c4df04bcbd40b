using System.Windows;
using System.Windows.Controls;

namespace KuaishouUploader.Views;

/// <summary>
/// The buyer QR login of the "动销" feature set is not provided: the window says so and returns no cookie.
/// </summary>
public class BuyerLoginWindow : Window
{
    public BuyerLoginWindow()
    {
        Title = "扫码登录买手号";
        Width = 320;
        Height = 140;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Content = new TextBlock { Text = "该功能未提供", Margin = new Thickness(24) };
    }

    public string? ResultCookie => null;
}
