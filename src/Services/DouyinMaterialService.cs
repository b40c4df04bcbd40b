/*
 * Scans a shop's material space and cleans it in two separate calls. ScanAsync reads the capacity,
 * pages through the image addresses that products use and then through every material, and
 * Classify marks unused copies of one md5 as duplicates and the other unused images as orphans.
 * The result and the full candidate list go into a report file. ApplyAsync reads that report back
 * and filters it with the same Eligible rule, sends the ids in batches to the recycle endpoint,
 * drops the moved ids and rewrites the report; it can also empty the recycle bin instead. Every
 * site call goes through GetAsync or PostAsync, which turn a refused answer into SiteException;
 * both public methods catch that and network errors into LastError.
 */
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace KuaishouUploader.Services;

/// <summary>
/// Cleans a Douyin shop's material space (素材空间) through the shop site with the shop's cookie
/// file: finds the images no product uses and the copies of one image, keeps the scan as a report
/// file beside the cookie file, moves the eligible images to the recycle bin and empties the bin.
/// </summary>
public class DouyinMaterialService
{
    /// <summary>
    /// Relative paths; each is passed to SiteUrl together with the cookie path to form the request
    /// address.
    /// </summary>
    private const string CapacityPath = "/api/material/capacity";
    private const string ListPath = "/api/material/list";
    private const string ProductImagesPath = "/api/material/productImages";
    private const string RecyclePath = "/api/material/recycle";
    private const string PurgePath = "/api/material/recycleBin/clear";
    /// <summary>
    /// Items requested per page; PageAsync also stops on any page shorter than this.
    /// </summary>
    private const int PageSize = 100;
    /// <summary>
    /// Ids per recycle request: 120 targets go out as 50, 50 and 20.
    /// </summary>
    private const int RecycleBatch = 50;
    /// <summary>
    /// Upper bound on pages read per list, which at 100 per page caps a list at 200,000 items.
    /// </summary>
    private const int PageCap = 2000;
    /// <summary>
    /// Stored on each candidate and compared as exact strings by Recount and Eligible, so changing
    /// one leaves candidates in older report files unmatched.
    /// </summary>
    private const string OrphanReason = "无引用";
    private const string DuplicateReason = "重复";

    /// <summary>
    /// Both events fire synchronously from inside a scan or apply; with no subscriber, Log and
    /// Progress do nothing.
    /// </summary>
    public event Action<string>? LogMessage;
    public event Action<double, string>? ProgressChanged;

    /// <summary>
    /// Cleared at the start of each ScanAsync and ApplyAsync call and set when either one fails.
    /// </summary>
    public string LastError { get; private set; } = "";

    /// <summary>"A.storage.json" → "A.material_report.json" in the same folder.</summary>
    public static string ReportPathFor(string cookiePath)
    {
        // A cookie path with no folder part gives an empty dir, so the report is placed in the
        // same relative location.
        var dir = Path.GetDirectoryName(cookiePath) ?? "";
        var name = Path.GetFileName(cookiePath);
        const string suffix = ".storage.json";
        // The full ".storage.json" suffix is stripped; any other name, such as "B.txt", loses only
        // its last extension and gives "B.material_report.json".
        name = name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase) ? name[..^suffix.Length] : Path.GetFileNameWithoutExtension(name);
        return Path.Combine(dir, name + ".material_report.json");
    }

    /// <summary>
    /// Null when the report file is missing or cannot be read or parsed.
    /// </summary>
    public MaterialScanResult? LoadReport(string reportPath) => ReadReport(reportPath)?.Result;

    /// <summary>
    /// Without refresh a saved report's candidates are filtered again for the new scope and age
    /// (no requests); with refresh, or with no report, the space is read from the site.
    /// </summary>
    public async Task<MaterialScanResult?> ScanAsync(string cookiePath, string only, int minAgeDays, bool refresh, CancellationToken ct)
    {
        LastError = "";
        var reportPath = ReportPathFor(cookiePath);
        // Refresh skips any saved report, so the site is read even when a report exists.
        var saved = refresh ? null : ReadReport(reportPath);
        if (saved != null)
        {
            Log($"沿用上次扫描的素材清单（{saved.Candidates.Count} 个候选）；勾选「重新拉取」可重新读取。");
            // Reusing a report still recomputes ages and the eligible subset against the current
            // time, and rewrites the file so that the new selection is kept.
            Select(saved, only, minAgeDays);
            WriteReport(reportPath, saved);
            return saved.Result;
        }

        try
        {
            // The client carries the cookies from the file and is disposed when the scan ends or
            // throws.
            using var client = PlatformHttp.CreateClient(cookiePath);
            Progress(2, "读取素材空间容量…");
            var cap = await GetAsync(client, cookiePath, CapacityPath, "", ct);
            // A capacity answer without a data object lets the scan go on with zero sizes.
            var capData = cap["data"] as JObject ?? new JObject();

            // Images that products use, by address; those are never offered for cleanup.
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Product images fill 2–30% of the progress bar and materials 30–90%; the product
            // list's total becomes the product count.
            var products = await PageAsync(client, cookiePath, ProductImagesPath, 2, 30, "读取商品图片", ct, p =>
            {
                // Addresses are stored in Key form, so the lookups in Classify compare forms
                // without scheme and parameters.
                foreach (var u in p["images"]?.Values<string>() ?? Enumerable.Empty<string>()) used.Add(Key(u));
            });
            var materials = new List<JObject>();
            await PageAsync(client, cookiePath, ListPath, 30, 90, "读取素材", ct, materials.Add);

            // Classification needs the complete used set, so it runs only after both lists have
            // been read.
            var report = Classify(materials, used);
            var r = report.Result;
            r.Products = products;
            // Sizes come in bytes: a used_size of 1610612736 gives 1.5 GB.
            r.UsedGb = ((double?)capData["used_size"] ?? 0) / (1024.0 * 1024 * 1024);
            r.LimitGb = ((double?)capData["total_size"] ?? 0) / (1024.0 * 1024 * 1024);
            // Falls back to the number of materials read when the capacity answer has no count.
            r.MaterialNum = (int?)capData["material_num"] ?? materials.Count;
            r.ReportPath = reportPath;
            // Select fills Items and the eligible totals, so it must follow Classify and come
            // before WriteReport.
            Select(report, only, minAgeDays);
            WriteReport(reportPath, report);
            Progress(100, $"扫描完成：无引用 {r.Orphan} 条，重复 {r.Duplicate} 条，可清理 {r.Eligible} 条");
            Log($"扫描 {r.Scanned} 条素材（商品 {r.Products} 个）：无引用 {r.Orphan}，重复 {r.Duplicate}，可清理 {r.Eligible}（{r.EligibleMb:N0} MB）");
            return r;
        }
        catch (SiteException ex)
        {
            LastError = ex.Message;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // A cancelled token is reported as cancellation; any other TaskCanceledException, such
            // as a client timeout, is shown as a network error.
            LastError = ct.IsCancellationRequested ? "已取消" : "网络错误: " + ex.Message;
        }
        return null;
    }

    /// <summary>
    /// "recycle" moves the report's candidates within scope and age (at most limit, 0 = all) to the
    /// recycle bin; "purge-bin" empties the bin. True when nothing failed.
    /// </summary>
    public async Task<bool> ApplyAsync(string cookiePath, string action, string only, int minAgeDays, int limit, CancellationToken ct)
    {
        LastError = "";
        try
        {
            using var client = PlatformHttp.CreateClient(cookiePath);
            // Emptying the bin needs no report, so it is handled before the report is read.
            if (action == "purge-bin")
            {
                Progress(50, "彻底删除回收站…");
                var answer = await PostAsync(client, cookiePath, PurgePath, new JObject(), ct);
                // The deleted count is read from data.deleted and is 0 when absent.
                Log($"回收站已清空（{(int?)answer["data"]?["deleted"] ?? 0} 条）。");
                Progress(100, "回收站已清空");
                return true;
            }
            if (action != "recycle")
            {
                LastError = "未知操作: " + action;
                return false;
            }

            var reportPath = ReportPathFor(cookiePath);
            // Recycling works only from a saved report and nothing is rescanned, so the ids are
            // those of the last scan.
            var report = ReadReport(reportPath);
            if (report == null)
            {
                LastError = "没有扫描报告，请先「开始扫描」";
                return false;
            }
            // The same filter as the scan's selection, evaluated against the current time, so a
            // candidate can cross the age threshold between scan and apply.
            var targets = Eligible(report.Candidates, only, minAgeDays).ToList();
            // limit keeps the first N in report order; 0 or less keeps all.
            if (limit > 0) targets = targets.Take(limit).ToList();
            var moved = new HashSet<string>();
            var failures = new List<string>();
            var batches = targets.Chunk(RecycleBatch).ToList();
            for (var i = 0; i < batches.Count; i++)
            {
                // Checked before each batch; a request already in flight is cancelled through ct
                // instead.
                ct.ThrowIfCancellationRequested();
                // Reported before each batch: with 3 batches it shows 0, 33.3 and 66.7, then 100
                // once the loop ends.
                Progress(100.0 * i / batches.Count, $"移入回收站 {i + 1}/{batches.Count} 批");
                var ids = batches[i].Select(t => t.MaterialId).ToList();
                var answer = await PostAsync(client, cookiePath, RecyclePath, new JObject { ["material_ids"] = new JArray(ids) }, ct);
                // The answer lists only the failed ids with their messages; every sent id that is
                // not listed counts as moved.
                var failed = (answer["data"]?["failed"] as JArray ?? new JArray()).OfType<JObject>()
                    .ToDictionary(f => f["material_id"]?.ToString() ?? "", f => (string?)f["msg"] ?? "失败");
                foreach (var id in ids)
                {
                    if (failed.TryGetValue(id, out var msg)) failures.Add($"{id}: {msg}");
                    else moved.Add(id);
                }
            }

            // Moved images leave the report, so a later run never sends them again.
            report.Candidates.RemoveAll(c => moved.Contains(c.MaterialId));
            // Recomputes only the orphan and duplicate figures for the trimmed list; Scanned and
            // the scan-time totals stay as they were.
            Recount(report);
            Select(report, only, minAgeDays);
            // The report is rewritten only after all batches; an exception before this point
            // leaves the file with its earlier candidates.
            WriteReport(reportPath, report);
            Log($"移入回收站 {moved.Count} 条，失败 {failures.Count} 条。");
            Progress(100, "清理完成");
            if (failures.Count == 0) return true;
            // With 7 failures, LastError joins the first 5 and adds a suffix with the total of 7.
            LastError = string.Join("；", failures.Take(5)) + (failures.Count > 5 ? $" 等 {failures.Count} 条" : "");
            return false;
        }
        catch (SiteException ex)
        {
            LastError = ex.Message;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
        {
            // OperationCanceledException also covers ThrowIfCancellationRequested between batches.
            LastError = ct.IsCancellationRequested ? "已取消" : "网络错误: " + ex.Message;
        }
        return false;
    }

    /// <summary>
    /// Copies of one image (same md5) keep the one a product uses, else the oldest; the other
    /// unused copies are duplicates. Every other unused image is an orphan.
    /// </summary>
    private static ReportFile Classify(List<JObject> materials, HashSet<string> used)
    {
        // Materials without an id are dropped, and a missing size or create time becomes 0; a size
        // of 5242880 bytes gives 5 MB.
        var all = materials.Select(m => new MaterialCleanItem
        {
            MaterialId = m["material_id"]?.ToString() ?? "",
            Url = (string?)m["url"] ?? "",
            Md5 = (string?)m["md5"] ?? "",
            SizeMb = ((double?)m["size"] ?? 0) / (1024.0 * 1024),
            CreateStamp = (long?)m["create_time"] ?? 0
        }).Where(m => m.MaterialId.Length > 0).ToList();
        // A zero stamp leaves CreateTime empty; other stamps are shown in local time to the
        // minute.
        foreach (var m in all)
            m.CreateTime = m.CreateStamp > 0 ? DateTimeOffset.FromUnixTimeSeconds(m.CreateStamp).LocalDateTime.ToString("yyyy-MM-dd HH:mm") : "";

        var candidates = new List<MaterialCleanItem>();
        // Only md5 values shared by two or more items form groups; items with an empty md5 can
        // only become orphans.
        foreach (var group in all.Where(m => m.Md5.Length > 0).GroupBy(m => m.Md5).Where(g => g.Count() > 1))
        {
            // For copies with stamps 100, 200 and 300, the 300 copy is kept if a product uses it;
            // if no product uses any copy, the 100 copy is kept.
            var keep = group.FirstOrDefault(m => used.Contains(Key(m.Url))) ?? group.OrderBy(m => m.CreateStamp).First();
            // Used copies other than the keeper are skipped as well, so an image that a product
            // uses is never a candidate.
            foreach (var m in group.Where(m => m != keep && !used.Contains(Key(m.Url))))
            {
                m.Reason = DuplicateReason;
                candidates.Add(m);
            }
        }
        // Items not marked duplicate and not used become orphans, which includes the kept copy of
        // a group that no product uses.
        foreach (var m in all.Where(m => m.Reason.Length == 0 && !used.Contains(Key(m.Url))))
        {
            m.Reason = OrphanReason;
            candidates.Add(m);
        }

        var report = new ReportFile { Candidates = candidates };
        report.Result.Scanned = all.Count;
        report.Result.TotalSizeMb = all.Sum(m => m.SizeMb);
        // Counts distinct md5 values, with the material id standing in for an item that has no
        // md5.
        report.Result.UniqueImages = all.Select(m => m.Md5.Length > 0 ? m.Md5 : m.MaterialId).Distinct().Count();
        Recount(report);
        return report;
    }

    private static void Recount(ReportFile report)
    {
        var r = report.Result;
        r.Orphan = report.Candidates.Count(c => c.Reason == OrphanReason);
        r.OrphanMb = report.Candidates.Where(c => c.Reason == OrphanReason).Sum(c => c.SizeMb);
        r.Duplicate = report.Candidates.Count(c => c.Reason == DuplicateReason);
        r.DuplicateMb = report.Candidates.Where(c => c.Reason == DuplicateReason).Sum(c => c.SizeMb);
    }

    private static void Select(ReportFile report, string only, int minAgeDays)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Age truncates to whole days: 10.9 days gives 10, and a zero stamp gives 0.
        foreach (var c in report.Candidates) c.AgeDays = c.CreateStamp > 0 ? (int)((now - c.CreateStamp) / 86400) : 0;
        var items = Eligible(report.Candidates, only, minAgeDays).ToList();
        // Items holds the eligible subset for display, while Candidates keeps everything so that a
        // later filter can widen the selection again.
        report.Result.Items = items;
        report.Result.Eligible = items.Count;
        report.Result.EligibleMb = items.Sum(i => i.SizeMb);
    }

    private static IEnumerable<MaterialCleanItem> Eligible(IEnumerable<MaterialCleanItem> candidates, string only, int minAgeDays)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // "orphan" or "duplicate" narrows by reason, and any other value keeps both. With
        // minAgeDays 7, an item needs a stamp and at least 604800 seconds of age, so a zero stamp
        // is excluded whenever an age is set.
        return candidates.Where(c =>
            (only == "orphan" ? c.Reason == OrphanReason : only == "duplicate" ? c.Reason == DuplicateReason : true)
            && (minAgeDays <= 0 || (c.CreateStamp > 0 && now - c.CreateStamp >= minAgeDays * 86400L)));
    }

    /// <summary>Addresses differ in scheme and size parameters between a product and its material.</summary>
    private static string Key(string? url)
    {
        var u = (url ?? "").Trim();
        var q = u.IndexOfAny(new[] { '?', '~' });
        if (q >= 0) u = u[..q];
        var s = u.IndexOf("://", StringComparison.Ordinal);
        return s >= 0 ? u[(s + 3)..] : u;
    }

    /// <summary>Reads every page of a list; returns the site's total.</summary>
    private async Task<int> PageAsync(HttpClient client, string cookiePath, string path, double from, double to, string stage, CancellationToken ct, Action<JObject> each)
    {
        var read = 0;
        var total = 0;
        for (var page = 0; page < PageCap; page++)
        {
            ct.ThrowIfCancellationRequested();
            var answer = await GetAsync(client, cookiePath, path, $"page={page}&pageSize={PageSize}", ct);
            // total is read again from each page, and the last value read is returned.
            total = (int?)answer["total"] ?? 0;
            var items = (answer["data"] as JArray ?? new JArray()).OfType<JObject>().ToList();
            foreach (var it in items) each(it);
            read += items.Count;
            // Maps read/total onto from..to: 100 of 250 between 30 and 90 gives 54, and a zero
            // total jumps to the end of the range.
            Progress(from + (to - from) * (total > 0 ? Math.Min(1.0, (double)read / total) : 1.0), $"{stage} {read}/{total}");
            // A zero or missing total ends the loop after the first page, because read is then
            // already at least total.
            if (items.Count < PageSize || read >= total) break;
        }
        return total;
    }

    private static async Task<JObject> GetAsync(HttpClient client, string cookiePath, string path, string query, CancellationToken ct)
    {
        var answer = await PlatformHttp.GetJsonAsync(client, DouyinFreightTemplateService.SiteUrl(path, cookiePath, query), ct);
        // A refused answer becomes a SiteException carrying the site's message, which the public
        // methods turn into LastError.
        if (!DouyinFreightTemplateService.IsOk(answer)) throw new SiteException(DouyinFreightTemplateService.ErrorOf(answer, "素材空间接口失败"));
        return answer;
    }

    private static async Task<JObject> PostAsync(HttpClient client, string cookiePath, string path, JObject body, CancellationToken ct)
    {
        var answer = await PlatformHttp.PostJsonAsync(client, DouyinFreightTemplateService.SiteUrl(path, cookiePath, ""), body, ct);
        if (!DouyinFreightTemplateService.IsOk(answer)) throw new SiteException(DouyinFreightTemplateService.ErrorOf(answer, "素材空间接口失败"));
        return answer;
    }

    private static ReportFile? ReadReport(string path)
    {
        try
        {
            // A missing, unreadable or malformed file means no report, so the caller scans again
            // or reports that none exists.
            if (!File.Exists(path)) return null;
            var report = JsonConvert.DeserializeObject<ReportFile>(File.ReadAllText(path));
            // The stored ReportPath is replaced by the path actually read, so a moved file still
            // points at itself.
            if (report != null) report.Result.ReportPath = path;
            return report;
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            return null;
        }
    }

    private static void WriteReport(string path, ReportFile report)
    {
        report.Result.ReportPath = path;
        // Set only while still default, so refiltering or recycling keeps the original scan time;
        // a fresh scan builds a new report and gets the current time.
        report.ScannedAt = report.ScannedAt == default ? DateTime.Now : report.ScannedAt;
        UserDataService.WriteAllTextAtomically(path, JsonConvert.SerializeObject(report, Formatting.Indented));
    }

    private void Log(string line) => LogMessage?.Invoke(line);
    /// <summary>
    /// Percentages are clamped to 0–100 before subscribers see them.
    /// </summary>
    private void Progress(double pct, string msg) => ProgressChanged?.Invoke(Math.Clamp(pct, 0, 100), msg);

    /// <summary>The scan as shown, plus every candidate, so a later run can filter again or recycle.</summary>
    private sealed class ReportFile
    {
        public DateTime ScannedAt { get; set; }
        public MaterialScanResult Result { get; set; } = new();
        public List<MaterialCleanItem> Candidates { get; set; } = new();
    }

    /// <summary>The site refused a request (login expired, risk check); its message is the error.</summary>
    private sealed class SiteException(string message) : Exception(message);
}
