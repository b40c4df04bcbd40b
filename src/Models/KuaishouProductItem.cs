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

public partial class KuaishouProductItem : ObservableObject
{
    public string ItemId { get; set; } = "";
    public string ShopName { get; set; } = "";
    public string Title { get; set; } = "";
    public string? MainImage { get; set; }
    public string? PriceText { get; set; }
    public string? CreateTime { get; set; }
    public bool IsSelected { get; set; }
    public string Message { get; set; } = "";
    public int DisplayIndex { get; set; }
    public bool IsOnSale { get; set; }
}
