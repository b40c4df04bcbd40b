/*
 * Drives a single-item purchase for a buyer account through two Kuaishou trade calls: it fetches
 * the order confirmation page, then creates the order from that page's data. Every outcome becomes
 * a tuple instead of an exception. The caller gets a success flag, the order number, a message,
 * the raw response and the address that was used.
 */
using KuaishouUploader.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace KuaishouUploader.Services;

public partial class MotionService
{
    // ================================================================
    //  订单确认页 + 创建订单
    // ================================================================

    /// <summary>
    /// 订单确认页 + 自动创建买手订单。
    ///
    /// 流程：
    ///   1. 用商品、SKU、merchantSellerId 和 cartItemId 构建单商品确认页请求
    ///   2. 查询订单确认页
    ///   3. 匹配买手收货地址，取出 pageInfoTransparentParam
    ///   4. 创建买手订单
    ///   5. 返回包含 buyerOrderNo 的订单结果
    /// </summary>
    public async Task<(bool Success, string BuyerOrderNo, string Message, JObject? Data, long AddressId)>
        ExecuteOrderPageAndCreateOrderAsync(
            KuaishouTradePipeline pipeline,
            long sellerId,
            long addressId,
            long cartItemId,
            long itemId,
            long skuId,
            int quantity,
            BuyerAccount buyer,
            CancellationToken ct = default)
    {
        try
        {
            if (sellerId <= 0)
                return (false, "", "单商品确认页需要店铺 Cookie 中的有效 merchantSellerId", null, addressId);

            if (cartItemId <= 0)
                return (false, "", "缺少真实 cartItemId，无法创建订单", null, addressId);

            // The builder is given Quantity = 1, and the real count is patched in below, only when
            // more than one item is wanted.
            var orderBody = KuaishouTradePipeline.BuildMultiItemOrderPageInfoBody(new[]
            {
                new KuaishouTradePipeline.MultiCartItem
                {
                    ItemId = itemId,
                    SkuId = skuId,
                    SellerId = sellerId,
                    CartItemId = cartItemId,
                    Quantity = 1
                }
            }, addressId);
            // itemParam is a JSON array stored as a string inside uriParams, so it is parsed, its
            // first entry's itemCount is set (e.g. quantity 3 gives itemCount 3), and it is
            // written back compactly; a quantity of 0 or less keeps the count at 1.
            if (quantity > 1)
            {
                var uriParams = (JObject)orderBody["uriParams"]!;
                var itemParam = JArray.Parse((string)uriParams["itemParam"]!);
                itemParam[0]["itemCount"] = quantity;
                uriParams["itemParam"] = itemParam.ToString(Formatting.None);
            }
            _logService?.Info($"单商品确认页使用 itemParam 协议: itemId={itemId}, skuId={skuId}, sellerId={sellerId}, cartItemId={cartItemId}, quantity={quantity}");

            var pageData = await pipeline.GetOrderPageInfoAsync(orderBody, ct).ConfigureAwait(false);

            // Result 11 is only logged here; because it is not 1, the check below still turns it
            // into a failure.
            var confirmResult = pageData?["result"]?.ToObject<int?>();
            if (confirmResult == 11)
                _logService?.Warning("ORDER single-item page/info result=11; stop buyer trade without retry");
            // The page counts as valid when result is 1, or when result is absent but a component
            // array is present.
            if (confirmResult != 1 && !(confirmResult == null && pageData?["component"] is JArray))
            {
                var errorMsg = pageData?["error_msg"]?.ToString()
                    ?? pageData?["toast"]?.ToString()
                    ?? $"result={confirmResult}";
                _logService?.Error($"订单确认页失败: itemId={itemId}, skuId={skuId}, addressId={addressId}, result={confirmResult}, message={errorMsg}, data={pageData?.ToString(Formatting.None) ?? "(null)"}");
                // For codes 50 and 21 the raw message has already been logged above, so it is
                // replaced with guidance for the user.
                if (confirmResult == 50)
                    errorMsg = "快手拒绝订单确认(result=50)，请重新拉取商品 SKU/库存后再试；若仍失败再检查买手 Cookie";
                else if (confirmResult == 21)
                    errorMsg = "快手返回商品信息异常(result=21)，商品或所选 SKU 可能已失效，请重新拉取商品和库存";
                return (false, "", $"订单确认页失败: {errorMsg}", pageData, addressId);
            }

            // A positive caller-supplied addressId is used as is; only otherwise is a match looked
            // up in the page data for this buyer.
            var matchedAddressId = addressId > 0
                ? addressId
                : FindMatchingAddressId(pageData, buyer);

            if (matchedAddressId <= 0)
                return (false, "", $"买手账号 {buyer.Name} 的快手地址簿中没有可用收货地址，请先在快手端保存该地址", pageData, 0);

            // A missing pageInfoTransparentParam still goes into the create request, as an empty
            // string.
            var pageInfoTransparentParam = FindKeyString(pageData, "pageInfoTransparentParam") ?? "";

            // Waits one second between the page query and order creation; a cancellation here
            // throws and is handled by the catch below.
            await Task.Delay(1000, ct).ConfigureAwait(false);

            var createBody = BuildCreateOrderBody(pageInfoTransparentParam);
            var createResp = await pipeline.CreateBuyerOrderAsync(createBody, ct).ConfigureAwait(false);

            var resultCode = createResp?["result"]?.ToObject<int?>();
            // The order number is taken from the first key found, in the order buyerOrderNo,
            // orderId, tid.
            var orderId = FindKeyString(createResp, "buyerOrderNo")
                ?? FindKeyString(createResp, "orderId")
                ?? FindKeyString(createResp, "tid")
                ?? "";

            _logService?.Info($"订单创建接口返回: result={(resultCode?.ToString() ?? "(null)")}, orderId={orderId}, data={createResp?.ToString(Formatting.None) ?? "(null)"}");

            // Result 1 counts as success even with no order number found, in which case
            // BuyerOrderNo is empty.
            if (resultCode == 1 || !string.IsNullOrWhiteSpace(orderId))
                return (true, orderId, "下单成功", createResp, matchedAddressId);

            // The final formatted entry is never empty, so a message exists even when the response
            // carries no error text.
            var errMsg = FirstNotEmpty(new[]
            {
                createResp?["error_msg"]?.ToString(),
                createResp?["toast"]?.ToString(),
                createResp?["errorMsg"]?.ToString(),
                $"下单失败 result={resultCode}"
            });
            return (false, "", errMsg, createResp, matchedAddressId);
        }
        catch (Exception ex)
        {
            _logService?.Error($"订单确认页/创建订单异常: itemId={itemId}, skuId={skuId}, addressId={addressId}, message={ex.Message}, details={ex}");
            // Exceptions, cancellation included, report the caller's addressId, not any matched
            // one.
            return (false, "", ex.Message, null, addressId);
        }
    }
}
