/*
 * Holds one Douyin order as a bindable model, plus its SKU lines and a separate purchase-record
 * row. The order's fields become observable properties, and several read-only properties are
 * computed from them: the status bucket, the key, the source text and the receiver and address
 * text. Generated change hooks and two Refresh methods raise notifications for those computed
 * values. The purchase record carries shop name and order id, the same two parts that make up the
 * order's Key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace KuaishouUploader.Models;

/// <summary>
/// 单个抖音订单。
/// </summary>
public partial class DouyinOrder : ObservableObject
{
    /// <summary>
    /// Each underscored field becomes a public property with change notification, generated by the
    /// toolkit's source generator; set the property, not the field, or no notification is raised.
    /// </summary>
    [ObservableProperty] private string _shopName = "";
    [ObservableProperty] private string _orderId = "";
    [ObservableProperty] private int _orderStatusCode;
    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private string _createTimeText = "";
    [ObservableProperty] private string _productName = "";
    [ObservableProperty] private string _specText = "";
    [ObservableProperty] private int _quantity = 1;
    [ObservableProperty] private decimal _payAmount;
    [ObservableProperty] private string _receiverMasked = "";
    [ObservableProperty] private bool _hasPlainReceiver;
    [ObservableProperty] private string _regionText = "";
    [ObservableProperty] private string _productImage = "";
    [ObservableProperty] private string _douyinProductId = "";
    [ObservableProperty] private string _buyerWords = "";

    /// <summary>1688 货源匹配结果。</summary>
    [ObservableProperty] private string _offerId = "";
    [ObservableProperty] private string _sourceUrl = "";

    // ── 拍货记录（按 账号名+订单号 关联）──
    /// <summary>拍货状态，默认「未拍单」。</summary>
    [ObservableProperty] private string _purchaseStatus = "未拍单";
    /// <summary>拍单号。待发货订单填了拍单号即算已拍单。</summary>
    [ObservableProperty] private string _purchaseOrderId = "";
    /// <summary>原始状态桶；派生状态见 StatusBucket。</summary>
    [ObservableProperty] private string _baseStatusBucket = "unknown";

    // 收件人（姓名、手机均空时展示脱敏名）
    [ObservableProperty] private string _receiverName = "";
    [ObservableProperty] private string _receiverMobile = "";
    [ObservableProperty] private string _receiverAddress = "";
    [ObservableProperty] private string _receiverExt = "";

    /// <summary>显示用状态桶：待发货订单按有无拍单号分为待拍/已拍；否则用原始桶。</summary>
    public string StatusBucket
    {
        get
        {
            // Only the "pending-ship" bucket is split. For example, a pending order whose
            // PurchaseOrderId is "   " counts as blank and gives "to-purchase", while a "shipped"
            // order keeps "shipped" whatever its purchase id.
            if (BaseStatusBucket == "pending-ship") return string.IsNullOrWhiteSpace(PurchaseOrderId) ? "to-purchase" : "purchased";
            return BaseStatusBucket;
        }
    }

    /// <summary>由状态文本派生状态桶。</summary>
    public static string BucketFromStatusText(string text)
    {
        var t = text ?? "";
        if (t.Length == 0) return "unknown";
        // The checks run in order and the first match wins, so "待发货" beats every later keyword and
        // "待付款" is forced to "unknown" even if it also contains a cancel word.
        if (t.Contains("待发货")) return "pending-ship";
        if (t.Contains("待付款")) return "unknown";
        // The finished-refund phrases are tested before the general "退款" on the next line, so
        // "退款成功" gives "refunded" rather than "aftersale".
        if (t.Contains("已退款") || t.Contains("退款成功") || t.Contains("退款完成")) return "refunded";
        if (t.Contains("退款") || t.Contains("售后") || t.Contains("退货")) return "aftersale";
        if (t.Contains("取消") || t.Contains("关闭")) return "cancelled";
        // Shipping words are tested last, so text with both a shipping word and "退货" or "取消" lands
        // in "aftersale" or "cancelled".
        if (t.Contains("已发货") || t.Contains("待收货") || t.Contains("运输") || t.Contains("派送")
            || t.Contains("已签收") || t.Contains("已完成") || t.Contains("交易成功")) return "shipped";
        return "unknown";
    }

    /// <summary>账号名+订单号：拍货记录的关联键。</summary>
    public string Key => $"{ShopName}|{OrderId}";
    /// <summary>拍货状态为未拍单。</summary>
    public bool IsPending => PurchaseStatus == "未拍单";

    /// <summary>多 SKU 子项明细。</summary>
    public List<DouyinOrderItem> Items { get; } = new();

    /// <summary>
    /// HasSource looks only at SourceUrl, while SourceText prefers OfferId. An order with an
    /// OfferId but a blank SourceUrl shows "1688 · id" yet has HasSource false.
    /// </summary>
    public bool HasSource => !string.IsNullOrWhiteSpace(SourceUrl);
    public string SourceText =>
        !string.IsNullOrWhiteSpace(OfferId) ? $"1688 · {OfferId}" :
        !string.IsNullOrWhiteSpace(SourceUrl) ? "手填链接" : "未匹配货源";

    /// <summary>收件人展示：优先姓名+手机，均空则用脱敏名。</summary>
    public string ReceiverText =>
        (!string.IsNullOrWhiteSpace(ReceiverName) || !string.IsNullOrWhiteSpace(ReceiverMobile))
            ? $"{ReceiverName} {ReceiverMobile}".Trim()
            : ReceiverMasked;

    /// <summary>收货地址：地区 + 详细地址，空项跳过。</summary>
    public string FullAddress => string.Join(" ",
        new[] { RegionText, ReceiverAddress }.Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(s => s.Trim()));

    /// <summary>
    /// These computed properties get no generated notification, so call these methods after
    /// changing OfferId, SourceUrl, ReceiverName, ReceiverMobile or ReceiverMasked, or bound views
    /// keep the old text.
    /// </summary>
    public void RefreshSourceText() { OnPropertyChanged(nameof(SourceText)); OnPropertyChanged(nameof(HasSource)); }
    public void RefreshReceiverText() => OnPropertyChanged(nameof(ReceiverText));

    partial void OnPurchaseStatusChanged(string value) => OnPropertyChanged(nameof(IsPending));
    /// <summary>
    /// The generated setter calls these partial hooks after a change, so views re-read the derived
    /// bucket when a purchase order id is filled or cleared.
    /// </summary>
    partial void OnPurchaseOrderIdChanged(string value) => OnPropertyChanged(nameof(StatusBucket));
}

/// <summary>一个 order_id 下的一个 SKU 子项。</summary>
public class DouyinOrderItem
{
    public string ProductId { get; set; } = "";
    public string ProductName { get; set; } = "";
    public string Image { get; set; } = "";
    public string SpecText { get; set; } = "";
    public int Quantity { get; set; } = 1;
    /// <summary>
    /// This is the amount for this SKU line alone, separate from the order's own PayAmount.
    /// </summary>
    public decimal PayAmount { get; set; }               // 该 SKU 成交价
    public string MerchantSkuCode { get; set; } = "";    // 商家自编规格码
}

/// <summary>拍货记录一行。</summary>
public class DouyinPurchaseRecord
{
    public string ShopName { get; set; } = "";
    public string OrderId { get; set; } = "";
    /// <summary>
    /// The default status matches the order's default, so a new record reads as not purchased.
    /// </summary>
    public string PurchaseStatus { get; set; } = "未拍单";
    public string PurchaseOrderId { get; set; } = "";
    public string ReceiverName { get; set; } = "";
    public string ReceiverMobile { get; set; } = "";
    public string ReceiverAddress { get; set; } = "";
    public string ReceiverRegion { get; set; } = "";
    public string ReceiverExt { get; set; } = "";
    /// <summary>手工补的货源链接。</summary>
    public string SourceUrlOverride { get; set; } = "";
    /// <summary>
    /// Set from local time when the object is constructed; a deserializer that supplies a value
    /// replaces it.
    /// </summary>
    public DateTime UpdatedAt { get; set; } = DateTime.Now;
}
