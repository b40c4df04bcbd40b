/*
 * Adds one SKU to the buyer's cart through a trade pipeline and returns an (ok, message,
 * cartItemId) tuple to the caller. Each attempt reads a result code from the response data. If the
 * pipeline throws a KuaishouTradeException, the code comes from its RespData instead, so both
 * paths handle the same codes. Code 5005 (cart full) clears the buyer cart and retries, and code
 * 101 (sync lag) waits and retries. Every other outcome returns from the current attempt.
 */
using System;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using KuaishouUploader.Models;
using Newtonsoft.Json.Linq;
using Microsoft.Win32;

namespace KuaishouUploader.Services
{
    /// <summary>交易链路业务门面：买手侧购物车加购等操作。</summary>
    public partial class MotionService
    {
        /// <summary>一键加购：经交易管道写入购物车，按 result 码处理购物车已满与交易端同步延迟的重试。</summary>
        public async Task<(bool ok, string msg, long cartItemId)> AddToCartAsync(
            KuaishouTradePipeline pipeline, long itemId, long skuId, int quantity,
            CancellationToken ct = default)
        {
            // Both limits are 6. Retries need attempt below 6, so at most five retries happen and
            // attempt 6 always returns.
            const int retryAttemptLimit = 6;
            const int maxTransientRetryAttempts = 6;

            for (int attempt = 1; attempt <= maxTransientRetryAttempts; attempt++)
            {
                try
                {
                    var addResult = await pipeline.AddToCartAsync(itemId, skuId, quantity, ct).ConfigureAwait(false);
                    // A missing result gives a null code, which matches no code check and ends in
                    // the generic failure message with an empty result value.
                    var top = addResult.Data?["result"]?.ToObject<int?>();
                    // Only an explicit true counts; a missing cartItem or flag leaves addExecuted
                    // false.
                    bool addExecuted = addResult.Data?["cartItem"]?["addExecuted"]?.Value<bool?>() == true;
                    long cartItemId = FindKeyLong(addResult.Data, "cartItemId");

                    // 真实推进成功硬门禁：只有 result==1 或 cartItem.addExecuted==true 才算 ok=true
                    if (addExecuted || top == 1)
                    {
                        // A reported success without a positive cartItemId is still returned as a
                        // failure, so ok=true is never paired with id 0.
                        if (cartItemId <= 0)
                            return (false, "加购成功但未返回真实 cartItemId", 0);
                        _logService?.Info(
                            $"加购成功: itemId={itemId}, skuId={skuId}, cartItemId={cartItemId}, quantity={quantity}");
                        return (true, $"加购成功 数量={quantity} cartItemId={cartItemId}", cartItemId);
                    }
                    // Code 11 is never retried and returns even on attempt 1.
                    if (top == 11)
                        return (false, "加购失败 result=11：加购过多或当前已登录账号受风控限制，请切换商品或稍后重试", 0);
                    if (top == 5011)
                        return (false, "已达最大加购数量(5011)", 0);
                    if (top == 5005 && attempt < retryAttemptLimit)
                    {
                        // Ids are collected from Data, or from RespData when Data is null, and
                        // recorded under the pipeline's BuyerScope before the cart is cleared.
                        foreach (var cid in KuaishouTradeClient.CollectCartItemIds(addResult.Data ?? addResult.RespData))
                            KuaishouTradeClient.RememberCartItem(cid, 0, 0, 0, pipeline.BuyerScope);
                        var clr = await pipeline.ClearBuyerCartAsync(ct).ConfigureAwait(false);
                        _logService?.Warning($"购物车已满(result=5005)，已尝试清空 ok={clr.Ok}，随后重试 ({attempt}/{retryAttemptLimit})");
                        // On this path a failed clear ends the call rather than retrying into a
                        // still-full cart.
                        if (!clr.Ok)
                            return (false, ("加购失败 result=5005 " + (addResult.Data?["error_msg"]?.ToString() ?? addResult.Error ?? "")).Trim(), 0);
                        // After a successful clear the next attempt repeats the add with the same
                        // arguments.
                        await Task.Delay(1500, ct).ConfigureAwait(false);
                        continue;
                    }
                    if (top == 101 && attempt < retryAttemptLimit)
                    {
                        // The wait grows 500 ms per attempt and is capped: attempt 1 waits 1250
                        // ms, 4 waits 2750, and 5 would wait 3250 but is clamped to 3000.
                        int retryWaitMs = Math.Min(3000, 750 + attempt * 500);
                        _logService?.Info($"交易端价格/库存尚未同步(result=101)，{retryWaitMs}ms 后重试 ({attempt}/{retryAttemptLimit})");
                        await Task.Delay(retryWaitMs, ct).ConfigureAwait(false);
                        continue;
                    }
                    if (top == 101)
                        return (false, "商品已售空或交易端同步超时(101)", 0);
                    return (false, $"加购失败 result={top} {(addResult.Data?["error_msg"]?.ToString() ?? addResult.Error ?? "")}".Trim(), 0);
                }
                catch (KuaishouTradeException tradeEx)
                {
                    var ro = tradeEx.RespData;
                    // The code is compared as a string, taken from result or else code; if both
                    // are absent it is empty and no retry branch matches.
                    var resultCode = ro?["result"]?.ToString() ?? ro?["code"]?.ToString() ?? "";
                    if (resultCode == "11")
                        return (false, "加购失败 result=11：加购过多或当前已登录账号受风控限制，请切换商品或稍后重试", 0);
                    if (resultCode == "101" && attempt < retryAttemptLimit)
                    {
                        int retryWaitMs = Math.Min(3000, 750 + attempt * 500);
                        _logService?.Info($"交易端价格/库存尚未同步(result=101)，{retryWaitMs}ms 后重试 ({attempt}/{retryAttemptLimit})");
                        await Task.Delay(retryWaitMs, ct).ConfigureAwait(false);
                        continue;
                    }
                    if (resultCode == "5005" && attempt < retryAttemptLimit)
                    {
                        foreach (var cid in KuaishouTradeClient.CollectCartItemIds(ro))
                            KuaishouTradeClient.RememberCartItem(cid, 0, 0, 0, pipeline.BuyerScope);
                        var clr = await pipeline.ClearBuyerCartAsync(ct).ConfigureAwait(false);
                        _logService?.Warning($"购物车已满(result=5005)，已尝试清空 ok={clr.Ok}，随后重试 ({attempt}/{retryAttemptLimit})");
                        // Unlike the non-exception path, a failed clear here falls through to the
                        // generic error report below instead of returning at once.
                        if (clr.Ok)
                        {
                            await Task.Delay(1500, ct).ConfigureAwait(false);
                            continue;
                        }
                    }
                    // Both snake_case and camelCase keys are offered, and the exception message is
                    // the last candidate for the text.
                    var requestId = FirstNotEmpty(
                        ro?["request_id"]?.ToString(),
                        ro?["requestId"]?.ToString());
                    var msg = FirstNotEmpty(
                        ro?["error_msg"]?.ToString(),
                        ro?["errorMsg"]?.ToString(),
                        ro?["msg"]?.ToString(),
                        ro?["message"]?.ToString(),
                        ro?["toast"]?.ToString(),
                        tradeEx.Message);

                    _logService?.Error(
                        $"买手加购失败: itemId={itemId}, skuId={skuId}, quantity={quantity}, "
                        + $"status={tradeEx.Status}, result={resultCode}, requestId={requestId}, message={msg}, raw={tradeEx.Message}");

                    // The request id is preferred: 5005 with a request id gives both values,
                    // without one only "（result=5005）", and with neither the suffix is empty.
                    var hint = !string.IsNullOrWhiteSpace(requestId)
                        ? $"（result={resultCode}, request_id={requestId}）"
                        : (string.IsNullOrWhiteSpace(resultCode) ? "" : $"（result={resultCode}）");
                    return (false, msg + hint, 0);
                }
                // The caller's own cancellation is passed on as cancellation, not returned as a failure.
                catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
                {
                    // Any other exception ends the call without retry, including an
                    // OperationCanceledException raised while ct itself is not cancelled.
                    _logService?.Error(
                        $"买手加购异常: itemId={itemId}, skuId={skuId}, quantity={quantity}, message={ex.Message}");
                    return (false, ex.Message, 0);
                }
            }

            return (false, "加购失败：连续触发限流，请稍后再试（result=11）", 0);
        }
    }
}
