using System.Windows;
using System.Windows.Controls;

namespace KuaishouUploader.Views;

/// <summary>
/// The buyer-order payment of the "动销" feature set is not provided: the window says so, resolves
/// no payment link and never reports a payment.
/// </summary>
public class PaymentBrowserWindow : Window
{
    public PaymentBrowserWindow(string buyerId, string cookie, string orderId, string detailLink, string prePayTransparentParam, string paymentPassword)
    {
        BuyerId = buyerId;
        Title = "支付";
        Width = 320;
        Height = 140;
        Content = new TextBlock { Text = "该功能未提供", Margin = new Thickness(24) };
    }

    public string BuyerId { get; private set; }
    public string OrderUrl => "";
    public string OrderNo => "";
    public string CookieHeader => "";

    // Declared for the callers' subscriptions; never raised, since no payment is made.
    public event Action? PaymentSucceeded { add { } remove { } }
    public event Action<bool, string>? PaymentUrlResolved { add { } remove { } }

    public void ShowPreparingState()
    {
    }

    public Task AutoClosePendingAndRefreshAsync() => Task.CompletedTask;

    public Task PrepareNextPaymentAsync(string buyerId, string cookie, string orderId, string prePayTransparentParam, string paymentPassword)
    {
        BuyerId = buyerId;
        return Task.CompletedTask;
    }
}
