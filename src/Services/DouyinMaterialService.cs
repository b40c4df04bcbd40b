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

public partial class DouyinMaterialService
{
    public event Action<string>? LogMessage;
    public event Action<double, string>? ProgressChanged;
    public string LastError { get; set; } = "";
    public static string ReportPathFor(string cookiePath) => throw new NotImplementedException();
    public MaterialScanResult? LoadReport(string reportPath) => throw new NotImplementedException();
    public Task<MaterialScanResult?> ScanAsync(string cookiePath, string only, int minAgeDays, bool refresh, CancellationToken ct) => throw new NotImplementedException();
    public Task<bool> ApplyAsync(string cookiePath, string action, string only, int minAgeDays, int limit, CancellationToken ct) => throw new NotImplementedException();
}
