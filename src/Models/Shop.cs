using CommunityToolkit.Mvvm.ComponentModel;

namespace KuaishouUploader.Models;

public partial class Shop : ObservableObject
{
    [ObservableProperty] private string _shopId = "";
    [ObservableProperty] private string _shopName = "";
    [ObservableProperty] private string _cookieFilePath = "";
    [ObservableProperty] private string _groupName = "";
    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private bool _isOnline;
    [ObservableProperty] private int _todayUploadedCount;
    [ObservableProperty] private string _freightTemplateId = "";
    [ObservableProperty] private string _freightTemplateName = "";
    [ObservableProperty] private string _boundJstAccountName = "";
    // The markup is the group's, copied in by AccountService; x1 +0 at full price until a group
    // sets it, so a shop never uploads at a zero price.
    [ObservableProperty] private decimal _priceMultiply = 1m;
    [ObservableProperty] private decimal _priceAdd;
    [ObservableProperty] private decimal _priceDiscount = 1m;
    [ObservableProperty] private int _sessionSuccessCount;
}
