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

public partial class JstService
{
    public List<JstAccount> Accounts { get; set; } = new();
    public void SaveConfig() => throw new NotImplementedException();
    public Task LoadAccountsAsync() => throw new NotImplementedException();
    public Task<JstQuotaResult> CheckQuotaAsync(JstAccount account, CancellationToken ct = default) => throw new NotImplementedException();
    public Task<JstCleanupResult> CleanupQuotaAsync(JstAccount account, int pageSize, int batchCount, IProgress<JstCleanupProgress>? progress, CancellationToken ct) => throw new NotImplementedException();
    public void SetConcurrency(JstAccount account, int concurrency) => throw new NotImplementedException();
    public Task<bool> VerifyAccountAsync(JstAccount account) => throw new NotImplementedException();
    public void AddAccount(JstAccount account) => throw new NotImplementedException();
    public void RemoveAccount(JstAccount account) => throw new NotImplementedException();
    public void BindShop(JstAccount account, BoundShop boundShop, string kuaishouShopName) => throw new NotImplementedException();
    public void UnbindShop(BoundShop boundShop) => throw new NotImplementedException();
    public Task<List<BoundShop>> FetchBoundShopsAsync(JstAccount account) => throw new NotImplementedException();
    public Task<List<DouyinShop>> FetchDouyinShopsAsync(JstAccount account) => throw new NotImplementedException();
}
