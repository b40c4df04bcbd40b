using CommunityToolkit.Mvvm.ComponentModel;

namespace KuaishouUploader.Models;

/// <summary>A buyer account (买手号) of the "动销" feature set, which is not provided: a bare declaration.</summary>
public class BuyerAccount : ObservableObject
{
    /// <summary>
    /// These are plain auto-properties, so setting one raises no PropertyChanged even though the
    /// class is an ObservableObject. A bound view keeps showing the old value until it rebinds.
    /// </summary>
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Cookie { get; set; } = "";
    public bool IsSelected { get; set; }
    public bool IsOnline { get; set; }
    public string StatusText { get; set; } = "";
    public string DefaultProvince { get; set; } = "";
    public string DefaultDetailAddress { get; set; } = "";
    public string DefaultReceiver { get; set; } = "";
    public string DefaultPhone { get; set; } = "";
    public string DefaultCity { get; set; } = "";
    public string DefaultDistrict { get; set; } = "";
    public string DefaultTown { get; set; } = "";
}
