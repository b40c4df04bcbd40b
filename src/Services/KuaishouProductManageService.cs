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

public partial class KuaishouProductManageService
{
    public Task<(List<KuaishouProductItem> products, int total, string message)> QueryProductsAsync(Shop shop, KuaishouProductQueryOptions options, IProgress<KuaishouProductQueryProgress>? progress, CancellationToken ct) => throw new NotImplementedException();
    public Task<string?> GetMainImageAsync(Shop shop, string itemId) => throw new NotImplementedException();
    public Task<List<KuaishouProductActionResult>> SetStatusAsync(Shop shop, IEnumerable<string> itemIds, int status) => throw new NotImplementedException();
    public Task<List<KuaishouProductActionResult>> DeleteAsync(Shop shop, IEnumerable<string> itemIds) => throw new NotImplementedException();
}
