/*
 * Tests JstService against a JstStandIn bound to Server: saving and reloading accounts, binding
 * shops, checking sessions, reading store lists and quota, and cleaning up goods. Each account is
 * a storage file holding a u_token cookie equal to _remote.Token. Setting _remote.Expired,
 * BusyAnswers or RiskCheck drives the failure paths. ReloadAsync reads everything back from disk,
 * so assertions see only what was persisted.
 */
using KuaishouUploader.Models;
using KuaishouUploader.Services;
using PlatformStandIn;
using Xunit;

namespace KuaishouUploader.Tests;

public class JstTests : TestEnvironment
{
    private readonly JstStandIn _jst;
    /// <summary>
    /// The single remote account. Tests add stores and goods to it or flip its flags.
    /// </summary>
    private readonly JstStandIn.Account _remote = new() { Token = "tok-1", UserName = "聚水潭甲", Mobile = "13800000000" };

    public JstTests()
    {
        UserDataService.Configure(new AuthSession { Username = "t" });
        _jst = new JstStandIn(Server);
        _jst.Accounts.Add(_remote);
    }

    /// <summary>
    /// Writes the cookie storage file under DataHome. Two calls with the same alias write the same
    /// path, which is how the duplicate AddAccount is produced.
    /// </summary>
    private JstAccount NewAccount(string alias = "jst_a")
    {
        var cookie = Path.Combine(DataHome, alias + ".storage.json");
        File.WriteAllText(cookie, "{\"cookies\":[{\"name\":\"u_token\",\"value\":\"" + _remote.Token + "\",\"domain\":\".scm121.com\"}],\"origins\":[]}");
        return new JstAccount { Alias = alias, DisplayName = alias, CookieFilePath = cookie };
    }

    /// <summary>
    /// A new JstService loaded from disk, so nothing in memory from the service under test can mask
    /// a missing save.
    /// </summary>
    private static async Task<JstService> ReloadAsync()
    {
        var fresh = new JstService();
        await fresh.LoadAccountsAsync();
        return fresh;
    }

    [Fact]
    public async Task Added_account_with_its_shops_survives_reload_and_removal_deletes_it()
    {
        var service = new JstService();
        var account = NewAccount();
        account.BoundShops = new() { new BoundShop { ShopId = "k1", ShopName = "快手JST", KuaishouShopName = "快手店", IsBound = true } };
        account.DouyinShops = new() { new DouyinShop { ShopId = "d1", ShopName = "抖店", FreightTemplateId = "917", PriceDiscount = 0.9m } };
        service.AddAccount(account);
        service.AddAccount(NewAccount()); // same cookie file: updated, not listed twice

        var loaded = Assert.Single((await ReloadAsync()).Accounts);
        Assert.Equal(account.CookieFilePath, loaded.CookieFilePath);
        var bound = Assert.Single(loaded.BoundShops);
        Assert.True(bound.IsBound);
        Assert.Equal("快手店", bound.KuaishouShopName);
        var dy = Assert.Single(loaded.DouyinShops);
        // HasFreightTemplate is true because FreightTemplateId "917" was saved along with the
        // Douyin shop.
        Assert.True(dy.HasFreightTemplate);
        Assert.Equal(0.9m, dy.PriceDiscount);

        // Removal both drops the account from saved state and deletes its cookie file.
        service.RemoveAccount(account);
        Assert.Empty((await ReloadAsync()).Accounts);
        Assert.False(File.Exists(account.CookieFilePath));
    }

    [Fact]
    public async Task Manual_binding_unbinding_and_concurrency_are_saved()
    {
        var service = new JstService();
        var account = NewAccount();
        var shop = new BoundShop { ShopId = "k9", ShopName = "JST名" };
        account.BoundShops = new() { shop };
        service.AddAccount(account);

        // The Kuaishou shop name is trimmed to "快手店" before it is saved.
        service.BindShop(account, shop, " 快手店 ");
        var saved = Assert.Single(Assert.Single((await ReloadAsync()).Accounts).BoundShops);
        Assert.True(saved.IsBound);
        Assert.Equal("快手店", saved.KuaishouShopName);

        service.UnbindShop(shop);
        // Asking for 50 is saved as JstConcurrencyPolicy.MaxConcurrency, as the assertion below
        // shows.
        service.SetConcurrency(account, 50);
        var reloaded = Assert.Single((await ReloadAsync()).Accounts);
        Assert.False(reloaded.BoundShops[0].IsBound);
        // Unbinding leaves an empty string, not null, as the Kuaishou name.
        Assert.Equal("", reloaded.BoundShops[0].KuaishouShopName);
        Assert.Equal(JstConcurrencyPolicy.MaxConcurrency, reloaded.PerAccountConcurrency);
    }

    [Fact]
    public async Task Verify_sets_online_name_and_phone_and_reports_an_expired_session()
    {
        var service = new JstService();
        var account = NewAccount();

        Assert.True(await service.VerifyAccountAsync(account));
        Assert.True(account.IsOnline);
        Assert.Equal("聚水潭甲", account.DisplayName);
        Assert.Equal("13800000000", account.Phone);

        // Once the remote rejects the token, verification returns false, marks the account offline
        // and sets StatusText to "登录失效".
        _remote.Expired = true;
        Assert.False(await service.VerifyAccountAsync(account));
        Assert.False(account.IsOnline);
        Assert.Equal("登录失效", account.StatusText);
    }

    [Fact]
    public async Task Store_list_gives_kuaishou_bound_shops_and_douyin_shops_without_touching_the_account()
    {
        // Three stores of two platform types. k1 and k2 are Kuaishou stores and d1 is a Douyin
        // store.
        _remote.Stores.Add(("k1", "快手一店", "kuaishou"));
        _remote.Stores.Add(("d1", "抖店一", "douyin"));
        _remote.Stores.Add(("k2", "快手二店", "kuaishou"));
        var service = new JstService();
        var account = NewAccount();
        var manual = new BoundShop { ShopId = "k1", ShopName = "快手一店", KuaishouShopName = "本地店", IsBound = true };
        account.BoundShops = new() { manual };
        var loggedIn = new DouyinShop { ShopName = "抖店一", CookieFilePath = "dy.json", FreightTemplateId = "917" };
        account.DouyinShops = new() { loggedIn };

        // Only the Kuaishou stores come back, in remote order. The returned list is separate:
        // account.BoundShops still holds the same manual object with its local name unchanged.
        var shops = await service.FetchBoundShopsAsync(account);
        Assert.Equal(new[] { "k1", "k2" }, shops.Select(s => s.ShopId));
        Assert.Equal("快手二店", shops[1].ShopName);
        Assert.Same(manual, Assert.Single(account.BoundShops));
        Assert.Equal("本地店", manual.KuaishouShopName);

        // The Douyin store is matched to the existing shop by name "抖店一", and that same object is
        // returned. Its JST shop id, cookie path and alias are filled in, and its freight template
        // is kept.
        var dy = Assert.Single(await service.FetchDouyinShopsAsync(account));
        Assert.Same(loggedIn, dy);
        Assert.True(dy.HasJstShopId);
        Assert.Equal("d1", dy.ShopId);
        Assert.Equal(account.CookieFilePath, dy.JstCookieFilePath);
        Assert.Equal("jst_a", dy.JstAccountAlias);
        Assert.Equal("917", dy.FreightTemplateId);

        // No shops is an empty list; a refused login is a failure, not an account without shops.
        _remote.Stores.Clear();
        Assert.Empty(await service.FetchDouyinShopsAsync(account));
        _remote.Expired = true;
        // An expired session throws instead of returning an empty list, so callers can tell a
        // login failure from a shop-less account.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.FetchBoundShopsAsync(account));
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.FetchDouyinShopsAsync(account));
    }

    [Fact]
    public async Task Quota_reads_used_maximum_and_available_onto_the_account()
    {
        // 30 goods against a maximum of 100 give 100 - 30 = 70 available.
        _remote.Goods.AddRange(Enumerable.Range(1, 30).Select(i => "spu" + i));
        _remote.MaxSpuQty = 100;
        var account = NewAccount();

        var quota = await new JstService().CheckQuotaAsync(account);

        Assert.Equal((30, 100, 70), (quota.SpuTotal, quota.MaxSpuQty, quota.AvailableQty));
        // The used and maximum counts are also written onto the account.
        Assert.Equal((30, 100), (account.SpuTotal, account.MaxSpuQty));
        _remote.Expired = true;
        await Assert.ThrowsAsync<InvalidOperationException>(() => new JstService().CheckQuotaAsync(account));
    }

    [Fact]
    public async Task Cleanup_deletes_a_page_in_batches_reporting_progress()
    {
        // 25 goods. Cleanup asks for 20 in batches of 5, leaving 5.
        _remote.Goods.AddRange(Enumerable.Range(1, 25).Select(i => "spu" + i));
        var reports = new List<JstCleanupProgress>();

        var result = await new JstService().CleanupQuotaAsync(NewAccount(), 20, 5, new SyncProgress(reports.Add), CancellationToken.None);

        Assert.Equal(20, result.DeletedCount);
        Assert.Equal("DEL4", result.TaskId);
        Assert.Equal(5, _remote.Goods.Count);
        // The first report is skipped, and each batch then reports its running total: 5, 10, 15,
        // 20.
        Assert.Equal(new[] { 5, 10, 15, 20 }, reports.Skip(1).Select(p => p.Current));
        // The final report is at 100 percent.
        Assert.Equal(100, reports[^1].Percent);
    }

    [Fact]
    public async Task Cleanup_stops_on_cancel_and_raises_busy_and_risk_answers()
    {
        _remote.Goods.AddRange(Enumerable.Range(1, 25).Select(i => "spu" + i));
        var service = new JstService();
        var account = NewAccount();
        using var cts = new CancellationTokenSource();
        // Cancels on the first report with Current above 0, that is, after the first batch of 5 is
        // deleted.
        var cancelAfterFirst = new SyncProgress(p => { if (p.Current > 0) cts.Cancel(); });

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => service.CleanupQuotaAsync(account, 20, 5, cancelAfterFirst, cts.Token));
        // 25 - 5 = 20: the first batch went through, and no later batch ran after cancellation.
        Assert.Equal(20, _remote.Goods.Count);

        // One busy answer from the server surfaces as JstDeleteBusyException rather than being
        // retried within this call.
        _remote.BusyAnswers = 1;
        await Assert.ThrowsAsync<JstDeleteBusyException>(() => service.CleanupQuotaAsync(account, 20, 5, null, CancellationToken.None));
        // A risk check surfaces as JstRiskDetectedException, and neither failure deletes any
        // goods.
        _remote.RiskCheck = true;
        await Assert.ThrowsAsync<JstRiskDetectedException>(() => service.CleanupQuotaAsync(account, 20, 5, null, CancellationToken.None));
        Assert.Equal(20, _remote.Goods.Count);
    }

    /// <summary>Reports at once on the calling thread (Progress&lt;T&gt; would post them later).</summary>
    private sealed class SyncProgress(Action<JstCleanupProgress> report) : IProgress<JstCleanupProgress>
    {
        public void Report(JstCleanupProgress value) => report(value);
    }
}
