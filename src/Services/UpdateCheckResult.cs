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

public partial class UpdateCheckResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    public bool HasUpdate { get; set; }
    public string LatestVersion { get; set; } = "";
    public string UpdateLog { get; set; } = "";
    public bool ForceUpdate { get; set; }
}
