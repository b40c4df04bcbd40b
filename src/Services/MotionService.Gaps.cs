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

public partial class MotionService
{
    private const string PayConfigUrl = "";
    private const string PayConfirmUrl = "";
    private const string SkuUpdateUrl = "";
    private static string FirstNotEmpty(params string?[] values) => throw new NotImplementedException();
    private static string? FindKeyString(JToken? token, string key) => throw new NotImplementedException();
    private static long FindKeyLong(JToken? token, string key) => throw new NotImplementedException();
    private static long FindMatchingAddressId(JObject? pageData, BuyerAccount buyer) => throw new NotImplementedException();
    private static JObject BuildCreateOrderBody(string pageInfoTransparentParam) => throw new NotImplementedException();
    private static HttpClientHandler CreatePcHandler(string cookieFilePath) => throw new NotImplementedException();
    private static HttpClientHandler CreateBuyerHandler(string buyerCookie) => throw new NotImplementedException();
    private static void AddPcHeaders(HttpClient client) => throw new NotImplementedException();
    private static void AddBuyerHeaders(HttpClient client, string buyerCookie) => throw new NotImplementedException();
    private Task<string?> PreheatSellerSessionAsync(HttpClient client, CancellationToken ct) => throw new NotImplementedException();
    private static string BuildSkuName(JObject item) => throw new NotImplementedException();
    private static int ReadSkuStock(JObject item) => throw new NotImplementedException();
    private static int ReadSkuStockByPath(JObject item, string path) => throw new NotImplementedException();
    private static List<string> ReadLockReasons(JObject item) => throw new NotImplementedException();
    private Task<KuaishouTradePipeline> EnsurePipelineAsync(string buyerId, string buyerCookie, CancellationToken ct) => throw new NotImplementedException();
    private static long ResolveMerchantSellerId(string shopCookieFilePath) => throw new NotImplementedException();
    private static bool IsAuthFailure(string? body) => throw new NotImplementedException();
    private static string Truncate(string? text, int max) => throw new NotImplementedException();
    private readonly LogService? _logService;
    public MotionService(LogService logService) { }
    public Task<bool> ValidateBuyerAsync(BuyerAccount buyer) => throw new NotImplementedException();
    public Task<(bool, string, string)> GetAlipayPayUrlAsync(string orderId, string cookie, CancellationToken ct, string? prePayTransparentParam) => throw new NotImplementedException();
    public Task<(bool success, string message)> PayOrderAsync(string cookie, string orderId, string paymentPassword) => throw new NotImplementedException();
    public List<object> GetPendingPriceRecoveries() => throw new NotImplementedException();
    public Task<(int restored, int remaining)> RecoverPendingPricesAsync() => throw new NotImplementedException();
    public void DisposePipelines() => throw new NotImplementedException();
    public Task<List<KuaishouSkuInfo>> GetSkuListAsync(string cookieFilePath, string itemId) => throw new NotImplementedException();
}
