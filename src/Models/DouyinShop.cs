using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;

namespace KuaishouUploader.Models;

/// <summary>
/// A Douyin shop from a JST account's store list. ShopId is JST's shop id (uploading through JST
/// needs it); CookieFilePath is the shop's own Douyin back-office login, JstCookieFilePath the JST
/// account's login used to publish.
/// </summary>
public partial class DouyinShop : ObservableObject
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayText))]
    [NotifyPropertyChangedFor(nameof(HasJstShopId))]
    private string _shopId = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayText))]
    private string _shopName = "";

    [ObservableProperty] private string _cookieFilePath = "";
    [ObservableProperty] private string _jstCookieFilePath = "";
    [ObservableProperty] private string _jstAccountAlias = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(GroupText))]
    private string _groupName = "";

    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private bool _isOnline;
    [ObservableProperty] private int _todayUploadedCount;
    // A discount of 1 means none; 0 would read as "0折" wherever the discount is shown.
    [ObservableProperty] private decimal _priceMultiply = 1m;
    [ObservableProperty] private decimal _priceAdd;
    [ObservableProperty] private decimal _priceDiscount = 1m;
    [ObservableProperty] private bool _priceFreightEnabled;
    [ObservableProperty] private bool _licenseLookupEnabled;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FreightTemplateText))]
    [NotifyPropertyChangedFor(nameof(HasFreightTemplate))]
    private string _freightTemplateId = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FreightTemplateText))]
    private string _freightTemplateName = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FreightLimitTemplateText))]
    [NotifyPropertyChangedFor(nameof(HasFreightLimitTemplate))]
    private string _freightLimitTemplateId = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FreightLimitTemplateText))]
    private string _freightLimitTemplateName = "";

    // Computed values are not saved with the JST config; they follow the fields above.

    /// <summary>The name shown in lists and messages; a nameless shop shows its JST id.</summary>
    [JsonIgnore]
    public string DisplayText => !string.IsNullOrWhiteSpace(ShopName) ? ShopName.Trim() : ShopId;

    /// <summary>A blank group is the default group, as the group menus treat it.</summary>
    [JsonIgnore]
    public string GroupText => string.IsNullOrWhiteSpace(GroupName) ? "默认分组" : GroupName.Trim();

    /// <summary>Upload authenticates the shop through JST by this id, so without it the shop cannot upload.</summary>
    [JsonIgnore]
    public bool HasJstShopId => !string.IsNullOrWhiteSpace(ShopId);

    /// <summary>The id is what publishing sends (costTemplateId), so only the id decides.</summary>
    [JsonIgnore]
    public bool HasFreightTemplate => !string.IsNullOrWhiteSpace(FreightTemplateId);

    [JsonIgnore]
    public bool HasFreightLimitTemplate => !string.IsNullOrWhiteSpace(FreightLimitTemplateId);

    [JsonIgnore]
    public string FreightTemplateText => TemplateText(FreightTemplateId, FreightTemplateName);

    [JsonIgnore]
    public string FreightLimitTemplateText => TemplateText(FreightLimitTemplateId, FreightLimitTemplateName);

    /// <summary>"名称（ID）" like DyTemplateOption; a template saved by id alone shows the id.</summary>
    private static string TemplateText(string id, string name)
    {
        if (string.IsNullOrWhiteSpace(id)) return "未配置";
        if (string.IsNullOrWhiteSpace(name) || name == id) return id;
        return $"{name}（{id}）";
    }
}
