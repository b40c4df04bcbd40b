using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace KuaishouUploader.Models;

public partial class SellerShippingGroup : ObservableObject
{
    [ObservableProperty] private string _shopName = "";
    [ObservableProperty] private string _mergeGroupId = "";
    [ObservableProperty] private string _receiver = "";
    [ObservableProperty] private string _address = "";
    [ObservableProperty] private string _province = "";
    [ObservableProperty] private string _city = "";
    [ObservableProperty] private string _district = "";
    [ObservableProperty] private string _town = "";
    /// <summary>
    /// OrderCount and TotalQuantity are only re-notified when Orders is replaced. Adding to or
    /// removing from the list in place, or changing an order's Quantity, leaves a bound count
    /// stale.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OrderCount))]
    [NotifyPropertyChangedFor(nameof(TotalQuantity))]
    private List<SellerOrderItem> _orders = new();
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private string _expressNo = "";
    [ObservableProperty] private string _expressType = "";

    public int OrderCount => Orders.Count;
    /// <summary>
    /// For example, two orders with quantities 2 and 3 give OrderCount 2 and TotalQuantity 5.
    /// </summary>
    public int TotalQuantity => Orders.Sum(o => o.Quantity);
}
