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

public partial class MotionSalesShopGroup
{
    public string ShopName { get; set; } = "";
    public string Summary { get; set; } = "";
    public List<KuaishouProductItem> Products { get; set; } = new();
}
