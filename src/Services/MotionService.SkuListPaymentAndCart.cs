/*
 * Reads a merchant item's SKU list through a seller PC session, and drives a buyer's payment and
 * cart cleanup through buyer-cookie HTTP clients. SKU fetching, pay config and payment
 * confirmation each build their own handler and client, so no connection or cookie state is
 * carried between calls. PayForOrderAsync calls GetPayConfigAsync first and stops if it fails.
 * Failures come back as empty lists or false tuples, except the cart-clear step, which throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using KuaishouUploader.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace KuaishouUploader.Services;

public partial class MotionService
{
    /// <summary>
    /// Returns whatever SKUs were parsed; any setup, HTTP, business or parse failure is logged and
    /// yields an empty list rather than an exception.
    /// </summary>
    public async Task<List<KuaishouSkuInfo>> FetchMerchantSkuListAsync(string itemId, string cookieFilePath, CancellationToken ct = default)
    {
        var skuList = new List<KuaishouSkuInfo>();
        try
        {
            using var handler = CreatePcHandler(cookieFilePath);
            using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(45) };
            AddPcHeaders(client);

            // The seller session is warmed before the SKU request; a non-blank error string from
            // it aborts with an empty list.
            var preheatError = await PreheatSellerSessionAsync(client, ct).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(preheatError))
            {
                _logService?.Error($"Seller session initialization failed: {preheatError}");
                return skuList;
            }

            // itemId is escaped so characters such as & or spaces cannot break the query string.
            var url = $"https://s.kwaixiaodian.com/rest/pc/product/reuse/getSkuList?itemId={Uri.EscapeDataString(itemId)}";
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            var resp = await client.SendAsync(request, ct).ConfigureAwait(false);
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            
            // The body is already read, but a non-2xx status is logged by code only and the body
            // is discarded.
            if (!resp.IsSuccessStatusCode)
            {
                _logService?.Error($"获取SKU列表 HTTP {(int)resp.StatusCode}");
                return skuList;
            }
            
            var json = JObject.Parse(body);
            // Only result == 1 counts as success; a missing or non-integer result also fails, and
            // the log falls back from error_msg to errorMsg to the raw body through FirstNotEmpty.
            if ((int?)json["result"] != 1)
            {
                _logService?.Error("获取SKU列表失败: " + (FirstNotEmpty((string?)json["error_msg"], (string?)json["errorMsg"], body)));
                return skuList;
            }
            
            var skuInfos = json["data"]?["skuInfos"] as JArray;
            foreach (var item in skuInfos?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
            {
                // skuSalePrice is in fen; dividing by 100m keeps decimal precision, so 1990
                // becomes 19.90. A missing price gives 0, and current and original price are set
                // to the same value.
                var priceFen = (int?)item["skuSalePrice"] ?? 0;
                // A missing skuId becomes an empty string, isValid is false only when it is
                // exactly 0, and RawData is a deep clone so later edits do not touch the parsed
                // response.
                skuList.Add(new KuaishouSkuInfo
                {
                    SkuId = (string?)item["skuId"] ?? "",
                    ItemId = itemId,
                    SkuName = BuildSkuName(item),
                    CurrentPrice = priceFen / 100m,
                    OriginalPrice = priceFen / 100m,
                    SalePriceFen = priceFen,
                    Stock = ReadSkuStock(item),
                    VendibleStock = ReadSkuStockByPath(item, "skuVendibleStock"),
                    IsValid = (int?)item["isValid"] != 0,
                    LockReasons = ReadLockReasons(item),
                    SkuRule = item["skuRule"],
                    SpecList = item["relationSpecificationList"],
                    RawData = (JObject)item.DeepClone()
                });
            }
        }
        catch (Exception ex)
        {
            // Rows added before an exception in the loop are still returned.
            _logService?.Error("获取SKU列表异常: " + ex.Message);
        }
        return skuList;
    }

    /// <summary>
    /// Returns the data object on result == 1; the data can still be null if it is absent or not an
    /// object.
    /// </summary>
    public async Task<(bool Success, JObject? Data, string? ErrorMessage)> GetPayConfigAsync(string buyerCookie)
    {
        try
        {
            using var handler = CreateBuyerHandler(buyerCookie);
            using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
            AddBuyerHeaders(client, buyerCookie);

            var response = await client.GetAsync(PayConfigUrl);
            var body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                return (false, null, $"HTTP {(int)response.StatusCode}");
            }

            var json = JObject.Parse(body);
            if ((int?)json["result"] == 1)
            {
                return (true, json["data"] as JObject, "获取成功");
            }

            var error = FirstNotEmpty((string?)json["error_msg"], (string?)json["errorMsg"], "获取失败");
            return (false, null, error);
        }
        catch (Exception ex)
        {
            return (false, null, ex.Message);
        }
    }

    /// <summary>
    /// Validates the password locally, requires a successful pay-config call, then posts the
    /// payment confirmation; every failure becomes (false, message).
    /// </summary>
    public async Task<(bool success, string message)> PayForOrderAsync(string buyerCookie, string orderId, string paymentPassword)
    {
        try
        {
            paymentPassword = paymentPassword?.Trim() ?? "";
            // Trimming comes first, so " 123456 " passes while "12345" or "12a456" is rejected
            // before any network call.
            if (paymentPassword.Length != 6 || paymentPassword.Any(c => c < '0' || c > '9'))
            {
                return (false, "支付密码必须是 6 位数字，且不是支付宝登录密码");
            }

            // A failed config call stops the flow before the password is ever sent.
            var configResult = await GetPayConfigAsync(buyerCookie);
            if (!configResult.Success)
            {
                return (false, "获取支付配置失败: " + configResult.ErrorMessage);
            }

            using var handler = CreateBuyerHandler(buyerCookie);
            using var client = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(1) };
            AddBuyerHeaders(client, buyerCookie);
            
            // The password travels in the JSON body with a fixed ALIPAY pay type, h5 source and an
            // empty paymentExtra object.
            var body = JsonConvert.SerializeObject(new
            {
                orderId = orderId,
                payType = "ALIPAY",
                payPassword = paymentPassword,
                paymentExtra = new { },
                source = "h5"
            });

            var request = new HttpRequestMessage(HttpMethod.Post, PayConfirmUrl);
            request.Content = new StringContent(body, Encoding.UTF8, "application/json");

            var resp = await client.SendAsync(request);
            var responseBody = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode) return (false, $"HTTP {(int)resp.StatusCode}");

            var result = JObject.Parse(responseBody);
            if ((int?)result["result"] == 1)
            {
                _logService?.Info($"订单 {orderId} 支付成功");
                return (true, "支付成功");
            }

            // The failure message is tried from error_msg, errorMsg, toast, then a fixed text.
            var message = FirstNotEmpty((string?)result["error_msg"], (string?)result["errorMsg"], (string?)result["toast"], "支付失败");
            _logService?.Error($"订单 {orderId} 支付失败: {message}");
            return (false, message);
        }
        catch (Exception ex) 
        {
            _logService?.Error($"支付异常: {ex.Message}");
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Prepares the buyer pipeline and seller id and makes sure the cart is empty before an exact
    /// order is created; it throws when clearing does not succeed.
    /// </summary>
    private async Task<(KuaishouTradePipeline Pipeline, long SellerId, bool NeedsCheckout)> ClearCartBeforeExactCreateAsync(
        BuyerAccount buyer,
        string shopCookieFilePath,
        CancellationToken token)
    {
        var pipeline = await EnsurePipelineAsync(buyer.Id, buyer.Cookie, token).ConfigureAwait(false);
        var sellerId = ResolveMerchantSellerId(shopCookieFilePath);

        // Skipping requires KS_SKIP_LEFTOVER_DRAIN to be exactly "1" while KS_DRAIN_ONLY is not
        // "1"; setting both to "1" still drains.
        var skipLeftoverDrain = string.Equals(
            Environment.GetEnvironmentVariable("KS_SKIP_LEFTOVER_DRAIN"),
            "1",
            StringComparison.Ordinal)
            && !string.Equals(
                Environment.GetEnvironmentVariable("KS_DRAIN_ONLY"),
                "1",
                StringComparison.Ordinal);
        var remembered = KuaishouTradeClient.LoadRememberedCartItems(pipeline.BuyerScope);
        // Even with skipping on, remembered cart rows force the drain path.
        if (skipLeftoverDrain && remembered.Count == 0)
        {
            _logService?.Info(
                $"CART_DRAIN skipped before-price manual-clear remembered=0");
            return (pipeline, sellerId, false);
        }
        KuaishouTradeResult result;
        // Remembered rows are not cleared here; a failing result is built instead, so the check
        // below throws and manual cleanup is needed.
        if (remembered.Count > 0)
        {
            _logService?.Warning(
                $"CART_DRAIN direct-before-price remembered={remembered.Count}; skip cart page/delete probes");
            result = new KuaishouTradeResult
            {
                Ok = false,
                Status = 200,
                Data = new JObject { ["result"] = 5005 },
                Error = "remembered cart rows require official manual cleanup"
            };
        }
        else
        {
            result = await pipeline.ClearBuyerCartAsync(token).ConfigureAwait(false);
        }

        // The status is read from Data first, then RespData, only for logging and the exception
        // text.
        var rawStatus = result.Data?["result"] ?? result.RespData?["result"];
        var status = rawStatus?.ToString();
        _logService?.Info(
            $"buyer cart cleared: ok={result.Ok} result={status} error={result.Error}");
        // Every path that returns yields false for the checkout flag.
        var needsPayloadCheckout = false;
        // Any result with Ok false, synthesized or real, ends in InvalidOperationException instead
        // of a returned tuple.
        if (!result.Ok)
        {
            _logService?.Warning(
                $"buyer cart clear incomplete: result={status} error={result.Error}; manual cleanup required");
            throw new InvalidOperationException(
                $"??????????(result={status})??????????????????????");
        }
        return (pipeline, sellerId, needsPayloadCheckout);
    }
}
