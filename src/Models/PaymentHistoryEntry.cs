namespace KuaishouUploader.Models;

/// <summary>A payment record of the "动销" feature set, which is not provided: a bare declaration.</summary>
public class PaymentHistoryEntry
{
    public string OrderId { get; set; } = "";
    public string BuyerName { get; set; } = "";
    public decimal Amount { get; set; }
    public DateTime PaidTime { get; set; }
}
