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

public partial class BuyerAccount : ObservableObject
{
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
