using CommunityToolkit.Mvvm.ComponentModel;

namespace KuaishouUploader.Models;

public partial class KuaishouProductItem : ObservableObject
{
    [ObservableProperty] private string _itemId = "";
    [ObservableProperty] private string _shopName = "";
    [ObservableProperty] private string _title = "";
    /// <summary>
    /// MainImage, PriceText and CreateTime stay null when nothing is set. The other fields default
    /// to an empty string, zero or false.
    /// </summary>
    [ObservableProperty] private string? _mainImage;
    [ObservableProperty] private string? _priceText;
    [ObservableProperty] private string? _createTime;
    [ObservableProperty] private int _stock;
    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private string _message = "";
    /// <summary>
    /// DisplayIndex is only what the caller assigns; nothing here numbers the rows.
    /// </summary>
    [ObservableProperty] private int _displayIndex;
    [ObservableProperty] private bool _isOnSale;
}
