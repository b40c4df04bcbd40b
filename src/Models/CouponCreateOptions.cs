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

public partial class CouponCreateOptions
{
    public string CouponName { get; set; } = "";
    public decimal Threshold { get; set; }
    public decimal Amount { get; set; }
    public int Stock { get; set; }
    public int ValidDays { get; set; }
    public int ReceivePerLimit { get; set; }
}
