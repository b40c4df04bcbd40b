/*
 * Describes one display card on the shop-group page. Its name and price text are fixed at
 * creation, while the shop collection and expand state are bound to the UI.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace KuaishouUploader.Models;

/// <summary>店铺分组管理页的一张分组卡（展示用）：report-price 加价组 or 模板组里共用同一价格的店铺。</summary>
public partial class DyShopGroupView : ObservableObject
{
    public string GroupName { get; init; } = "";
    public string PriceText { get; init; } = "未设加价";
    public bool HasSavedPrice { get; init; }
    public ObservableCollection<DouyinShop> Shops { get; } = new();
    [ObservableProperty] private bool _isExpanded = true;
    /// <summary>
    /// Read from Shops.Count each time it is evaluated, e.g. three shops give "(3)".
    /// </summary>
    public string CountText => $"({Shops.Count})";
}
