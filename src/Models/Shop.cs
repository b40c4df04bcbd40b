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

public partial class Shop : ObservableObject
{
    public string ShopId { get; set; } = "";
    public string ShopName { get; set; } = "";
    public string CookieFilePath { get; set; } = "";
    public string GroupName { get; set; } = "";
    public bool IsSelected { get; set; }
    public bool IsOnline { get; set; }
    public int TodayUploadedCount { get; set; }
    public string FreightTemplateId { get; set; } = "";
    public string FreightTemplateName { get; set; } = "";
    public string BoundJstAccountName { get; set; } = "";
    public decimal PriceMultiply { get; set; }
    public decimal PriceAdd { get; set; }
    public decimal PriceDiscount { get; set; }
    public int SessionSuccessCount { get; set; }
}
