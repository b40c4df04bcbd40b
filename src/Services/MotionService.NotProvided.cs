using System.Net.Http;
using KuaishouUploader.Models;
using Newtonsoft.Json.Linq;

namespace KuaishouUploader.Services;

/// <summary>
/// The "动销" feature set is not provided (it would place orders on the seller's own products with
/// the seller's own buyer accounts). These are the declarations the rest of the class needs: nothing
/// here sends a request, and every member answers with the failure its caller already handles.
/// </summary>
public partial class MotionService
{
    private const string NotProvided = "该功能未提供";
    // The endpoints of the feature are left empty on purpose.
    private const string PayConfigUrl = "";
    private const string PayConfirmUrl = "";
    private const string SkuUpdateUrl = "";

    private readonly LogService? _logService;

    public MotionService(LogService logService)
    {
        _logService = logService;
    }

    // The caller marks the buyer "验证中..." and leaves the outcome to this call, so it says why.
    public Task<bool> ValidateBuyerAsync(BuyerAccount buyer)
    {
        buyer.StatusText = NotProvided;
        return Task.FromResult(false);
    }

    public Task<(bool, string, string)> GetAlipayPayUrlAsync(string orderId, string cookie, CancellationToken ct, string? prePayTransparentParam) =>
        Task.FromResult((false, NotProvided, ""));

    public Task<(bool success, string message)> PayOrderAsync(string cookie, string orderId, string paymentPassword) =>
        Task.FromResult((false, NotProvided));

    /// <summary>Nothing is ever changed by the feature, so there is never a price to restore.</summary>
    public List<object> GetPendingPriceRecoveries() => new();

    public Task<(int restored, int remaining)> RecoverPendingPricesAsync() => Task.FromResult((0, 0));

    public void DisposePipelines()
    {
    }

    public Task<List<KuaishouSkuInfo>> GetSkuListAsync(string cookieFilePath, string itemId) => Task.FromResult(new List<KuaishouSkuInfo>());

    private Task<KuaishouTradePipeline> EnsurePipelineAsync(string buyerId, string buyerCookie, CancellationToken ct) =>
        throw new NotSupportedException(NotProvided);

    private static HttpClientHandler CreatePcHandler(string cookieFilePath) => throw new NotSupportedException(NotProvided);
    private static HttpClientHandler CreateBuyerHandler(string buyerCookie) => throw new NotSupportedException(NotProvided);
    private static void AddPcHeaders(HttpClient client) => throw new NotSupportedException(NotProvided);
    private static void AddBuyerHeaders(HttpClient client, string buyerCookie) => throw new NotSupportedException(NotProvided);
    private Task<string?> PreheatSellerSessionAsync(HttpClient client, CancellationToken ct) => throw new NotSupportedException(NotProvided);
    private static long ResolveMerchantSellerId(string shopCookieFilePath) => throw new NotSupportedException(NotProvided);
    private static long FindMatchingAddressId(JObject? pageData, BuyerAccount buyer) => throw new NotSupportedException(NotProvided);
    private static JObject BuildCreateOrderBody(string pageInfoTransparentParam) => throw new NotSupportedException(NotProvided);
    private static string FirstNotEmpty(params string?[] values) => throw new NotSupportedException(NotProvided);
    private static string? FindKeyString(JToken? token, string key) => throw new NotSupportedException(NotProvided);
    private static long FindKeyLong(JToken? token, string key) => throw new NotSupportedException(NotProvided);
    private static string BuildSkuName(JObject item) => throw new NotSupportedException(NotProvided);
    private static int ReadSkuStock(JObject item) => throw new NotSupportedException(NotProvided);
    private static int ReadSkuStockByPath(JObject item, string path) => throw new NotSupportedException(NotProvided);
    private static List<string> ReadLockReasons(JObject item) => throw new NotSupportedException(NotProvided);
    private static bool IsAuthFailure(string? body) => throw new NotSupportedException(NotProvided);
    private static string Truncate(string? text, int max) => throw new NotSupportedException(NotProvided);
}
