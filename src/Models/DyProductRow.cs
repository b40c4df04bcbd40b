/*
 * Represents one observable row of the product table, with bindable properties generated by the
 * CommunityToolkit source generator. PriceText and TemplateText have no backing field; the partial
 * change hooks at the end raise their notifications whenever the price or template fields change.
 * InCreateRange filters rows by the raw Unix timestamp and compares only calendar dates in local
 * time.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace KuaishouUploader.Models;

/// <summary>全渠道货品表一行（按货品 ID 去重后的主体）</summary>
public partial class DyProductRow : ObservableObject
{
    /// <summary>货品 ID（via=products 接口 ssp_product_id，唯一键）</summary>
    [ObservableProperty] private string _productId = "";
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _image = "";
    /// <summary>
    /// Forms a range with _priceHigher. PriceText shows a single price when the two differ by less
    /// than 0.005, e.g. 19.90 and 19.904 display as ¥19.90.
    /// </summary>
    [ObservableProperty] private decimal _priceLower;
    [ObservableProperty] private decimal _priceHigher;
    [ObservableProperty] private long _stock;
    [ObservableProperty] private string _statusText = "";
    /// <summary>给界面用的格式化创建时间"yyyy-MM-dd HH:mm"</summary>
    [ObservableProperty] private string _createTime = "";
    /// <summary>原始 Unix 秒时间戳（0=未知）按上架时间区间筛选用</summary>
    [ObservableProperty] private int _createStamp;
    [ObservableProperty] private string _templateId = "";
    [ObservableProperty] private string _templateName = "";
    [ObservableProperty] private bool _isSelected;
    /// <summary>当前是否在售（挂车状态 / 架构态）</summary>
    [ObservableProperty] private bool _isOnSale;
    /// <summary>当前进度文案（"等待中"/"异步中"）</summary>
    [ObservableProperty] private string _progressText = "";
    /// <summary>挂车 categoryId（通常 "main"，用于批量挂车时传 batchCarMountCategoryId）</summary>
    [ObservableProperty] private string _categoryText = "";

    /// <summary>货品原价区间合并显示</summary>
    public string PriceText => Math.Abs(PriceLower - PriceHigher) < 0.005m
        ? $"¥{PriceLower:F2}"
        : $"¥{PriceLower:F2}~¥{PriceHigher:F2}";

    /// <summary>模板显示串：无模板 "-"，无名称时显示 ID，否则显示名称</summary>
    public string TemplateText =>
        string.IsNullOrWhiteSpace(TemplateId) ? "-"
        : string.IsNullOrWhiteSpace(TemplateName) ? TemplateId
        : $"{TemplateName}";

    /// <summary>归一状态短文案（待上架 / 异步中 / 上架成功 /下架 / 上架失败 / 等待中 / 已上架 / 已下架 / 该渠道不支持上架）</summary>
    public string StatusShort => string.IsNullOrWhiteSpace(StatusText) ? "-" : StatusText;

    /// <summary>创建时间是否落在 [from, to] 区间内（null 端表示不限）。未知时间始终命中。</summary>
    public bool InCreateRange(DateTime? from, DateTime? to)
    {
        // A stamp of zero or below counts as unknown. The conversion uses local time, so the date
        // compared may differ from the UTC date.
        var t = CreateStamp > 0
            ? DateTimeOffset.FromUnixTimeSeconds(CreateStamp).LocalDateTime
            : (DateTime?)null;
        if (t == null) return true;
        // Because only .Date is compared, both ends are inclusive by whole day. A row created late
        // on the "to" day still matches.
        if (from != null && t.Value.Date < from.Value.Date) return false;
        if (to != null && t.Value.Date > to.Value.Date) return false;
        return true;
    }

    /// <summary>模板改为行内 ComboBox 后，仅刷新模板文本展示，避免动 IsSelected 触发重算范围</summary>
    public void RefreshTemplateText() => OnPropertyChanged(nameof(TemplateText));

    /// <summary>
    /// PriceText is computed, so each price change must raise its notification here. Without this,
    /// bound price cells would keep showing the old text.
    /// </summary>
    partial void OnPriceLowerChanged(decimal value) => OnPropertyChanged(nameof(PriceText));
    partial void OnPriceHigherChanged(decimal value) => OnPropertyChanged(nameof(PriceText));
    /// <summary>
    /// Does the same for TemplateText, which depends on both the template ID and the template name.
    /// </summary>
    partial void OnTemplateIdChanged(string value) => OnPropertyChanged(nameof(TemplateText));
    partial void OnTemplateNameChanged(string value) => OnPropertyChanged(nameof(TemplateText));

}
