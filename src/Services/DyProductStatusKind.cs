namespace KuaishouUploader.Services;

/// <summary>The status filter of the product list; the values follow CmbStatus (全部 / 售卖中 / 已下架).</summary>
public enum DyProductStatusKind
{
    All, OnSale, OffShelf
}
