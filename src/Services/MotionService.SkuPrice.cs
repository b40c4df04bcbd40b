/*
 * Sends one SKU's price and stock change for an item to the seller backend and returns every
 * outcome as a (success, message) pair instead of throwing. Each call builds a new handler and
 * client from the cookie file and preheats the seller session. It then copies the SKU's raw JSON,
 * overwrites it with the new values and posts it. The reply is judged first by HTTP status, then
 * by the JSON result or code. Login-expiry cases map to one relogin message, and timeouts and
 * other exceptions are logged and returned as failures.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace KuaishouUploader.Services
{
    public partial class MotionService
    {
        /// <summary>
        /// priceFen is the sale price in fen and goes straight into skuSalePrice; changeType and
        /// stock go unchanged into changeType and skuChangeStock.
        /// </summary>
        public async Task<(bool success, string message)> ChangeSkuPriceAsync(
            string cookieFilePath, KuaishouSkuInfo sku, string itemId, int priceFen, int changeType, int stock,
            CancellationToken ct)
        {
            try
            {
                using var handler = CreatePcHandler(cookieFilePath);
                using var client = new HttpClient(handler);
                client.Timeout = TimeSpan.FromSeconds(45);
                AddPcHeaders(client);

                // Any non-empty text from the preheat counts as the failure reason and is returned
                // before the update is sent.
                var preheat = await PreheatSellerSessionAsync(client, ct).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(preheat))
                    return (false, preheat);

                // The raw data is deep-cloned so the field writes below never change sku.RawData;
                // with no raw data the request starts from an empty object.
                var rawSku = sku.RawData != null ? (JObject)sku.RawData.DeepClone() : new JObject();
                rawSku["skuId"] = sku.SkuId;
                // The SKU property comes first, then a value already in the raw JSON, then JSON
                // null; the spec list below falls back to an empty array instead.
                rawSku["skuRule"] = sku.SkuRule ?? rawSku["skuRule"] ?? JValue.CreateNull();
                rawSku["relationSpecificationList"] = sku.SpecList ?? rawSku["relationSpecificationList"] ?? new JArray();
                rawSku["itemId"] = itemId;
                rawSku["skuSalePrice"] = priceFen;
                rawSku["changeType"] = changeType;
                rawSku["skuChangeStock"] = stock;

                var reqBody = new JObject
                {
                    ["itemId"] = itemId,
                    ["skuChangeParams"] = new JArray(rawSku).ToString(Newtonsoft.Json.Formatting.None)
                };

                var request = new HttpRequestMessage(HttpMethod.Post, SkuUpdateUrl);
                request.Content = new StringContent(
                    reqBody.ToString(Newtonsoft.Json.Formatting.None),
                    Encoding.UTF8,
                    "application/json");

                var resp = await client.SendAsync(request, ct).ConfigureAwait(false);
                var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                {
                    // Trim drops the trailing space left by a null ReasonPhrase, e.g. "HTTP 502 "
                    // becomes "HTTP 502".
                    var reason = $"HTTP {(int)resp.StatusCode} {resp.ReasonPhrase}".Trim();
                    _logService?.Error($"SKU 改价请求失败: itemId={itemId}, skuId={sku.SkuId}, {reason}");
                    _logService?.Error($"SKU update HTTP failure: itemId={itemId}, skuId={sku.SkuId}, {reason}, body={Truncate(body, 360)}");
                    return (false, IsAuthFailure(body) ? "店铺登录已失效，请重新登录店铺 Cookie" : reason);
                }

                JObject jObj;
                try
                {
                    jObj = JObject.Parse(body);
                }
                catch
                {
                    var excerpt = body.Length > 240 ? body.Substring(0, 240) + "..." : body;
                    _logService?.Error($"SKU 改价返回非 JSON: itemId={itemId}, skuId={sku.SkuId}, body={excerpt}");
                    return (false, "快手接口返回格式异常");
                }
                // Holds the text of result, or of code when result is absent, for the logs, the
                // auth check and the failure suffix.
                var result = (jObj["result"] ?? jObj["code"])?.ToString() ?? "";
                // 成功判定：result=1；没有 result 时看 code=0。
                var resultInt = jObj["result"]?.ToObject<int?>();
                var codeInt = jObj["result"] == null ? jObj["code"]?.ToObject<int?>() : null;
                // Example: {"result":1} and {"code":0} succeed, but {"result":0,"code":0} fails
                // because code is ignored once result exists.
                if ((resultInt.HasValue && resultInt.Value == 1) || (jObj["result"] == null && codeInt.HasValue && codeInt.Value == 0))
                    return (true, "OK");

                // 失败原因：error_msg / errorMsg / msg / message / toast 依次取第一个非空；都没有就给个带 result 码的兜底。
                var msg = FirstNotEmpty(
                    jObj["error_msg"]?.ToString(),
                    jObj["errorMsg"]?.ToString(),
                    jObj["msg"]?.ToString(),
                    jObj["message"]?.ToString(),
                    jObj["toast"]?.ToString(),
                    "改价接口拒绝(result=" + result + ")");
                var requestId = FirstNotEmpty(jObj["request_id"]?.ToString(), jObj["requestId"]?.ToString());
                _logService?.Error($"SKU 改价被拒绝: itemId={itemId}, skuId={sku.SkuId}, priceFen={priceFen}, stock={stock}, result={result}, requestId={requestId}, message={msg}");
                // Result 109, 401 or 403, or a message containing "登录" or "token" in any letter
                // case, is reported as an expired shop login.
                if (result == "109" || result == "401" || result == "403" || msg.Contains("登录", StringComparison.OrdinalIgnoreCase) || msg.Contains("token", StringComparison.OrdinalIgnoreCase))
                    return (false, "店铺登录已失效，请重新登录店铺 Cookie" + (string.IsNullOrWhiteSpace(requestId) ? "" : "（request_id=" + requestId + "）"));
                // Example: message "x", result 2 and no request id give "x（result=2）".
                var suffix = string.IsNullOrWhiteSpace(requestId) ? "（result=" + result + "）" : $"（result={result}, request_id={requestId}）";
                return (false, msg + suffix);
            }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested)
            {
                // A TaskCanceledException while ct is still uncancelled is taken as the 45-second
                // client timeout.
                _logService?.Error($"SKU 改价请求超时: itemId={itemId}, skuId={sku.SkuId}");
                return (false, "改价请求超时，请检查网络或店铺登录状态");
            }
            catch (Exception ex)
            {
                // Every other exception, including a cancellation of ct itself, is logged and its
                // message is returned as the failure text.
                _logService?.Error($"SKU 改价请求异常: itemId={itemId}, skuId={sku.SkuId}, {ex.Message}");
                return (false, ex.Message);
            }
        }
    }

    /// <summary>
    /// One SKU as read from the backend; ChangeSkuPriceAsync sends SkuId, SkuRule, SpecList and
    /// RawData back, and it uses its own itemId argument, not ItemId.
    /// </summary>
    public class KuaishouSkuInfo
    {
        public string SkuId { get; set; } = "";
        public string ItemId { get; set; } = "";
        public string SkuName { get; set; } = "";
        public decimal OriginalPrice { get; set; }
        public decimal CurrentPrice { get; set; }
        public int SalePriceFen { get; set; }         // 分
        public int Stock { get; set; }
        public int VendibleStock { get; set; }
        public bool IsValid { get; set; } = true;
        /// <summary>
        /// SKU 锁定/不可改价的原因列表。
        /// </summary>
        public List<string> LockReasons { get; set; } = new();
        public JToken? SkuRule { get; set; }           // 原样回传
        public JToken? SpecList { get; set; }
        public JObject? RawData { get; set; }          // 原始 JSON（改价时整体回传）
    }
}
