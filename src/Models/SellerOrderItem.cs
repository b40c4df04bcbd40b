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

public partial class SellerOrderItem : ObservableObject
{
    public string OrderId { get; set; } = "";
    public string ProductSummary { get; set; } = "";
    public string Address { get; set; } = "";
    public DateTime CreateTime { get; set; }
    public bool IsSelected { get; set; }
    public bool IsMotionOrder { get; set; }
}
