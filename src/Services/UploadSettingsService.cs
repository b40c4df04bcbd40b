/*
 * Reads and writes the uploader's per-account settings, the record of which product ids each shop
 * has received, and two separately stored product lists, all as JSON files whose paths come from
 * UserDataService.Current when the service is built. Settings and the upload record are written
 * whole through UserDataService.WriteAllTextAtomically, and a file that fails to parse is renamed
 * aside rather than overwritten. Product-list saves are debounced: each save replaces a pending
 * snapshot and restarts a timer, and the timer or an explicit flush writes that snapshot through a
 * .tmp file with throttled timestamped backups. Loading a list falls back to the .tmp file and
 * then the newest backup when the main file is missing or unreadable, and normalizes statuses and
 * text on the way in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.IO;

namespace KuaishouUploader.Services
{
    /// <summary>
    /// 兼容历史/损坏数据里的 int 字段：数字、字符串数字、布尔或空值都尽量转成非负 int，避免整份上传设置因一个字段类型不对而丢失。
    /// </summary>
    public sealed class LenientIntJsonConverter : JsonConverter<int>
    {
        /// <summary>
        /// Maps any JSON token to a non-negative int instead of throwing. Examples: 7 gives 7, -3
        /// gives 0, 3.5 or a number beyond int range fails TryGetInt32 and gives 0, "12" gives 12,
        /// "abc" gives 0. An object or array token is skipped whole so the reader ends past it,
        /// which a converter must do, and yields 0.
        /// </summary>
        public override int Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            switch (reader.TokenType)
            {
                case JsonTokenType.Number:
                    return reader.TryGetInt32(out var n) ? Math.Max(0, n) : 0;
                case JsonTokenType.String:
                    var s = reader.GetString();
                    // bool.TryParse runs before the numeric parse and ignores case, so "True" and
                    // "false" become 1 and 0.
                    if (bool.TryParse(s, out var b))
                        return b ? 1 : 0;
                    return int.TryParse(s, out var parsed) ? Math.Max(0, parsed) : 0;
                case JsonTokenType.True:
                    return 1;
                case JsonTokenType.False:
                    return 0;
                case JsonTokenType.Null:
                    return 0;
                default:
                    reader.Skip();
                    return 0;
            }
        }

        /// <summary>
        /// Writes the value unchanged, so a negative int set in code is saved as negative and only
        /// turns into 0 when read back.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, int value, JsonSerializerOptions options)
        {
            writer.WriteNumberValue(value);
        }
    }

    /// <summary>
    /// Only the four Drop* counts use LenientIntJsonConverter. A wrongly typed value in any other
    /// property, such as a string for Concurrency, makes System.Text.Json throw during
    /// deserialization, which LoadSettings handles by using all defaults. Properties absent from
    /// the file keep the initializer values below.
    /// </summary>
    public class UploadSettings
    {
        public int AutoStopCount { get; set; } = 0; // 0 = 不限制，达到该数量自动停止
        public bool AiTitleOptimizeEnabled { get; set; } = false; // AI 标题优化（默认关）
        public bool BrandCheckFailOpen { get; set; } = false;

        public string ZhipuApiKeys { get; set; } = "";
        public string NvidiaApiKeys { get; set; } = "";

        /// <summary>品牌检测开关（默认开）</summary>
        public bool BrandCheckEnabled { get; set; } = true;
        /// <summary>品牌检测使用的模型</summary>
        public string BrandCheckModel { get; set; } = "qwen/qwen3.5-122b-a10b";
        /// <summary>品牌检测单图请求超时（秒）</summary>
        public int BrandCheckTimeoutSeconds { get; set; } = 25;
        /// <summary>单图最大重试次数</summary>
        public int BrandCheckMaxRetries { get; set; } = 3;
        /// <summary>同一个 Key 连续失败达到该次数后进入冷却。</summary>
        public int BrandCheckKeyFailureDisableThreshold { get; set; } = 3;
        /// <summary>API Key 冷却秒数。</summary>
        public int BrandCheckKeyCooldownSeconds { get; set; } = 300;

        public int Concurrency { get; set; } = 1;
        public int PerProductTimeout { get; set; } = 900;
        public bool RetryOnFail { get; set; } = true;
        public bool SkipUploaded { get; set; } = true;
        public bool AutoDedupOnImport { get; set; } = true;
        public bool PersistProductList { get; set; } = true;
        // 多店铺分配模式：默认 all=全发选中店铺
        public string MultiShopAssignMode { get; set; } = "all";
        
        // 主图处理
        public bool EnableThreeFourMainImage { get; set; } = true;  // 默认开启3:4主图
        [JsonConverter(typeof(LenientIntJsonConverter))]
        public int DropMainFirst { get; set; } = 0;
        [JsonConverter(typeof(LenientIntJsonConverter))]
        public int DropMainLast { get; set; } = 0;
        
        // 详情页图片处理
        [JsonConverter(typeof(LenientIntJsonConverter))]
        public int DropDetailFirst { get; set; } = 0;
        [JsonConverter(typeof(LenientIntJsonConverter))]
        public int DropDetailLast { get; set; } = 0;
        
        // 商品设置
        public bool NoSevenDayReturn { get; set; } = false;
        public bool PriceTail99 { get; set; } = false;
        public string TitlePrefix { get; set; } = "";
        
        // 去重模式: shop=店铺内去重, global=全局去重
        public string DedupeMode { get; set; } = "shop";
        
        // 货源关键词过滤：含任一词即不上货
        public string FilterKeywords { get; set; } = "";
        
        // ==================== 动销独立设置 ====================
        // 默认售价 9.9 元
        public decimal MotionSalePrice { get; set; } = 9.9m;
        // 每单购入数量 1 件
        public int MotionQuantityPerOrder { get; set; } = 1;
        public int MotionIndependentItemCount { get; set; } = 20;
        // 动销卡住/繁忙时绕过加购直接下单。
        public bool MotionBypassCartWhenBusy { get; set; } = true;
        public string AlipayAccount { get; set; } = "";
        public string AlipayCookie { get; set; } = "";        // 支付宝 Cookie
        public bool MotionAutoPayment { get; set; } = false;   // 动销成功后自动支付
        public int MotionRestoreDelayMinutes { get; set; } = 0; // 动销成功后 N 分钟恢复库存；0=立即恢复
        public bool MotionRandomSku { get; set; } = false;     // 多 SKU 商品随机挑一个 SKU 下单
    }

    /// <summary>
    /// Holds state shared across threads. The debounce timers fire on thread-pool threads while
    /// save, flush and clear calls come from callers, so each pending snapshot has its own lock and
    /// each product file has its own write lock. The upload record is not held here: callers load
    /// it, pass the same dictionary to the query and mark methods, and the mark methods save it.
    /// </summary>
    public class UploadSettingsService
    {
        private readonly string _settingsFile;
        private readonly string _uploadedFile;
        /// <summary>
        /// Static, so backup throttling is shared by every instance in the process; keys are file
        /// paths compared case-insensitively.
        /// </summary>
        private static readonly Dictionary<string, DateTime> _lastBackupUtc = new(StringComparer.OrdinalIgnoreCase);
        private static readonly object _backupThrottleLock = new();

        private string _productsFile;
        public string ProductsFile => _productsFile;

        private string _douyinProductsFile;
        public string DouyinProductsFile => _douyinProductsFile;

        /// <summary>
        /// Blank paths are ignored, so the service always keeps a target file. A pending debounced
        /// snapshot is written to whichever path is set when the flush runs, not the path that was
        /// current at save time.
        /// </summary>
        public void SetActiveProductsFile(string path)
        {
            if (!string.IsNullOrWhiteSpace(path))
                _productsFile = path;
        }

        public void SetActiveDouyinProductsFile(string path)
        {
            if (!string.IsNullOrWhiteSpace(path))
                _douyinProductsFile = path;
        }

        public UploadSettings Settings { get; set; } = new UploadSettings();

        private readonly object _productsFileLock = new();
        private readonly object _uploadedFileLock = new();
        // 抖店货源列表文件拥有独立互斥。
        private readonly object _douyinProductsFileLock = new();
        // 两个节流 payload 槽独立：抖店批量保存不应清掉快手待写快照。
        private readonly object _douyinPendingLock = new();
        private readonly object _ksPendingLock = new();

        // 节流落盘：SaveProductList 高频调用时合并为一次整表写入。
        private List<ProductSaveData>? _pendingDouyinData;
        /// <summary>
        /// Both timers are created disarmed (infinite due time and period) and are armed only by a
        /// save; because the period stays infinite, each arming fires at most once.
        /// </summary>
        private readonly Timer _douyinSaveDebounce;
        private List<ProductSaveData>? _pendingKsData;
        private readonly Timer _ksSaveDebounce;

        // 默认路径跟当前登录账号走。
        public UploadSettingsService()
        {
            // Paths are read once from the current user context. The settings and upload-record
            // paths stay fixed for this instance, while the two product-list paths can later be
            // redirected by the SetActive methods.
            var ctx = UserDataService.Current;
            Directory.CreateDirectory(ctx.RootDir);
            _settingsFile = ctx.UploadSettingsFile;
            _uploadedFile = ctx.UploadedProductsFile;
            _productsFile = ctx.ProductListFile;
            _douyinProductsFile = ctx.DouyinProductListFile;

            // Exceptions in the callbacks are swallowed because a throw on a timer thread would be
            // unhandled; write failures are already logged inside WriteProductListAtomically.
            _douyinSaveDebounce = new Timer(_ =>
            {
                try { FlushDouyinProductListCore(); } catch { }
            }, null, Timeout.Infinite, Timeout.Infinite);
            _ksSaveDebounce = new Timer(_ =>
            {
                try { FlushProductListCore(); } catch { }
            }, null, Timeout.Infinite, Timeout.Infinite);
        }

        public void LoadSettings()
        {
            try
            {
                // When the file does not exist, Settings keeps its current value, which is the
                // defaults on a fresh instance.
                if (File.Exists(_settingsFile))
                {
                    var json = File.ReadAllText(_settingsFile);
                    // A file holding only null gives default settings. Any parse error also resets
                    // every setting to its default, and the file is set aside so that the next save
                    // of those defaults does not write over the user's settings and keys.
                    Settings = JsonSerializer.Deserialize<UploadSettings>(json) ?? new UploadSettings();
                }
            }
            catch (Exception ex)
            {
                QuarantineCorruptedFile(_settingsFile);
                LogService.Instance.Error($"[上货设置] 读取失败：{ex.Message}（原文件已改名留存，本次使用默认设置）");
                Settings = new UploadSettings();
            }
        }

        public void SaveSettings()
        {
            try
            {
                // Each call serializes the whole current Settings object with indentation.
                // Failures are only logged, so a caller cannot tell that a save did not happen.
                var json = JsonSerializer.Serialize(Settings, new JsonSerializerOptions { WriteIndented = true });
                // Atomic, so a failed write leaves the old file whole instead of a cut one.
                UserDataService.WriteAllTextAtomically(_settingsFile, json);
            }
            catch (Exception ex) { LogService.Instance.Error($"[上货设置] 保存失败：{ex.Message}"); }
        }

        // 上传记录：店铺名 -> { 货源ID -> 上传时间 }
        public Dictionary<string, Dictionary<string, string>> LoadUploadedRecord()
        {
            try
            {
                if (File.Exists(_uploadedFile))
                {
                    var json = File.ReadAllText(_uploadedFile);
                    // Outer keys are shop names and inner keys are product ids mapped to local
                    // timestamps. A file holding just null yields an empty record, and so does a
                    // missing file, without anything being quarantined.
                    return JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(json)
                           ?? new Dictionary<string, Dictionary<string, string>>();
                }
            }
            catch (Exception ex)
            {
                // The unreadable file is set aside, so the next mark cannot write the empty record
                // over the whole upload history.
                QuarantineCorruptedFile(_uploadedFile);
                LogService.Instance.Error($"[上货记录] 读取失败：{ex.Message}（原文件已改名留存，本次按无记录去重）");
            }
            return new Dictionary<string, Dictionary<string, string>>();
        }

        /// <summary>
        /// Writes the caller's whole dictionary every time; both mark methods call this right after
        /// changing it, so the file follows each mark.
        /// </summary>
        public void SaveUploadedRecord(Dictionary<string, Dictionary<string, string>> record)
        {
            try
            {
                var json = JsonSerializer.Serialize(record, new JsonSerializerOptions { WriteIndented = true });
                // Atomic, so a load never meets a half-written record.
                UserDataService.WriteAllTextAtomically(_uploadedFile, json);
            }
            catch (Exception ex) { LogService.Instance.Error($"[上货记录] 保存失败：{ex.Message}（本次上货未写入记录文件，下次保存会重试）"); }
        }

        /// <summary>
        /// Ids are trimmed, then compared case-insensitively against trimmed stored keys by
        /// ContainsProductId, so a stored " ab12" counts as uploaded for "AB12". A blank id is
        /// never treated as uploaded.
        /// </summary>
        public bool IsProductUploaded(string shopName, string productId, Dictionary<string, Dictionary<string, string>> record)
        {
            productId = NormalizeProductId(productId);
            if (string.IsNullOrWhiteSpace(productId)) return false;
            // Any DedupeMode other than exactly "global" (case-sensitive) uses the per-shop lookup
            // below, so "Global" behaves like "shop".
            if (Settings.DedupeMode == "global")
            {
                foreach (var shopRecord in record.Values)
                    if (ContainsProductId(shopRecord, productId)) return true;
                return false;
            }
            return record.ContainsKey(shopName) && ContainsProductId(record[shopName], productId);
        }

        public void MarkProductUploaded(string shopName, string productId, Dictionary<string, Dictionary<string, string>> record)
        {
            productId = NormalizeProductId(productId);
            if (string.IsNullOrWhiteSpace(productId)) return;
            if (!record.ContainsKey(shopName)) record[shopName] = new Dictionary<string, string>();
            // Stored as local time in yyyy-MM-dd HH:mm:ss; the date prefix is what the today-count
            // methods match on. Marking an id again overwrites its time.
            record[shopName][productId] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            SaveUploadedRecord(record);
        }

        public int MarkProductsUploaded(string shopName, IEnumerable<string> productIds,
            Dictionary<string, Dictionary<string, string>> record)
        {
            // Ids are trimmed, blanks are dropped and case-insensitive duplicates are merged,
            // keeping the first spelling. Example: [" a1", "A1", "", null] becomes ["a1"], one
            // timestamp is written and 1 is returned.
            var ids = productIds
                .Select(NormalizeProductId)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (ids.Count == 0) return 0;
            // A shop entry that is missing or was deserialized as null is replaced by an empty
            // dictionary before anything is written into it.
            if (!record.ContainsKey(shopName) || record[shopName] == null)
                record[shopName] = new Dictionary<string, string>();

            var shopRecord = record[shopName];
            var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            foreach (var id in ids) shopRecord[id] = now;
            // All ids share one timestamp and the record is saved once, rather than once per id as
            // repeated MarkProductUploaded calls would do.
            SaveUploadedRecord(record);
            return ids.Count;
        }

        private static string NormalizeProductId(string? productId) =>
            (productId ?? "").Trim();

        /// <summary>
        /// Scans every key instead of doing a dictionary lookup, so keys saved with surrounding
        /// spaces or different casing still match; the cost grows with the size of the shop's
        /// record.
        /// </summary>
        private static bool ContainsProductId(Dictionary<string, string>? shopRecord, string productId)
        {
            if (shopRecord == null || string.IsNullOrWhiteSpace(productId)) return false;
            return shopRecord.Keys.Any(k => string.Equals(NormalizeProductId(k), productId,
                StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Counts entries whose stored time starts with today's local date in yyyy-MM-dd form. This
        /// relies on the format written by the mark methods; entries in any other format are never
        /// counted.
        /// </summary>
        public int GetTodayUploadedCount(string shopName, Dictionary<string, Dictionary<string, string>> record)
        {
            if (!record.ContainsKey(shopName)) return 0;
            var today = DateTime.Now.ToString("yyyy-MM-dd");
            return record[shopName].Values.Count(v => v.StartsWith(today));
        }

        /// <summary>
        /// Returns an entry for every shop in the record, including shops with 0 uploads today.
        /// </summary>
        public Dictionary<string, int> GetAllShopTodayCount(Dictionary<string, Dictionary<string, string>> record)
        {
            var result = new Dictionary<string, int>();
            var today = DateTime.Now.ToString("yyyy-MM-dd");
            foreach (var kv in record)
                result[kv.Key] = kv.Value.Values.Count(v => v.StartsWith(today));
            return result;
        }

        /// <summary>
        /// Conversion through ToSaveData, including the CleanLegacyText pass on text fields,
        /// happens at call time, not when the timer writes.
        /// </summary>
        public void SaveProductList(List<Models.Product> products)
        {
            try
            {
                // 保存空队列时不覆盖 products.json，避免下一次启动丢失所有历史货源。
                if (products.Count == 0) return;
                var data = products.Select(ToSaveData).ToList();
                // 节流：只覆盖 pending 快照并重排 1s 计时器，连续调用合并为一次落盘；
                // 需要立即写入时调用 FlushProductList。
                lock (_ksPendingLock) { _pendingKsData = data; }
                // Because each call restarts the due time, saves arriving less than 1 s apart keep
                // postponing the write until they pause, and only the latest snapshot is written.
                _ksSaveDebounce.Change(1000, Timeout.Infinite);
            }
            catch { }
        }

        // 立即刷 pending，别让最后一次改动丢在 timer 里
        public void FlushProductList()
        {
            // Disarms the timer, then runs the write on the thread pool and waits at most 8000 ms.
            // If the wait times out, the write keeps running in the background and this method
            // returns anyway. A timer callback already in flight may run at the same time, but the
            // pending slot is taken under a lock, so only one of them writes the snapshot.
            try { _ksSaveDebounce.Change(Timeout.Infinite, Timeout.Infinite); } catch { }
            // 有界等待，避免锁被占死时卡住调用线程
            try { Task.Run(() => FlushProductListCore()).Wait(8000); } catch { }
        }

        private void FlushProductListCore()
        {
            List<ProductSaveData>? data;
            // Taking and clearing the slot inside one lock means each snapshot is written at most
            // once, even when the timer and a flush race.
            lock (_ksPendingLock) { data = _pendingKsData; _pendingKsData = null; }
            if (data == null) return;
            WriteProductListAtomically(_productsFile, _productsFileLock, data, "快手");
        }

        /// <summary>
        /// Loads with requireSourceFile left false, so rows are kept even when their source file
        /// has since vanished, as long as a path is recorded.
        /// </summary>
        public List<Models.Product> LoadProductList() => LoadProductListWithRecovery(_productsFile, "快手");

        private List<Models.Product> LoadProductListWithRecovery(string file, string label, bool requireSourceFile = false)
        {
            // Null here means the file is missing, unparseable or oversized. An existing file
            // holding [] parses to an empty non-null list and is returned as is, which keeps a
            // cleared list empty.
            var primary = TryParseProductList(file, requireSourceFile, out bool isOversized);
            if (primary != null)
                return primary;

            // 超过解析上限的快照是合法数据，只是暂不解析；不能把它当损坏文件处理。
            if (isOversized)
            {
                LogService.Instance.Warning($"[{label}货源列表] 快照超过 150MB，暂不加载（文件保留原样等待迁移/恢复，不会被覆盖）");
                return new List<Models.Product>();
            }

            // 主快照损坏或缺失：回退到 .tmp，再尝试最新备份。
            var candidates = new List<string>();
            var dir = Path.GetDirectoryName(file);
            if (!string.IsNullOrEmpty(dir))
            {
                try
                {
                    // The bad main file is renamed aside first, so the recovered copy can take its
                    // name while the bad bytes are kept.
                    if (File.Exists(file))
                        QuarantineCorruptedFile(file);
                    // Candidates are tried in order: the leftover .tmp from an interrupted write,
                    // then .bak_ copies, newest first by last write time.
                    if (File.Exists(file + ".tmp"))
                        candidates.Add(file + ".tmp");
                    // This pattern also matches the .bak_clear_ copies made when a list is
                    // cleared. Those are skipped, or a cleared list would come back.
                    candidates.AddRange(Directory.GetFiles(dir, Path.GetFileName(file) + ".bak_*")
                        .Where(f => !Path.GetFileName(f).Contains(".bak_clear_"))
                        .OrderByDescending(File.GetLastWriteTimeUtc));
                }
                catch { }
            }
            foreach (var candidate in candidates)
            {
                var recovered = TryParseProductList(candidate, requireSourceFile, out bool candidateOversized);
                // A candidate that cannot be parsed, is oversized, or has no valid rows after
                // filtering is passed over, so an empty backup never wins over an older full one.
                if (recovered == null || recovered.Count == 0)
                    continue;
                try
                {
                    // The candidate is copied to a side file and then moved over the main path, so
                    // the main file is either absent or complete. If this step fails, the
                    // recovered rows are still returned for this session.
                    var tmp = file + ".recover.tmp";
                    File.Copy(candidate, tmp, true);
                    File.Move(tmp, file, true);
                }
                catch { }
                LogService.Instance.Warning($"[{label}货源列表] 主快照缺失或损坏，已从备份 {Path.GetFileName(candidate)} 自动恢复 {recovered.Count} 条");
                return recovered;
            }
            // When there were no candidates at all, nothing is logged; in both cases an empty list
            // is returned.
            if (candidates.Count > 0)
                LogService.Instance.Error($"[{label}货源列表] 主快照损坏且 {candidates.Count} 个候选备份都无法解析，列表为空（坏文件均已留存）");
            return new List<Models.Product>();
        }

        /// <summary>
        /// Returns null for a missing file, a file over 150 MB (which also sets isOversized) or any
        /// read or parse error; otherwise it returns a cleaned list.
        /// </summary>
        private static List<Models.Product>? TryParseProductList(string file, bool requireSourceFile, out bool isOversized)
        {
            isOversized = false;
            // 150MB 解析上限抵御畸形文件/内存炸弹
            const long MaxListFileBytes = 150L * 1024 * 1024;
            try
            {
                if (!File.Exists(file))
                    return null;
                if (new FileInfo(file).Length > MaxListFileBytes)
                {
                    isOversized = true;
                    return null;
                }
                List<ProductSaveData>? data;
                using (var fs = File.OpenRead(file))
                    data = JsonSerializer.Deserialize<List<ProductSaveData>>(fs);
                data ??= new List<ProductSaveData>();
                // Each row is converted by ToProduct, filtered, then grouped by
                // GetPersistedProductKey case-insensitively, and the row with the highest
                // ProgressPercent is kept. Example: rows keyed "A1" at 0 and "a1" at 100 collapse
                // to the row at 100. On a tie the earlier row stays, because OrderByDescending is
                // stable.
                var stableList = data.Select(ToProduct)
                    .Where(p => IsValidPersistedProduct(p, requireSourceFile))
                    .GroupBy(GetPersistedProductKey, StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.OrderByDescending(p => p.ProgressPercent).First())
                    .ToList();
                // RowIndex is renumbered 1..n in the surviving order, so indexes are contiguous
                // after filtering and merging.
                for (var i = 0; i < stableList.Count; i++)
                    stableList[i].RowIndex = i + 1;
                return stableList;
            }
            catch
            {
                return null;
            }
        }

        // 解析失败但文件并未消失的场景：把坏文件改名为 .corrupt_<时间戳> 留存，绝不删除、不覆盖。
        private static void QuarantineCorruptedFile(string path)
        {
            try
            {
                if (!File.Exists(path))
                    return;
                // A failed rename, for example when the target name already exists, is ignored and
                // the file stays in place.
                File.Move(path, path + ".corrupt_" + DateTime.Now.ToString("yyyyMMdd_HHmmssfff"));
            }
            catch { }
        }

        /// <summary>
        /// Decides what survives a restart, based on the normalized status. Example: a saved "上传中"
        /// row at progress 60 comes back as 待上货 at 0 with no TargetShop and its selection kept. A
        /// "失败" row keeps its status, progress, TargetShop and selection. A "成功" row keeps its
        /// status, progress and TargetShop but loses its selection.
        /// </summary>
        private static Models.Product ToProduct(ProductSaveData d)
        {
            var normalizedStatus = NormalizeStatus(d.Status);
            var isFinal = IsFinalStatus(normalizedStatus);
            var restorableQueued = !isFinal || IsRetryableFinalStatus(normalizedStatus);
            return new Models.Product
            {
                RowIndex = d.RowIndex,
                SourceId = d.SourceId,
                ProductId = d.ProductId,
                ArticleNo = d.ArticleNo,
                Title = d.Title,
                Price = d.Price,
                PriceLow = d.PriceLow,
                PriceHigh = d.PriceHigh,
                PromotionPrice = d.PromotionPrice,
                Stock = d.Stock,
                Images = d.Images,
                DetailImages = d.DetailImages,
                SkusJson = d.SkusJson,
                FilePath = d.FilePath,
                SourceLabel = string.IsNullOrWhiteSpace(d.SourceLabel) ? "普通货源" : d.SourceLabel,
                SourceUrl = d.SourceUrl ?? "",
                // 成功/已跳过等终态不带着旧 IsSelected 恢复，只有未完成或可重试的商品保留勾选。
                IsSelected = restorableQueued && d.IsSelected,
                TargetShop = isFinal ? d.TargetShop : "",
                JstSpuId = d.JstSpuId,
                XhsProductId = d.XhsProductId,
                Status = isFinal ? normalizedStatus : "待上货",
                ProgressPercent = isFinal ? d.ProgressPercent : 0,
                ErrorMessage = CleanLegacyText(d.ErrorMessage, ""),
                UploadDuration = CleanLegacyText(d.UploadDuration, ""),
                ProgressText = isFinal ? CleanLegacyText(d.ProgressText, "") : "",
                BrandCheckResult = CleanLegacyText(d.BrandCheckResult, "")
            };
        }

        /// <summary>
        /// Every load in this class passes requireSourceFile as false, so the File.Exists check is
        /// skipped there and only a blank path rejects a row.
        /// </summary>
        private static bool IsValidPersistedProduct(Models.Product product, bool requireSourceFile = true)
        {
            // 只清理明显不是商品的坏快照行。
            if (string.IsNullOrWhiteSpace(product.Title) || product.Price <= 0) return false;

            // 没有源文件路径的行跳过；要求源文件时，源文件已不存在的行也跳过。
            if (string.IsNullOrWhiteSpace(product.FilePath)
                || (requireSourceFile && !File.Exists(product.FilePath))) return false;
            return true;
        }

        /// <summary>
        /// The dedup key falls back from ArticleNo to ProductId to SourceId to FilePath, each
        /// trimmed. FilePath is non-blank here because IsValidPersistedProduct filtered earlier.
        /// Example: a row with a blank ArticleNo and ProductId " 88 " is keyed on "88".
        /// </summary>
        private static string GetPersistedProductKey(Models.Product product) =>
            !string.IsNullOrWhiteSpace(product.ArticleNo) ? product.ArticleNo.Trim() :
            !string.IsNullOrWhiteSpace(product.ProductId) ? product.ProductId.Trim() :
            !string.IsNullOrWhiteSpace(product.SourceId) ? product.SourceId.Trim() :
            product.FilePath.Trim();

        /// <summary>
        /// Maps free-form saved statuses onto 待上货, 成功, 失败, 已跳过 or 已取消 by substring, in the order
        /// shown, so the first matching group wins. For example, "跳过失败" becomes 失败, because the
        /// failure group is tested before the skip group. Each group also matches its other listed
        /// strings. Any other text is returned trimmed unless LooksGarbled flags it.
        /// </summary>
        private static string NormalizeStatus(string? status)
        {
            status = (status ?? "").Trim();
            if (string.IsNullOrWhiteSpace(status)) return "待上货";
            if (ContainsAny(status, "成功", "已完成", "鎴愬姛", "閹存劕濮"))
                return "成功";
            if (ContainsAny(status, "失败", "错误", "澶辫触", "婢惰精瑙"))
                return "失败";
            if (ContainsAny(status, "上传中", "处理中", "等待中", "待上传", "待上货", "涓婁紶", "娑撳﹣绱", "绛夊緟"))
                return "待上货";
            if (ContainsAny(status, "跳过", "去重", "璺宠繃", "鐠哄疇绻", "鍘婚噸"))
                return "已跳过";
            if (ContainsAny(status, "取消", "已取消"))
                return "已取消";
            if (LooksGarbled(status))
                return "待上货";
            return status;
        }

        /// <summary>
        /// A status counts as final only if it contains one of these four words. Any other text
        /// that NormalizeStatus passed through is treated as unfinished and reset to 待上货 by
        /// ToProduct.
        /// </summary>
        private static bool IsFinalStatus(string status) =>
            ContainsAny(status, "成功", "失败", "已跳过", "已取消");

        /// <summary>
        /// Failed and cancelled rows are final but keep their selection on reload.
        /// </summary>
        private static bool IsRetryableFinalStatus(string status) =>
            ContainsAny(status, "失败", "已取消");

        /// <summary>
        /// Keeps readable text and replaces text flagged by LooksGarbled with the fallback. The
        /// keyword checks run first, so text containing any listed keyword is kept even if it also
        /// has a flagged character. A brand-check rejection is rewritten to one fixed text:
        /// "品牌检测未通过：xx" becomes "品牌检测未通过，已跳过".
        /// </summary>
        private static string CleanLegacyText(string? text, string fallback)
        {
            text = (text ?? "").Trim();
            if (string.IsNullOrWhiteSpace(text)) return fallback;
            // None of the rejection forms contains 品牌检测通过 as a substring, so a pass message is
            // never rewritten by the next check.
            if (ContainsAny(text, "品牌检测通过")) return text;
            if (ContainsAny(text, "品牌检测未通过", "品牌检测不通过")) return "品牌检测未通过，已跳过";
            if (ContainsAny(text, "品牌", "检测", "上传", "进度", "图片", "成功", "失败", "错误", "跳过"))
                return text;
            if (!LooksGarbled(text)) return text;
            return fallback;
        }

        /// <summary>
        /// Ordinal substring test; empty search strings are skipped because Contains("") is always
        /// true.
        /// </summary>
        private static bool ContainsAny(string text, params string[] values)
        {
            foreach (var value in values)
            {
                if (!string.IsNullOrEmpty(value) && text.Contains(value, StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// True when the text contains any one of the listed characters, so a single such character
        /// in otherwise readable text is enough; callers use it only after their keyword checks.
        /// </summary>
        private static bool LooksGarbled(string text)
        {
            return ContainsAny(text, "锟", "�", "鎴", "澶", "涓", "璺", "鍘", "绛", "鏈", "榛", "閰", "鍙", "婢", "娑", "鐠", "閹", "脳");
        }

        public void ClearProductList()
        {
            try { _ksSaveDebounce.Change(Timeout.Infinite, Timeout.Infinite); } catch { }
            // The timer is stopped and the pending snapshot dropped before emptying, so a save
            // queued earlier cannot refill the file from that snapshot.
            lock (_ksPendingLock) { _pendingKsData = null; }
            try
            {
                // Held from the check on: a flush already writing finishes first, and cannot create
                // the file again after this check found none.
                lock (_productsFileLock)
                {
                    // Nothing is written when the file is absent, so clearing never creates a list
                    // file.
                    if (File.Exists(_productsFile))
                    {
                        var dir = Path.GetDirectoryName(_productsFile)!;
                        // The pre-clear copy uses .bak_clear_ so recovery skips it, and the 5
                        // newest such copies are kept. The name also matches the .bak_* pattern
                        // used after later writes, so these copies count toward that limit of 10
                        // as well.
                        File.Copy(_productsFile, _productsFile + ".bak_clear_" + DateTime.Now.ToString("yyyyMMdd_HHmmssfff"));
                        CleanupRollingBackups(dir, Path.GetFileName(_productsFile) + ".bak_clear_*", 5);
                        // An empty list is written rather than the file deleted: a missing file is
                        // recovered from the .bak_* copies on the next load.
                        UserDataService.WriteAllTextAtomically(_productsFile, "[]");
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Same debounce scheme as SaveProductList with its own slot, lock and timer and an 800 ms
        /// delay; an empty list is ignored, so the file is never replaced with nothing.
        /// </summary>
        public void SaveDouyinProductList(List<Models.Product> products)
        {
            try
            {
                if (products.Count == 0) return;
                var data = products.Select(ToSaveData).ToList();
                // 同快手：批量保存节流
                lock (_douyinPendingLock) { _pendingDouyinData = data; }
                _douyinSaveDebounce.Change(800, Timeout.Infinite);
            }
            catch { }
        }

        public void FlushDouyinProductList()
        {
            try { _douyinSaveDebounce.Change(Timeout.Infinite, Timeout.Infinite); } catch { }
            // Unlike FlushProductList, this writes on the calling thread and waits for the file
            // lock with no time limit.
            try { FlushDouyinProductListCore(); } catch { }
        }

        private void FlushDouyinProductListCore()
        {
            List<ProductSaveData>? data;
            lock (_douyinPendingLock) { data = _pendingDouyinData; _pendingDouyinData = null; }
            if (data == null) return;
            WriteProductListAtomically(_douyinProductsFile, _douyinProductsFileLock, data, "抖店");
        }

        public List<Models.Product> LoadDouyinProductList() => LoadProductListWithRecovery(_douyinProductsFile, "抖店");

        /// <summary>
        /// Does for this list what ClearProductList does for the first: disarms the timer, drops
        /// the pending snapshot, then under the file lock makes a .bak_clear_ copy, keeps 5 of them
        /// and writes "[]".
        /// </summary>
        public void ClearDouyinProductList()
        {
            try { _douyinSaveDebounce.Change(Timeout.Infinite, Timeout.Infinite); } catch { }
            lock (_douyinPendingLock) { _pendingDouyinData = null; }
            try
            {
                // Held from the check on: a flush already writing finishes first, and cannot create
                // the file again after this check found none.
                lock (_douyinProductsFileLock)
                {
                    if (File.Exists(_douyinProductsFile))
                    {
                        var dir = Path.GetDirectoryName(_douyinProductsFile)!;
                        File.Copy(_douyinProductsFile, _douyinProductsFile + ".bak_clear_" + DateTime.Now.ToString("yyyyMMdd_HHmmssfff"));
                        CleanupRollingBackups(dir, Path.GetFileName(_douyinProductsFile) + ".bak_clear_*", 5);
                        UserDataService.WriteAllTextAtomically(_douyinProductsFile, "[]");
                    }
                }
            }
            catch { }
        }

        // 先写同目录 .tmp，再按需备份旧文件，最后原子替换目标文件。
        private static void WriteProductListAtomically(string file, object fileLock, List<ProductSaveData> data, string label, int keep = 10)
        {
            // The .tmp write, backup and swap all run under fileLock, so a clear or another flush
            // of the same file never sees a half-finished swap; only directory creation happens
            // outside it. Example: two flushes 30 s apart leave one .bak_ copy, because
            // ShouldBackupNow skips the second.
            var dir = Path.GetDirectoryName(file);
            try
            {
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);
                lock (fileLock)
                {
                    var tmp = file + ".tmp";
                    // File.Create truncates any leftover .tmp, so a stale one from an interrupted
                    // run is replaced.
                    using (var fs = File.Create(tmp))
                        JsonSerializer.Serialize(fs, data, new JsonSerializerOptions { WriteIndented = false });
                    try
                    {
                        // 节流：频繁保存时不为每次写入都留 .bak_时间戳 副本
                        if (File.Exists(file) && !string.IsNullOrEmpty(dir) && ShouldBackupNow(file))
                        {
                            // Backup failures are swallowed, so they never block the write itself.
                            File.Copy(file, file + ".bak_" + DateTime.Now.ToString("yyyyMMdd_HHmmssfff"));
                            CleanupRollingBackups(dir, Path.GetFileName(file) + ".bak_*", keep); // 只保留最近 keep 个
                        }
                    }
                    catch { }
                    // The target is replaced only after the new content is fully in .tmp. If every
                    // attempt fails, the exception reaches the catch below, the old file stays and
                    // .tmp is deleted.
                    AtomicMove(tmp, file);
                }
            }
            catch (Exception ex)
            {
                LogService.Instance.Warning($"[{label}货源列表] 落盘失败：{ex.Message}（数据仍在内存，下次保存会重试）");
                // Deleting .tmp keeps a partial file from being taken as a recovery candidate on
                // the next load.
                try { File.Delete(file + ".tmp"); } catch { }
            }
        }

        private static void AtomicMove(string tmp, string target)
        {
            const int maxRetries = 2;
            // Tries up to three times: attempts 0 and 1 sleep 200 ms after failing, and on attempt
            // 2 the filter is false, so the exception propagates to the caller.
            for (int i = 0; ; i++)
            {
                try { File.Move(tmp, target, overwrite: true); return; }
                catch when (i < maxRetries) { Thread.Sleep(200); }
            }
        }

        /// <summary>
        /// Keeps the newest keep matches by last write time and deletes the rest. Example: keep 5
        /// with 7 matches deletes the 2 oldest. Per-file delete failures are ignored, so one locked
        /// file does not stop the others.
        /// </summary>
        private static void CleanupRollingBackups(string dir, string pattern, int keep)
        {
            try
            {
                foreach (var old in Directory.GetFiles(dir, pattern)
                    .OrderByDescending(File.GetLastWriteTimeUtc).Skip(keep).ToList())
                {
                    try { File.Delete(old); } catch { }
                }
            }
            catch { }
        }

        // 备份节流：同一文件距上次备份 <60s 则跳过（写本身照常必做）
        private static bool ShouldBackupNow(string file)
        {
            // Example: writes at 0 s and 59 s give one copy, and a write at 61 s copies again. The
            // stamp is set before the caller copies, so a copy that then fails still starts a new
            // 60 s window.
            lock (_backupThrottleLock)
            {
                if (_lastBackupUtc.TryGetValue(file, out var last))
                {
                    if ((DateTime.UtcNow - last).TotalSeconds < 60) return false;
                }
                _lastBackupUtc[file] = DateTime.UtcNow;
                return true;
            }
        }

        /// <summary>
        /// Maps fields one for one like ToProduct but also runs text through CleanLegacyText on the
        /// way out; a blank Status is saved as 待上货 and a null SourceUrl as empty.
        /// </summary>
        private static ProductSaveData ToSaveData(Models.Product p) => new()
        {
            RowIndex = p.RowIndex,
            SourceId = p.SourceId,
            ProductId = p.ProductId,
            ArticleNo = p.ArticleNo,
            Title = p.Title,
            Price = p.Price,
            PriceLow = p.PriceLow,
            PriceHigh = p.PriceHigh,
            PromotionPrice = p.PromotionPrice,
            Stock = p.Stock,
            Images = p.Images,
            DetailImages = p.DetailImages,
            SkusJson = p.SkusJson,
            FilePath = p.FilePath,
            SourceLabel = p.SourceLabel,
            SourceUrl = p.SourceUrl ?? "",
            IsSelected = p.IsSelected,
            TargetShop = p.TargetShop,
            JstSpuId = p.JstSpuId,
            XhsProductId = p.XhsProductId,
            Status = CleanLegacyText(p.Status, "待上货"),
            ProgressPercent = p.ProgressPercent,
            ErrorMessage = CleanLegacyText(p.ErrorMessage, ""),
            UploadDuration = CleanLegacyText(p.UploadDuration, ""),
            ProgressText = CleanLegacyText(p.ProgressText, ""),
            BrandCheckResult = CleanLegacyText(p.BrandCheckResult, "")
        };
    }
}
