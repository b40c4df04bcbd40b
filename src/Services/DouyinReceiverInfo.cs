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

namespace KuaishouUploader.Services;

public partial class DouyinReceiverInfo
{
    public string Name { get; set; } = "";
    public string Mobile { get; set; } = "";
    public string Ext { get; set; } = "";
    public string Detail { get; set; } = "";
    public string Region { get; set; } = "";
    public string NameWithExt { get; set; } = "";
}
