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

public partial class KuaishouAiVideoService
{
    public Task<(List<KuaishouAiVideoProductItem> products, string summary)> QueryProductsAsync(Shop shop, string keyword, int maxFetchCount, IProgress<KuaishouAiVideoQueryProgress>? progress) => throw new NotImplementedException();
    public Task<(bool Success, string Message)> CreateAiVideoAsync(Shop shop, KuaishouAiVideoProductItem product, bool autoPublish, CancellationToken ct) => throw new NotImplementedException();
}
