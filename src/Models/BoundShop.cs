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

public partial class BoundShop : ObservableObject
{
    public string ShopId { get; set; } = "";
    public string ShopName { get; set; } = "";
    public string KuaishouShopName { get; set; } = "";
    public string GroupName { get; set; } = "";
    public bool IsBound { get; set; }
}
