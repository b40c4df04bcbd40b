using System;
using System.Net.Http;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using KuaishouUploader.Models;
using KuaishouUploader.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using KuaishouUploader.Views;
using ModernWpf.Controls;

namespace KuaishouUploader.Views;

public partial class PaymentBrowserWindow : Window
{
    public PaymentBrowserWindow(string buyerId, string cookie, string orderId, string detailLink, string prePayTransparentParam, string paymentPassword) { }
    public string BuyerId { get; set; } = "";
    public string OrderUrl { get; set; } = "";
    public string OrderNo { get; set; } = "";
    public string CookieHeader { get; set; } = "";
    public event Action? PaymentSucceeded;
    public event Action<bool, string>? PaymentUrlResolved;
    public void ShowPreparingState() => throw new NotImplementedException();
    public Task AutoClosePendingAndRefreshAsync() => throw new NotImplementedException();
    public Task PrepareNextPaymentAsync(string buyerId, string cookie, string orderId, string prePayTransparentParam, string paymentPassword) => throw new NotImplementedException();
}
