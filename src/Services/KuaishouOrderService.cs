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

public partial class KuaishouOrderService
{
    public static IEnumerable<SellerOrderItem> FindMotionOrders(IEnumerable<SellerOrderItem> orders, IEnumerable<MotionTaskItem> tasks, string shopName) => throw new NotImplementedException();
    public static bool IsRateLimitedMessage(string? message) => throw new NotImplementedException();
    public Task<SellerOrdersResult> GetMergeableOrdersAsync(Shop shop, CancellationToken ct) => throw new NotImplementedException();
    public Task<ExpressIdentifyResult> IdentifyExpressAsync(Shop shop, string expressNo, CancellationToken ct) => throw new NotImplementedException();
    public Task<ExpressIdentifyResult> GetShippingTemplateAsync(Shop shop, List<string> orderIds, CancellationToken ct) => throw new NotImplementedException();
    public Task<ShipmentSubmitResult> SubmitMergedShipmentAsync(Shop shop, List<SellerOrderItem> orders, string expressNo, string expressCode, CancellationToken ct) => throw new NotImplementedException();
}
