using CommunityToolkit.Mvvm.ComponentModel;

namespace KuaishouUploader.Models;

public partial class SellerOrderItem : ObservableObject
{
    [ObservableProperty] private string _orderId = "";
    [ObservableProperty] private string _productSummary = "";
    /// <summary>
    /// Quantity is summed into SellerShippingGroup.TotalQuantity when the group is read.
    /// </summary>
    [ObservableProperty] private int _quantity;
    [ObservableProperty] private string _receiver = "";
    [ObservableProperty] private string _address = "";
    /// <summary>
    /// CreateTime is not nullable, so an unset order shows DateTime.MinValue rather than empty.
    /// </summary>
    [ObservableProperty] private DateTime _createTime;
    /// <summary>The receiver-and-address group the order ships with (SellerOrderMergeGroup.Id).</summary>
    [ObservableProperty] private string _mergeGroupId = "";
    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private bool _isMotionOrder;
}
