/*
 * Holds one account's data for binding, with generated properties that raise change notifications.
 * DisplayName falls back to Alias when NickName is empty, and ShopCount formats the shop total.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace KuaishouUploader.Models;

public partial class Account : ObservableObject
{
    [ObservableProperty] private string _alias = "";
    [ObservableProperty] private string _nickName = "";
    [ObservableProperty] private string _cookieFilePath = "";
    [ObservableProperty] private bool _isOnline;
    [ObservableProperty] private List<Shop> _shops = new();

    public string DisplayName => string.IsNullOrEmpty(NickName) ? Alias : NickName;
    public string ShopCount => $"{Shops.Count} 店铺";
}
