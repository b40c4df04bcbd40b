using System.Collections.Generic;

namespace KuaishouUploader.Models;

/// <summary>Pending orders to one receiver at one address, which the site lets ship under one number.</summary>
public class SellerOrderMergeGroup
{
    public string Id { get; set; } = "";
    public string Receiver { get; set; } = "";
    public string Address { get; set; } = "";
    public string Province { get; set; } = "";
    public string City { get; set; } = "";
    public string District { get; set; } = "";
    public string Town { get; set; } = "";
    /// <summary>Oldest first.</summary>
    public List<SellerOrderItem> Orders { get; set; } = new();
}
