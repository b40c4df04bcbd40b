using CommunityToolkit.Mvvm.ComponentModel;

namespace KuaishouUploader.Models;

public partial class CouponItem : ObservableObject
{
    /// <summary>
    /// CouponId is the site's id. EndCouponAsync sends it back as is.
    /// </summary>
    [ObservableProperty] private string _couponId = "";
    [ObservableProperty] private string _shopName = "";
    [ObservableProperty] private string _couponName = "";
    /// <summary>
    /// Threshold and Amount also notify RuleText, so the rule line refreshes when either one
    /// changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RuleText))]
    private decimal _threshold;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RuleText))]
    private decimal _amount;
    [ObservableProperty] private int _stock;
    [ObservableProperty] private int _receivedCount;
    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private string _validText = "";
    [ObservableProperty] private bool _isSelected;
    /// <summary>Only a coupon that is still running can be ended; the site refuses the rest.</summary>
    [ObservableProperty] private bool _canEnd;

    /// <summary>
    /// "0.##" drops trailing zeros and keeps at most two decimals. For example, Threshold 99.00 and
    /// Amount 10.50 read "满 99 减 10.5".
    /// </summary>
    public string RuleText => $"满 {Threshold:0.##} 减 {Amount:0.##}";
}
