using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using KuaishouUploader.Models;
using KuaishouUploader.Services;

namespace KuaishouUploader.Models;

public partial class SellerShippingGroup : ObservableObject
{
    public string ShopName { get; set; } = "";
    public string MergeGroupId { get; set; } = "";
    public string Receiver { get; set; } = "";
    public string Address { get; set; } = "";
    public string Province { get; set; } = "";
    public string City { get; set; } = "";
    public string District { get; set; } = "";
    public string Town { get; set; } = "";
    public List<SellerOrderItem> Orders { get; set; } = new();
    public int OrderCount { get; set; }
    public string Status { get; set; } = "";
    public bool IsSelected { get; set; }
    public string ExpressNo { get; set; } = "";
    public string ExpressType { get; set; } = "";
    public int TotalQuantity { get; set; }
}
