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

public partial class KuaishouProductQueryOptions
{
    public string StatusFilter { get; set; } = "";
    public string Keyword { get; set; } = "";
    public DateTime? CreatedStart { get; set; }
    public DateTime? CreatedEnd { get; set; }
    public int MaxFetchCount { get; set; }
    public bool IncludeImages { get; set; }
}
