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

public partial class BrandCheckService
{
    public event Action<string>? LogMessage;
    public event Action<Product, string>? ProductChecked;
    public void Configure(UploadSettings settings) => throw new NotImplementedException();
    public void StartPrecheck(List<Product> products, UploadSettings settings) => throw new NotImplementedException();
    public void StopPrecheck() => throw new NotImplementedException();
    public bool HasFailed(Product product) => throw new NotImplementedException();
    public BrandCheckRecord? GetRecord(Product product) => throw new NotImplementedException();
    public Task<BrandCheckRecord?> CheckProductAsync(Product product, UploadSettings settings, bool highPriority, CancellationToken ct) => throw new NotImplementedException();
}
