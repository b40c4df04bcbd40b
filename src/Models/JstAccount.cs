/*
 * Holds one account's state for a card view. Generated observable properties store the raw values,
 * and read-only computed properties turn them into status, quota, phone and concurrency text and
 * colour codes. Each partial change hook re-announces the computed properties whose getters read
 * that field, since those getters raise no notification of their own. DisplayShops and
 * ShopsChannelText are stored properties. RefreshShopChannel rebuilds them from the list the
 * channel flag selects whenever that flag is set or either shop list is replaced.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using CommunityToolkit.Mvvm.ComponentModel;

namespace KuaishouUploader.Models;

/// <summary>
/// 聚水潭账号数据
/// </summary>
public partial class JstAccount : ObservableObject
{
    [ObservableProperty] private string _alias = "";
    [ObservableProperty] private string _displayName = "";
    [ObservableProperty] private string _cookieFilePath = "";
    [ObservableProperty] private bool _isOnline;
    [ObservableProperty] private string _statusText = "未检测";
    [ObservableProperty] private string _phone = "";
    [ObservableProperty] private bool _canAddGoods = true;
    [ObservableProperty] private int _maxSpuQty;
    [ObservableProperty] private int _spuTotal;
    [ObservableProperty] private bool _isExpanded = true;
    [ObservableProperty] private List<BoundShop> _boundShops = new();
    [ObservableProperty] private List<DouyinShop> _douyinShops = new();
    [ObservableProperty] private int _perAccountConcurrency = 1;
    [ObservableProperty] private IEnumerable? _displayShops;
    [ObservableProperty] private string _shopsChannelText = "绑定: 0 店";

    /// <summary>
    /// Chooses which list RefreshShopChannel shows. It is false by default, so the bound shops are
    /// shown until SetShopDisplayChannel(true) is called.
    /// </summary>
    private bool _displayDouyinShops;

    /// <summary>
    /// Stores the choice and rebuilds the displayed list right away, so the view switches without
    /// waiting for a list change.
    /// </summary>
    public void SetShopDisplayChannel(bool douyin)
    {
        _displayDouyinShops = douyin;
        RefreshShopChannel();
    }

    private void RefreshShopChannel()
    {
        // Both lists are typed as non-generic IEnumerable so one DisplayShops property can hold
        // either element type.
        IEnumerable shops = _displayDouyinShops ? DouyinShops : BoundShops;
        DisplayShops = shops;
        ShopsChannelText = _displayDouyinShops ? $"抖店: {DouyinShops.Count} 店" : $"绑定: {BoundShops.Count} 店";
    }

    // ===== 计算属性（替代 XAML MultiBinding Converter）=====

    public string Title => $"{DisplayName} ({BoundShops.Count})";

    /// <summary>
    /// Three states are checked in order: online wins, then an existing cookie file counts as a
    /// saved login, then off. The three colour properties below follow the same order.
    /// </summary>
    public string StatusIcon => IsOnline ? "Online" : File.Exists(CookieFilePath) ? "Login" : "Off";

    public string StatusColor => IsOnline ? "#2C6E54" : File.Exists(CookieFilePath) ? "#B45309" : "#8A92A6";

    public string StatusBg => IsOnline ? "#EAF8F2" : File.Exists(CookieFilePath) ? "#FFF4D8" : "#F1F4F8";

    public string StatusDotColor => IsOnline ? "#087C45" : File.Exists(CookieFilePath) ? "#B45309" : "#8A92A6";

    public string PhoneDisplay => string.IsNullOrWhiteSpace(Phone) ? "" : "手机号 " + Phone;

    public string QuotaDisplay
    {
        get
        {
            // With MaxSpuQty 100 and SpuTotal 120, remaining is Math.Max(0, -20) = 0. With
            // MaxSpuQty 0 and SpuTotal 5, only the used count is shown, and with both zero the
            // text is empty.
            if (MaxSpuQty <= 0 && SpuTotal <= 0) return "";
            var remaining = MaxSpuQty > 0 ? Math.Max(0, MaxSpuQty - SpuTotal) : 0;
            return MaxSpuQty > 0 ? $"配额: {SpuTotal}/{MaxSpuQty} 可新增 {remaining}" : $"已用: {SpuTotal}";
        }
    }

    /// <summary>
    /// Blue applies only when goods can be added and the quota isn't reached. A MaxSpuQty of zero
    /// or less counts as no limit, while 100/100 turns red.
    /// </summary>
    public string QuotaColor => CanAddGoods && (MaxSpuQty <= 0 || SpuTotal < MaxSpuQty) ? "#4778DF" : "#E8516F";

    public string QuotaBg => CanAddGoods && (MaxSpuQty <= 0 || SpuTotal < MaxSpuQty) ? "#EEF6FF" : "#FFF5F5";

    /// <summary>
    /// A value of 1 or less shows nothing, so only raised concurrency appears on the card.
    /// </summary>
    public string ConcurrencyDisplay => PerAccountConcurrency <= 1 ? "" : $"并发:{PerAccountConcurrency}";

    /// <summary>
    /// The four status getters read CookieFilePath, so each is re-announced here, and the IsOnline
    /// hook does the same.
    /// </summary>
    partial void OnCookieFilePathChanged(string value)
    {
        OnPropertyChanged(nameof(StatusIcon));
        OnPropertyChanged(nameof(StatusColor));
        OnPropertyChanged(nameof(StatusBg));
        OnPropertyChanged(nameof(StatusDotColor));
    }

    partial void OnIsOnlineChanged(bool value)
    {
        OnPropertyChanged(nameof(StatusIcon));
        OnPropertyChanged(nameof(StatusColor));
        OnPropertyChanged(nameof(StatusBg));
        OnPropertyChanged(nameof(StatusDotColor));
    }

    partial void OnPhoneChanged(string value) => OnPropertyChanged(nameof(PhoneDisplay));

    partial void OnCanAddGoodsChanged(bool value)
    {
        OnPropertyChanged(nameof(QuotaColor));
        OnPropertyChanged(nameof(QuotaBg));
    }

    /// <summary>
    /// The quota text and both quota colours read MaxSpuQty and SpuTotal, so this hook and the
    /// SpuTotal hook raise the same three names.
    /// </summary>
    partial void OnMaxSpuQtyChanged(int value)
    {
        OnPropertyChanged(nameof(QuotaDisplay));
        OnPropertyChanged(nameof(QuotaColor));
        OnPropertyChanged(nameof(QuotaBg));
    }

    partial void OnSpuTotalChanged(int value)
    {
        OnPropertyChanged(nameof(QuotaDisplay));
        OnPropertyChanged(nameof(QuotaColor));
        OnPropertyChanged(nameof(QuotaBg));
    }

    /// <summary>
    /// Replacing the bound list changes both the channel view and the count shown in Title.
    /// </summary>
    partial void OnBoundShopsChanged(List<BoundShop> value)
    {
        RefreshShopChannel();
        OnPropertyChanged(nameof(Title));
    }
    /// <summary>
    /// Only the channel view reads the douyin list, so Title isn't raised here.
    /// </summary>
    partial void OnDouyinShopsChanged(List<DouyinShop> value) => RefreshShopChannel();

    // Title reads DisplayName and the bound shop count, so the card's name follows both.
    partial void OnDisplayNameChanged(string value) => OnPropertyChanged(nameof(Title));

    partial void OnPerAccountConcurrencyChanged(int value) => OnPropertyChanged(nameof(ConcurrencyDisplay));
}
