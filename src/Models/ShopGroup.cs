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

public partial class ShopGroup
{
    public string GroupName { get; set; } = "";
    public List<Shop> Shops { get; set; } = new();
    public decimal PriceMultiply { get; set; }
    public decimal PriceAdd { get; set; }
    public decimal PriceDiscount { get; set; }
}
