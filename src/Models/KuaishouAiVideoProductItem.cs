using CommunityToolkit.Mvvm.ComponentModel;

namespace KuaishouUploader.Models;

public partial class KuaishouAiVideoProductItem : ObservableObject
{
    [ObservableProperty] private string _itemId = "";
    [ObservableProperty] private string _shopName = "";
    [ObservableProperty] private string _title = "";
    [ObservableProperty] private string? _mainImage;
    [ObservableProperty] private string? _priceText;
    [ObservableProperty] private int _videoCount;
    /// <summary>Row text: what the site says about the product's AI video, then this run's outcome.</summary>
    [ObservableProperty] private string _status = "";

    // Ticked rows are the ones CreateAiVideos_Click works on; the main window follows the change
    // to update its selected count.
    [ObservableProperty] private bool _isSelected;
}
