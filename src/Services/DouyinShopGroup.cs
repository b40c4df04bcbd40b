using System;
using System.Net.Http;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using KuaishouUploader.Models;
using KuaishouUploader.Services;

namespace KuaishouUploader.Services;

public partial class DouyinShopGroup
{
    public string GroupName { get; set; } = "";
    public decimal PriceMultiply { get; set; }
    public decimal PriceAdd { get; set; }
    public decimal PriceDiscount { get; set; }
    public string PriceText { get; set; } = "";
    public static string ZheText(decimal discount) => throw new NotImplementedException();
}
