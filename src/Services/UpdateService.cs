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

public partial class UpdateService
{
    public UpdateService(AuthService auth) { }
    public string CurrentVersion { get; set; } = "";
    public bool IsSourceBuild { get; set; }
    public Task<UpdateCheckResult> CheckAsync() => throw new NotImplementedException();
    public Task<IncrementalUpdatePlan> PrepareIncrementalUpdateAsync(UpdateCheckResult result, IProgress<double> progress) => throw new NotImplementedException();
    public void ApplyIncrementalUpdateAndExit(IncrementalUpdatePlan plan) => throw new NotImplementedException();
}
