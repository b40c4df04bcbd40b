using Newtonsoft.Json.Linq;

namespace KuaishouUploader.Services;

/// <summary>
/// Buyer-side trade calls of the "动销" feature set, which is not provided: a bare declaration with
/// the members MotionService names. Nothing here sends a request.
/// </summary>
public class KuaishouTradePipeline
{
    private const string NotProvided = "该功能未提供";

    public string BuyerScope { get; } = "";

    public static JObject BuildMultiItemOrderPageInfoBody(IEnumerable<MultiCartItem> items, long addressId) =>
        throw new NotSupportedException(NotProvided);

    public Task<KuaishouTradeResult> AddToCartAsync(long itemId, long skuId, int quantity, CancellationToken ct) =>
        Task.FromResult(new KuaishouTradeResult { Error = NotProvided });

    public Task<KuaishouTradeResult> ClearBuyerCartAsync(CancellationToken ct) =>
        Task.FromResult(new KuaishouTradeResult { Error = NotProvided });

    public Task<JObject?> GetOrderPageInfoAsync(JObject body, CancellationToken ct) => Task.FromResult<JObject?>(null);

    public Task<JObject?> CreateBuyerOrderAsync(JObject body, CancellationToken ct) => Task.FromResult<JObject?>(null);

    public class MultiCartItem
    {
        public long ItemId { get; set; }
        public long SkuId { get; set; }
        public long SellerId { get; set; }
        public long CartItemId { get; set; }
        public int Quantity { get; set; }
    }
}
