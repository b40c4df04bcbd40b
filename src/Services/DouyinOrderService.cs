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

public partial class DouyinOrderService
{
    public Task<List<DouyinOrder>> FetchOrdersAsync(string shopName, string cookieFilePath, string bucket, int maxPages, int pageSize, CancellationToken ct) => throw new NotImplementedException();
    public void UpsertOrdersState(List<DouyinOrder> orders) => throw new NotImplementedException();
    public List<DouyinOrder> LoadOrdersState() => throw new NotImplementedException();
    public Dictionary<string, string> LoadDouyinProductOfferMap() => throw new NotImplementedException();
    public List<SourceCandidate> FindSourceCandidates(string productName, int top) => throw new NotImplementedException();
    public Task<DouyinReceiverInfo> FetchReceiverAsync(string orderId, string cookieFilePath, CancellationToken ct = default) => throw new NotImplementedException();
    public Dictionary<string, DouyinPurchaseRecord> LoadPurchaseRecords() => throw new NotImplementedException();
    public void SavePurchaseRecords(IEnumerable<DouyinPurchaseRecord> records) => throw new NotImplementedException();
    public static string? ExtractOfferId(string? text) => throw new NotImplementedException();
    public Task<string?> EnsureProductImageAsync(DouyinOrder order, string cookieFilePath) => throw new NotImplementedException();
    public Task<string> DownloadProductImageAsync(string url) => throw new NotImplementedException();
}
