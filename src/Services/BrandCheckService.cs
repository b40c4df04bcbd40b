/*
 * Screens products for brands by asking an AI chat-completions service about each product's title
 * and main pictures, and keeps the verdicts per product. StartPrecheck walks a list in the
 * background. Upload-time calls to CheckProductAsync with highPriority pause that walk and can
 * share a check already running for the same product. Each check goes FindBrandAsync → AskAsync →
 * ParseBrand, and AskAsync rotates the API keys and rests a key after repeated failures. Only
 * definite verdicts are written to the signed-in user's records file and reused while the
 * product's title stays the same.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using KuaishouUploader.Models;

namespace KuaishouUploader.Services;

/// <summary>
/// Asks an AI chat-completions API whether a product's title or main pictures show a brand, so
/// that branded goods are not listed. glm models go to Zhipu with the Zhipu keys, the others to
/// NVIDIA with the NVIDIA keys. Keys rotate; a key that keeps failing rests for the cooldown.
/// Definite answers are kept per product in UserDataService.Current.BrandCheckRecordsFile.
/// </summary>
public class BrandCheckService
{
    private const string NvidiaUrl = "https://integrate.api.nvidia.com/v1/chat/completions";
    /// <summary>
    /// AskAsync compares the url against ZhipuUrl to pick which "no key configured" message to
    /// throw.
    /// </summary>
    private const string ZhipuUrl = "https://open.bigmodel.cn/api/paas/v4/chat/completions";
    // The title is checked together with each of at most this many main pictures.
    private const int MaxImagesChecked = 5;

    /// <summary>
    /// ParseBrand expects the reply to hold the has_brand and brand JSON that this prompt asks for.
    /// </summary>
    private const string Prompt =
        "你是电商商品审核员。判断商品标题和图片中是否出现任何品牌（商标、品牌名、品牌 Logo）。" +
        "只回答 JSON：{\"has_brand\": true 或 false, \"brand\": \"品牌名，没有则为空\"}。";

    /// <summary>
    /// Guards _records, _keys, _keyCursor, _loadedFile, _settings and _precheckCts, which the
    /// precheck task and upload calls share.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<string, BrandCheckRecord> _records = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Lets an upload-time call wait on a check that the precheck already started for the same
    /// product key.
    /// </summary>
    private readonly ConcurrentDictionary<string, Task<BrandCheckRecord?>> _inFlight = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds only keys that failed since their last success; a key without an entry counts as
    /// healthy.
    /// </summary>
    private readonly Dictionary<string, KeyState> _keys = new();
    /// <summary>
    /// The records file path that _records was loaded from; LoadRecords reloads when the current
    /// path differs.
    /// </summary>
    private string _loadedFile = "";
    private UploadSettings _settings = new();
    private CancellationTokenSource? _precheckCts;
    /// <summary>
    /// Keeps advancing across calls; NextKey masks off the sign bit so the index stays non-negative
    /// after overflow.
    /// </summary>
    private int _keyCursor;
    /// <summary>
    /// The number of upload-time checks running; the precheck loop waits while it is above zero.
    /// </summary>
    private int _highPriorityActive;

    public event Action<string>? LogMessage;
    public event Action<Product, string>? ProductChecked;

    public void Configure(UploadSettings settings)
    {
        // These settings are used when CheckProductAsync is given null settings.
        lock (_gate) _settings = settings ?? new UploadSettings();
    }

    /// <summary>
    /// Checks the list one product at a time in the background, so that by the time the upload
    /// reaches a product its answer is usually on file. Upload-time checks go first.
    /// </summary>
    public void StartPrecheck(List<Product> products, UploadSettings settings)
    {
        // Cancels any earlier precheck so its loop stops at its next product.
        StopPrecheck();
        Configure(settings);
        // Configure runs first, so the settings are stored even when the check is off.
        if (settings == null || !settings.BrandCheckEnabled || products == null || products.Count == 0) return;
        var cts = new CancellationTokenSource();
        lock (_gate) _precheckCts = cts;
        // The loop works on a copy, so later changes to the caller's list do not affect it.
        var list = products.ToList();
        _ = Task.Run(async () =>
        {
            int checkedCount = 0;
            foreach (var product in list)
            {
                if (cts.IsCancellationRequested) break;
                if (GetRecord(product) != null) continue;
                // Polls every 200 ms until no upload-time check is running or the precheck is
                // stopped.
                while (Volatile.Read(ref _highPriorityActive) > 0 && !cts.IsCancellationRequested)
                    await Task.Delay(200).ConfigureAwait(false);
                try
                {
                    await CheckProductAsync(product, settings, false, cts.Token).ConfigureAwait(false);
                    checkedCount++;
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex) { Log($"[品牌检测] 预检异常: {ex.Message}"); }
            }
            Log($"[品牌检测] 预检结束，本次检测 {checkedCount} 个商品");
        });
    }

    public void StopPrecheck()
    {
        lock (_gate)
        {
            _precheckCts?.Cancel();
            _precheckCts = null;
        }
    }

    /// <summary>
    /// Only stored records count, so a block caused by an API failure, which is never saved, gives
    /// false here.
    /// </summary>
    public bool HasFailed(Product product) => GetRecord(product)?.Status == BrandCheckStatus.Failed;

    /// <summary>The answer on file for this product and its current title, or null.</summary>
    public BrandCheckRecord? GetRecord(Product product)
    {
        var key = KeyOf(product);
        if (key.Length == 0) return null;
        lock (_gate)
        {
            LoadRecords();
            // A record made for an older title is ignored. For example, a record saved for "A" and
            // a product now titled "B" gives null, so the product is checked again.
            return _records.TryGetValue(key, out var r) && r.Title == (product.Title ?? "") ? r : null;
        }
    }

    /// <summary>
    /// Null when the check is off. An API that cannot answer gives a record by the fail-open
    /// setting ("已放行" passes, "已拦截" blocks); such records are not kept, so the next run asks
    /// again.
    /// </summary>
    public async Task<BrandCheckRecord?> CheckProductAsync(Product product, UploadSettings settings, bool highPriority, CancellationToken ct)
    {
        settings ??= _settings;
        if (!settings.BrandCheckEnabled || product == null) return null;
        var cached = GetRecord(product);
        if (cached != null) return cached;

        var key = KeyOf(product);
        // Counted before waiting on a shared task, so the precheck yields during that wait too.
        if (highPriority) Interlocked.Increment(ref _highPriorityActive);
        try
        {
            // The precheck may be asking about this very product; share its answer unless it was
            // stopped meanwhile.
            if (key.Length > 0 && _inFlight.TryGetValue(key, out var running))
            {
                // If the shared task was cancelled because the precheck stopped, and this caller's
                // token is still live, the code falls through and runs its own check.
                try { return await running.WaitAsync(ct).ConfigureAwait(false); }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
            }
            var task = CheckCoreAsync(product, settings, ct);
            // Replaces any entry left under this key.
            if (key.Length > 0) _inFlight[key] = task;
            try { return await task.ConfigureAwait(false); }
            finally { if (key.Length > 0) _inFlight.TryRemove(new KeyValuePair<string, Task<BrandCheckRecord?>>(key, task)); }
        }
        finally
        {
            if (highPriority) Interlocked.Decrement(ref _highPriorityActive);
        }
    }

    private async Task<BrandCheckRecord?> CheckCoreAsync(Product product, UploadSettings settings, CancellationToken ct)
    {
        BrandCheckRecord record;
        try
        {
            var brand = await FindBrandAsync(product, settings, ct).ConfigureAwait(false);
            record = new BrandCheckRecord
            {
                Status = brand == null ? BrandCheckStatus.Passed : BrandCheckStatus.Failed,
                Brand = brand ?? "",
                ResultText = brand == null ? "品牌检测通过" : $"品牌检测未通过：疑似品牌「{brand}」",
                Title = product.Title ?? "",
                CheckedAt = DateTime.Now
            };
            // Only a definite answer is saved; the failure record below is returned and logged but
            // never stored.
            Save(KeyOf(product), record);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            record = new BrandCheckRecord
            {
                Status = settings.BrandCheckFailOpen ? BrandCheckStatus.Passed : BrandCheckStatus.Failed,
                ResultText = (settings.BrandCheckFailOpen ? "品牌检测异常，已放行：" : "品牌检测异常，已拦截：") + ex.Message,
                Title = product.Title ?? "",
                CheckedAt = DateTime.Now
            };
        }
        Log($"[品牌检测] {product.Title}: {record.ResultText}");
        // Fires for saved verdicts and for failure records alike.
        ProductChecked?.Invoke(product, record.ResultText);
        return record;
    }

    /// <summary>The brand name found, or null. A text-only model sees only the title.</summary>
    private async Task<string?> FindBrandAsync(Product product, UploadSettings settings, CancellationToken ct)
    {
        // A blank model name falls back to the default model of a new UploadSettings.
        var model = string.IsNullOrWhiteSpace(settings.BrandCheckModel) ? new UploadSettings().BrandCheckModel : settings.BrandCheckModel.Trim();
        bool zhipu = model.StartsWith("glm", StringComparison.OrdinalIgnoreCase);
        var keys = zhipu ? settings.ZhipuApiKeys : settings.NvidiaApiKeys;
        // Keys only for the other API: ask that one with its vision model rather than fail.
        var otherKeys = zhipu ? settings.NvidiaApiKeys : settings.ZhipuApiKeys;
        // For example, model "glm-4-flash" with no Zhipu keys but some NVIDIA keys switches to
        // NVIDIA with the default model.
        if (string.IsNullOrWhiteSpace(keys) && !string.IsNullOrWhiteSpace(otherKeys))
        {
            zhipu = !zhipu;
            keys = otherKeys;
            model = zhipu ? "glm-4.6v-flash" : new UploadSettings().BrandCheckModel;
        }
        // Only "glm-4-flash" is treated as text-only; every other model name gets the pictures.
        bool vision = !string.Equals(model, "glm-4-flash", StringComparison.OrdinalIgnoreCase);
        var images = vision ? (product.Images ?? new()).Where(u => !string.IsNullOrWhiteSpace(u)).Take(MaxImagesChecked).ToList() : new();
        // With no picture to look at, one request asks about the title alone.
        var rounds = images.Count == 0 ? new List<string?> { null } : images.Select(u => (string?)u).ToList();
        foreach (var image in rounds)
        {
            var content = new JArray(new JObject { ["type"] = "text", ["text"] = "商品标题：" + product.Title });
            if (image != null)
                content.Add(new JObject { ["type"] = "image_url", ["image_url"] = new JObject { ["url"] = image } });
            var body = new JObject
            {
                ["model"] = model,
                ["temperature"] = 0,
                ["max_tokens"] = 200,
                ["messages"] = new JArray(
                    new JObject { ["role"] = "system", ["content"] = Prompt },
                    // A text-only model takes the plain string form of the message.
                    new JObject { ["role"] = "user", ["content"] = vision ? content : (JToken)("商品标题：" + product.Title) })
            };
            // Errors from AskAsync or ParseBrand leave the whole check unfinished, and
            // CheckCoreAsync turns them into a failure record.
            var answer = await AskAsync(zhipu ? ZhipuUrl : NvidiaUrl, keys, body, settings, ct).ConfigureAwait(false);
            var brand = ParseBrand(answer);
            if (brand != null) return brand;
        }
        return null;
    }

    /// <summary>One question, retried up to BrandCheckMaxRetries times, each try on the next key that is not resting.</summary>
    private async Task<string> AskAsync(string url, string keysText, JObject body, UploadSettings settings, CancellationToken ct)
    {
        // Keys may be separated by newlines, spaces, or ASCII or full-width commas and semicolons.
        var keys = (keysText ?? "").Split(new[] { '\n', '\r', ',', '，', ';', '；', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (keys.Length == 0) throw new InvalidOperationException(url == ZhipuUrl ? "未配置智谱 API Key" : "未配置 NVIDIA API Key");
        int attempts = Math.Max(1, settings.BrandCheckMaxRetries);
        string lastError = "";
        for (int i = 0; i < attempts; i++)
        {
            ct.ThrowIfCancellationRequested();
            // Each attempt takes the next usable key. With keys A and B and 3 attempts, the tries
            // go A, B, A when neither key is resting.
            var key = NextKey(keys);
            if (key == null) throw new InvalidOperationException("所有 API Key 都在冷却中");
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The timeout applies to each attempt. The catch filter below tells this timeout apart
            // from the caller's own cancellation.
            timeout.CancelAfter(TimeSpan.FromSeconds(Math.Max(1, settings.BrandCheckTimeoutSeconds)));
            try
            {
                // The client itself never times out, so only the linked token limits the request.
                using var client = PlatformHttp.CreateClient(null, Timeout.InfiniteTimeSpan);
                client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", "Bearer " + key);
                var answer = await PlatformHttp.PostJsonAsync(client, url, body, timeout.Token).ConfigureAwait(false);
                var text = (string?)answer.SelectToken("choices[0].message.content");
                if (text != null)
                {
                    KeySucceeded(key);
                    return text;
                }
                // Error text is taken from whichever error shape the answer has: error.message,
                // message or msg.
                lastError = (string?)answer.SelectToken("error.message") ?? (string?)answer["message"] ?? (string?)answer["msg"] ?? "接口无有效回答";
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                lastError = $"请求超时（{settings.BrandCheckTimeoutSeconds} 秒）";
            }
            catch (HttpRequestException ex)
            {
                lastError = ex.Message;
            }
            // Reached when the answer has no content, times out or fails over HTTP; any other
            // exception propagates and does not mark the key.
            KeyFailed(key, settings);
        }
        throw new InvalidOperationException(lastError);
    }

    /// <summary>Reads {"has_brand":..,"brand":..} from the reply, also when wrapped in prose or a code fence.</summary>
    private static string? ParseBrand(string reply)
    {
        reply ??= "";
        // Cutting from the first "{" to the last "}" removes surrounding prose or a code fence.
        int start = reply.IndexOf('{'), end = reply.LastIndexOf('}');
        if (start >= 0 && end > start)
        {
            try
            {
                var json = JObject.Parse(reply.Substring(start, end - start + 1));
                // A missing, null or false has_brand means no brand.
                if (json.Value<bool?>("has_brand") != true) return null;
                var name = ((string?)json["brand"] ?? "").Trim();
                // has_brand true with an empty brand name still blocks, under a placeholder name.
                return name.Length > 0 ? name : "未知品牌";
            }
            catch (JsonException) { }
        }
        if (reply.Contains("无品牌") || reply.Contains("没有品牌") || reply.Contains("\"has_brand\": false")) return null;
        // An unreadable reply throws, so it is handled like an API failure and is not saved.
        throw new InvalidOperationException("无法解析模型回答: " + (reply.Length > 60 ? reply[..60] : reply));
    }

    private string? NextKey(string[] keys)
    {
        lock (_gate)
        {
            for (int i = 0; i < keys.Length; i++)
            {
                // Each key is tried at most once per call. With 3 keys and the cursor at 5, the
                // order is index 2, then 0, then 1.
                var key = keys[(_keyCursor++ & int.MaxValue) % keys.Length];
                if (!_keys.TryGetValue(key, out var state) || state.RestUntil <= DateTime.UtcNow) return key;
            }
            return null;
        }
    }

    private void KeySucceeded(string key)
    {
        // A success forgets the key's failure count and any rest.
        lock (_gate) _keys.Remove(key);
    }

    private void KeyFailed(string key, UploadSettings settings)
    {
        lock (_gate)
        {
            if (!_keys.TryGetValue(key, out var state)) _keys[key] = state = new KeyState();
            state.Failures++;
            // With a threshold of 3, the third failure without a success in between starts a rest
            // and resets the count.
            if (state.Failures < Math.Max(1, settings.BrandCheckKeyFailureDisableThreshold)) return;
            state.Failures = 0;
            state.RestUntil = DateTime.UtcNow.AddSeconds(Math.Max(0, settings.BrandCheckKeyCooldownSeconds));
        }
        Log($"[品牌检测] API Key {Mask(key)} 连续失败，冷却 {settings.BrandCheckKeyCooldownSeconds} 秒");
    }

    /// <summary>
    /// Shows the first and last four characters; a key of 8 characters or fewer is hidden entirely.
    /// </summary>
    private static string Mask(string key) => key.Length <= 8 ? "****" : key[..4] + "****" + key[^4..];

    /// <summary>Same id order as the upload dedup: ArticleNo, then SourceId, then ProductId.</summary>
    private static string KeyOf(Product product)
    {
        if (!string.IsNullOrWhiteSpace(product.ArticleNo)) return product.ArticleNo.Trim();
        if (!string.IsNullOrWhiteSpace(product.SourceId)) return product.SourceId.Trim();
        // Gives an empty key when no id is set, and such products are never cached, saved or
        // shared.
        return (product.ProductId ?? "").Trim();
    }

    /// <summary>
    /// Empty when no user data is loaded; records then live only in memory.
    /// </summary>
    private static string RecordsFile() => UserDataService.Current?.BrandCheckRecordsFile ?? "";

    /// <summary>(Re)reads the file when the signed-in user's records file changed. Caller holds _gate.</summary>
    private void LoadRecords()
    {
        var file = RecordsFile();
        if (file == _loadedFile) return;
        _loadedFile = file;
        // Records from a previously loaded file are dropped before the new file is read.
        _records.Clear();
        if (file.Length == 0 || !File.Exists(file)) return;
        try
        {
            var saved = JsonConvert.DeserializeObject<Dictionary<string, BrandCheckRecord>>(File.ReadAllText(file));
            if (saved != null)
                foreach (var kv in saved) _records[kv.Key] = kv.Value;
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            Log($"[品牌检测] 读取检测记录失败: {ex.Message}");
        }
    }

    private void Save(string key, BrandCheckRecord record)
    {
        if (key.Length == 0) return;
        lock (_gate)
        {
            LoadRecords();
            _records[key] = record;
            if (_loadedFile.Length == 0) return;
            try
            {
                // The whole set is rewritten on every save.
                UserDataService.WriteAllTextAtomically(_loadedFile, JsonConvert.SerializeObject(_records, Formatting.Indented));
            }
            catch (IOException ex)
            {
                Log($"[品牌检测] 保存检测记录失败: {ex.Message}");
            }
        }
    }

    private void Log(string message) => LogMessage?.Invoke(message);

    /// <summary>
    /// Consecutive failures of one key, and the UTC time its rest ends.
    /// </summary>
    private sealed class KeyState
    {
        public int Failures;
        public DateTime RestUntil;
    }
}
