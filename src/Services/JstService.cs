using System.Net.Http;
using KuaishouUploader.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace KuaishouUploader.Services;

/// <summary>
/// JST (聚水潭, sc.scm121.com) accounts: the list kept in UserDataService.Current.JstConfigFile, and
/// the account calls made with each account's saved cookie file: sign-in check, store list, goods
/// quota and quota cleanup. JST answers { code: 0, data } on success and { code, msg } otherwise;
/// a signed-out session gets its login page, which reads as an empty object.
/// </summary>
public class JstService
{
    private const string BaseUrl = "https://sc.scm121.com";
    private const int StorePageSize = 50;
    // Stops paging a store list whose total never adds up, so a bad answer cannot loop forever.
    private const int MaxStorePages = 100;

    // Words in JST's messages: a delete task still running (wait and retry) versus a risk check
    // (a person must look, so cleanup stops).
    private static readonly string[] BusyWords = { "正在删除", "进行中", "请稍后", "频繁" };
    private static readonly string[] RiskWords = { "风控", "验证", "滑块", "异常操作", "risk" };

    private readonly object _saveLock = new();

    /// <summary>Kept as one list instance: the account list binds to it.</summary>
    public List<JstAccount> Accounts { get; } = new();

    /// <summary>
    /// Saves every account with its bound shops, Douyin shops, mappings and concurrency. Online
    /// state is not saved: it is checked again after a start.
    /// </summary>
    public void SaveConfig()
    {
        var path = UserDataService.Current.JstConfigFile;
        lock (_saveLock)
        {
            var config = new ConfigFile { Accounts = Accounts.Select(AccountRecord.From).ToList() };
            UserDataService.WriteAllTextAtomically(path, JsonConvert.SerializeObject(config, Formatting.Indented));
        }
    }

    public async Task LoadAccountsAsync()
    {
        var path = UserDataService.Current.JstConfigFile;
        var loaded = new List<JstAccount>();
        if (File.Exists(path))
        {
            try
            {
                var config = JsonConvert.DeserializeObject<ConfigFile>(await File.ReadAllTextAsync(path));
                loaded = (config?.Accounts ?? new()).Select(r => r.ToAccount()).ToList();
            }
            catch (JsonException)
            {
                // The next save would overwrite an unreadable file, so it is kept aside for repair.
                File.Copy(path, path + ".bak", overwrite: true);
            }
        }
        Accounts.Clear();
        Accounts.AddRange(loaded);
    }

    /// <summary>
    /// Logging in again into the same cookie file updates that account rather than listing it
    /// twice; its shops and settings stay.
    /// </summary>
    public void AddAccount(JstAccount account)
    {
        var same = Accounts.FirstOrDefault(a => a != account
            && string.Equals(a.CookieFilePath, account.CookieFilePath, StringComparison.OrdinalIgnoreCase));
        if (same != null)
        {
            same.DisplayName = account.DisplayName;
            same.Phone = account.Phone;
            same.IsOnline = account.IsOnline;
            same.StatusText = account.StatusText;
        }
        else if (!Accounts.Contains(account))
        {
            Accounts.Add(account);
        }
        SaveConfig();
    }

    /// <summary>
    /// The account's login file goes with it, unless another account still uses that file. A file
    /// that cannot be deleted is left; the account is removed either way.
    /// </summary>
    public void RemoveAccount(JstAccount account)
    {
        Accounts.Remove(account);
        SaveConfig();
        try
        {
            bool shared = Accounts.Any(a => string.Equals(a.CookieFilePath, account.CookieFilePath, StringComparison.OrdinalIgnoreCase));
            if (!shared && File.Exists(account.CookieFilePath)) File.Delete(account.CookieFilePath);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    public void SetConcurrency(JstAccount account, int concurrency)
    {
        account.PerAccountConcurrency = JstConcurrencyPolicy.Clamp(concurrency);
        SaveConfig();
    }

    /// <summary>Maps a JST shop to a Kuaishou shop by hand (the automatic name match failed).</summary>
    public void BindShop(JstAccount account, BoundShop boundShop, string kuaishouShopName)
    {
        boundShop.KuaishouShopName = kuaishouShopName.Trim();
        boundShop.IsBound = true;
        SaveConfig();
    }

    public void UnbindShop(BoundShop boundShop)
    {
        boundShop.KuaishouShopName = "";
        boundShop.IsBound = false;
        SaveConfig();
    }

    /// <summary>
    /// True when JST still knows the session; sets the account's state, name and phone. A signed-out
    /// answer gives false; a network failure throws (the callers count it as offline).
    /// </summary>
    public async Task<bool> VerifyAccountAsync(JstAccount account)
    {
        using var client = CreateClient(account);
        var answer = await PlatformHttp.GetJsonAsync(client, BaseUrl + "/api/user/info");
        var data = answer["data"] as JObject;
        bool online = IsOk(answer) && data != null;
        account.IsOnline = online;
        account.StatusText = online ? "在线" : "登录失效";
        if (online)
        {
            var name = (string?)data!["userName"];
            if (!string.IsNullOrWhiteSpace(name)) account.DisplayName = name.Trim();
            account.Phone = (string?)data["mobile"] ?? "";
        }
        return online;
    }

    /// <summary>
    /// The Kuaishou shops authorised in JST, as new entries with nothing mapped yet: the account's
    /// current BoundShops are left as they are, because the caller reads their manual mappings
    /// before replacing them. Throws when JST refuses or cannot be reached, so the callers can tell
    /// a failed account from one with no shops.
    /// </summary>
    public async Task<List<BoundShop>> FetchBoundShopsAsync(JstAccount account)
    {
        var stores = await FetchStoresAsync(account, "kuaishou");
        return stores.Select(s => new BoundShop { ShopId = s.Id, ShopName = s.Name }).ToList();
    }

    /// <summary>
    /// The Douyin shops in the same store list, with JST's shop id (HasJstShopId) and this account's
    /// login for publishing. A shop the account already lists (same id, or an id-less entry of the
    /// same name) is returned updated in place, so its Douyin login, group, markup and freight
    /// templates stay. The account's list itself is not replaced. Throws as FetchBoundShopsAsync does.
    /// </summary>
    public async Task<List<DouyinShop>> FetchDouyinShopsAsync(JstAccount account)
    {
        var stores = await FetchStoresAsync(account, "douyin");
        var result = new List<DouyinShop>();
        foreach (var store in stores)
        {
            var shop = account.DouyinShops.FirstOrDefault(d => d.ShopId == store.Id)
                       ?? account.DouyinShops.FirstOrDefault(d => !d.HasJstShopId
                           && string.Equals(d.ShopName.Trim(), store.Name, StringComparison.OrdinalIgnoreCase))
                       ?? new DouyinShop();
            shop.ShopId = store.Id;
            shop.ShopName = store.Name;
            shop.JstCookieFilePath = account.CookieFilePath;
            shop.JstAccountAlias = account.Alias;
            if (!result.Contains(shop)) result.Add(shop);
        }
        return result;
    }

    /// <summary>Reads the goods quota and keeps it on the account (the list and the cleanup read it there).</summary>
    public async Task<JstQuotaResult> CheckQuotaAsync(JstAccount account, CancellationToken ct = default)
    {
        using var client = CreateClient(account);
        var answer = await PlatformHttp.GetJsonAsync(client, BaseUrl + "/api/goods/quota", ct);
        var data = EnsureOk(answer, "读取配额");
        var result = new JstQuotaResult
        {
            SpuTotal = (int?)data["spuTotal"] ?? 0,
            MaxSpuQty = (int?)data["maxSpuQty"] ?? 0,
        };
        // No maximum means no known limit, so nothing is reported as available, as QuotaDisplay does.
        result.AvailableQty = result.MaxSpuQty > 0 ? Math.Max(0, result.MaxSpuQty - result.SpuTotal) : 0;

        account.SpuTotal = result.SpuTotal;
        account.MaxSpuQty = result.MaxSpuQty;
        account.CanAddGoods = (bool?)data["canAddGoods"] ?? true;
        account.IsOnline = true;
        account.StatusText = "在线";
        return result;
    }

    /// <summary>
    /// One cleanup round: reads the first page of goods (pageSize of them) and submits them for
    /// deletion batchCount at a time, reporting each batch. JST deletes in the background, so the
    /// quota drops later; the caller polls it. Cancelling stops before the next batch.
    /// </summary>
    public async Task<JstCleanupResult> CleanupQuotaAsync(JstAccount account, int pageSize, int batchCount,
        IProgress<JstCleanupProgress>? progress, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        using var client = CreateClient(account);
        progress?.Report(new JstCleanupProgress("读取商品", 0, 0));
        var page = EnsureOk(await PlatformHttp.PostJsonAsync(client, BaseUrl + "/api/goods/list",
            new { pageIndex = 1, pageSize = Math.Max(1, pageSize) }, ct), "读取商品");
        var ids = (page["list"] as JArray ?? new JArray())
            .Select(g => (string?)g["spuId"])
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => id!)
            .ToList();

        var result = new JstCleanupResult();
        foreach (var batch in ids.Chunk(Math.Max(1, batchCount)))
        {
            ct.ThrowIfCancellationRequested();
            var answer = await PlatformHttp.PostJsonAsync(client, BaseUrl + "/api/goods/delete", new { spuIds = batch }, ct);
            if (!IsOk(answer))
            {
                var message = MessageOf(answer, "删除商品");
                if (RiskWords.Any(w => message.Contains(w, StringComparison.OrdinalIgnoreCase)))
                    throw new JstRiskDetectedException("聚水潭提示异常，已停止清理：" + message);
                if (BusyWords.Any(w => message.Contains(w, StringComparison.OrdinalIgnoreCase)))
                    throw new JstDeleteBusyException(message);
                throw new InvalidOperationException(message);
            }
            result.DeletedCount += batch.Length;
            result.TaskId = (string?)answer["data"]?["taskId"] ?? result.TaskId;
            progress?.Report(new JstCleanupProgress($"已提交删除 {result.DeletedCount}/{ids.Count}", result.DeletedCount, ids.Count));
        }
        return result;
    }

    private static HttpClient CreateClient(JstAccount account)
    {
        var client = PlatformHttp.CreateClient(account.CookieFilePath);
        client.DefaultRequestHeaders.TryAddWithoutValidation("Referer", BaseUrl + "/");
        return client;
    }

    /// <summary>
    /// The store list, all pages, keeping the shops of one platform. A missing login or a refused
    /// page throws (InvalidOperationException), as do network failures.
    /// </summary>
    private static async Task<List<(string Id, string Name)>> FetchStoresAsync(JstAccount account, string platform)
    {
        var stores = new List<(string Id, string Name)>();
        if (!File.Exists(account.CookieFilePath)) throw new InvalidOperationException("聚水潭登录已失效，请重新登录");
        using var client = CreateClient(account);
        int seen = 0;
        for (int pageIndex = 1; pageIndex <= MaxStorePages; pageIndex++)
        {
            var data = EnsureOk(await PlatformHttp.PostJsonAsync(client, BaseUrl + "/api/shop/list",
                new { pageIndex, pageSize = StorePageSize }), "读取店铺");
            var list = data["list"] as JArray ?? new JArray();
            foreach (var s in list)
            {
                var id = ((string?)s["shopId"] ?? "").Trim();
                var name = ((string?)s["shopName"] ?? "").Trim();
                if (id.Length > 0 && string.Equals((string?)s["platform"], platform, StringComparison.OrdinalIgnoreCase))
                    stores.Add((id, name));
            }
            seen += list.Count;
            if (list.Count == 0 || seen >= ((int?)data["total"] ?? 0)) break;
        }
        return stores;
    }

    // The code is compared as text, so 0 and "0" both count.
    private static bool IsOk(JObject answer) => (string?)answer["code"] == "0";

    private static string MessageOf(JObject answer, string action)
    {
        var message = (string?)answer["msg"] ?? (string?)answer["message"];
        if (!string.IsNullOrWhiteSpace(message)) return message;
        // No code at all is JST's login page, not an API answer.
        return answer["code"] == null ? "聚水潭登录已失效，请重新登录" : action + "失败";
    }

    private static JObject EnsureOk(JObject answer, string action)
    {
        if (!IsOk(answer)) throw new InvalidOperationException(MessageOf(answer, action));
        return answer["data"] as JObject ?? new JObject();
    }

    private sealed class ConfigFile
    {
        public List<AccountRecord> Accounts { get; set; } = new();
    }

    /// <summary>What of a JstAccount is saved: everything but its runtime state and display lists.</summary>
    private sealed class AccountRecord
    {
        public string Alias { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string CookieFilePath { get; set; } = "";
        public string Phone { get; set; } = "";
        public bool CanAddGoods { get; set; } = true;
        public int MaxSpuQty { get; set; }
        public int SpuTotal { get; set; }
        public bool IsExpanded { get; set; } = true;
        public int PerAccountConcurrency { get; set; } = 1;
        public List<BoundShop> BoundShops { get; set; } = new();
        public List<DouyinShop> DouyinShops { get; set; } = new();

        public static AccountRecord From(JstAccount a) => new()
        {
            Alias = a.Alias,
            DisplayName = a.DisplayName,
            CookieFilePath = a.CookieFilePath,
            Phone = a.Phone,
            CanAddGoods = a.CanAddGoods,
            MaxSpuQty = a.MaxSpuQty,
            SpuTotal = a.SpuTotal,
            IsExpanded = a.IsExpanded,
            PerAccountConcurrency = a.PerAccountConcurrency,
            BoundShops = a.BoundShops,
            DouyinShops = a.DouyinShops,
        };

        public JstAccount ToAccount() => new()
        {
            Alias = Alias,
            DisplayName = DisplayName,
            CookieFilePath = CookieFilePath,
            Phone = Phone,
            CanAddGoods = CanAddGoods,
            MaxSpuQty = MaxSpuQty,
            SpuTotal = SpuTotal,
            IsExpanded = IsExpanded,
            PerAccountConcurrency = PerAccountConcurrency,
            BoundShops = BoundShops ?? new(),
            DouyinShops = DouyinShops ?? new(),
        };
    }
}
