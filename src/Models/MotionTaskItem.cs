using CommunityToolkit.Mvvm.ComponentModel;

namespace KuaishouUploader.Models;

/// <summary>A task record of the "动销" feature set, which is not provided: a bare declaration.</summary>
public class MotionTaskItem : ObservableObject
{
    /// <summary>
    /// These are plain auto-properties, so changes raise no notification. PaidTime and CompleteTime
    /// stay null until set, while an unset CreateTime reads as DateTime.MinValue.
    /// </summary>
    public string OrderId { get; set; } = "";
    public string ShopName { get; set; } = "";
    public string BatchId { get; set; } = "";
    public string BuyerId { get; set; } = "";
    public string BuyerName { get; set; } = "";
    public string BuyerCookie { get; set; } = "";
    public decimal DisplayOrderAmount { get; set; }
    public decimal SalePrice { get; set; }
    public decimal OriginalPrice { get; set; }
    public DateTime CreateTime { get; set; }
    public DateTime? PaidTime { get; set; }
    public DateTime? CompleteTime { get; set; }
    public bool IsPaid { get; set; }
    public bool IsPaymentRecord { get; set; }
    public bool IsOrderClosed { get; set; }
    public bool IsSelected { get; set; }
    public string Message { get; set; } = "";
    public MotionTaskStep Step { get; set; }
    public string StepText { get; set; } = "";
    public string DetailLink { get; set; } = "";
    public string PrePayTransparentParam { get; set; } = "";
    public decimal OrderAmount { get; set; }
}
