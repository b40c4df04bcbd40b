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

public partial class KuaishouTradePipeline
{
    public string BuyerScope { get; set; } = "";
    public static JObject BuildMultiItemOrderPageInfoBody(IEnumerable<MultiCartItem> items, long addressId) => throw new NotImplementedException();
    public Task<KuaishouTradeResult> AddToCartAsync(long itemId, long skuId, int quantity, CancellationToken ct) => throw new NotImplementedException();
    public Task<KuaishouTradeResult> ClearBuyerCartAsync(CancellationToken ct) => throw new NotImplementedException();
    public Task<JObject?> GetOrderPageInfoAsync(JObject body, CancellationToken ct) => throw new NotImplementedException();
    public Task<JObject?> CreateBuyerOrderAsync(JObject body, CancellationToken ct) => throw new NotImplementedException();

    public partial class MultiCartItem
    {
        public long ItemId { get; set; }
        public long SkuId { get; set; }
        public long SellerId { get; set; }
        public long CartItemId { get; set; }
        public int Quantity { get; set; }
    }
}
