using CommunityToolkit.Mvvm.ComponentModel;

namespace KuaishouUploader.Models;

/// <summary>
/// A Kuaishou shop authorised in JST's store list, with the local Kuaishou shop it maps to.
/// ShopId is JST's shop id, which uploading through JST needs.
/// </summary>
public partial class BoundShop : ObservableObject
{
    [ObservableProperty] private string _shopId = "";
    [ObservableProperty] private string _shopName = "";
    [ObservableProperty] private string _kuaishouShopName = "";
    [ObservableProperty] private string _groupName = "";
    [ObservableProperty] private bool _isBound;
}
