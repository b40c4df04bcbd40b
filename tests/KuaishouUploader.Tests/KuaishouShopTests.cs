/*
 * Tests AccountService for Kuaishou shops: saving and reloading, checking sessions, selection,
 * groups and group markup. It also tests KuaishouFreightService paging and CookieDomainFilter.
 * _site has one merchant whose cookie value "live" counts as signed in, so any other value, such
 * as "old-session", is refused. ReloadAsync rebuilds the service from disk, so each assertion
 * after it checks persisted state.
 */
using KuaishouUploader.Models;
using KuaishouUploader.Services;
using PlatformStandIn;
using Xunit;

namespace KuaishouUploader.Tests;

public class KuaishouShopTests : TestEnvironment
{
    private readonly KuaishouShopStandIn _site;

    public KuaishouShopTests()
    {
        UserDataService.Configure(new AuthSession { Username = "t" });
        _site = new KuaishouShopStandIn(Server);
        // The only signed-in session. Shops created with this cookie value pass verification.
        _site.Merchants.Add(new KuaishouShopStandIn.Merchant { CookieValue = "live", UserName = "老王", ShopName = "老王的店" });
    }

    // A shop as the login window hands it over, with its cookie file saved.
    private static Shop NewShop(string name, string cookieValue = "live")
    {
        // The cookie file goes in the user's KuaishouCookieDir under the shop name, so RemoveShop
        // can be checked for deleting it.
        var dir = UserDataService.Current.KuaishouCookieDir;
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, name + ".storage.json");
        File.WriteAllText(path, "{\"cookies\":[{\"name\":\"kuaishou.shop.b_st\",\"value\":\"" + cookieValue +
                                "\",\"domain\":\".kwaixiaodian.com\"}],\"origins\":[]}");
        return new Shop { ShopId = name, ShopName = name, CookieFilePath = path, IsSelected = true, GroupName = "默认分组" };
    }

    /// <summary>
    /// A fresh AccountService loaded from disk. The refresh test shows that loading also rechecks
    /// each shop's session with the site.
    /// </summary>
    private static async Task<AccountService> ReloadAsync()
    {
        var service = new AccountService();
        await service.LoadShopsAsync();
        return service;
    }

    [Fact]
    public async Task Added_and_removed_shops_survive_a_reload()
    {
        var service = await ReloadAsync();
        var a = NewShop("A");
        service.AddShop(a);
        service.AddShop(NewShop("B"));
        // Saves explicitly. The reload keeps the insertion order A, B both in Shops and in the
        // default group.
        service.SaveShopsConfig();

        var reloaded = await ReloadAsync();
        Assert.Equal(new[] { "A", "B" }, reloaded.Shops.Select(s => s.ShopName));
        Assert.Equal(new[] { "A", "B" }, reloaded.ShopGroups.Single(g => g.GroupName == "默认分组").Shops.Select(s => s.ShopName));

        // Removal deletes the cookie file and is persisted without a further SaveShopsConfig.
        reloaded.RemoveShop(reloaded.Shops.First(s => s.ShopName == "A"));
        Assert.False(File.Exists(a.CookieFilePath));
        Assert.Equal(new[] { "B" }, (await ReloadAsync()).Shops.Select(s => s.ShopName));
    }

    [Fact]
    public async Task Verify_and_refresh_tell_a_signed_in_shop_from_an_expired_one()
    {
        var service = await ReloadAsync();
        var live = NewShop("live");
        var expired = NewShop("expired", "old-session");
        // Starts out marked online, to show that verification overwrites the stale flag.
        expired.IsOnline = true;
        service.AddShop(live);
        service.AddShop(expired);

        Assert.True(await service.VerifyShopAsync(live));
        Assert.False(await service.VerifyShopAsync(expired));
        Assert.True(live.IsOnline);
        Assert.False(expired.IsOnline);

        // The refresh asks the site again instead of trusting the saved state.
        live.IsOnline = false;
        expired.IsOnline = true;
        // Saves the wrong flags on purpose. The reload must correct them from the site, not from
        // the file.
        service.SaveShopsConfig();
        var refreshed = await ReloadAsync();
        Assert.True(refreshed.Shops.Single(s => s.ShopName == "live").IsOnline);
        Assert.False(refreshed.Shops.Single(s => s.ShopName == "expired").IsOnline);
    }

    [Fact]
    public async Task Selected_shops_are_the_ticked_ones_and_stay_ticked()
    {
        var service = await ReloadAsync();
        service.AddShop(NewShop("A"));
        var b = NewShop("B");
        b.IsSelected = false;
        service.AddShop(b);
        service.AddShop(NewShop("C"));

        // Only ticked shops are returned, in the order they were added.
        Assert.Equal(new[] { "A", "C" }, service.GetSelectedShops().Select(s => s.ShopName));
        // Inverts every tick and saves, so after the reload only B is selected.
        foreach (var shop in service.Shops) shop.IsSelected = !shop.IsSelected;
        service.SaveShopsConfig();
        Assert.Equal(new[] { "B" }, (await ReloadAsync()).GetSelectedShops().Select(s => s.ShopName));
    }

    [Fact]
    public async Task Groups_are_added_renamed_and_removed_with_their_shops()
    {
        var service = await ReloadAsync();
        service.AddGroup("甲");
        var shop = NewShop("A");
        shop.GroupName = "甲";
        service.AddShop(shop);

        // Renaming updates the shop's GroupName in memory and is saved without an explicit
        // SaveShopsConfig.
        service.RenameGroup("甲", "乙");
        Assert.Equal("乙", shop.GroupName);
        var reloaded = await ReloadAsync();
        Assert.Equal(new[] { "A" }, reloaded.ShopGroups.Single(g => g.GroupName == "乙").Shops.Select(s => s.ShopName));
        Assert.DoesNotContain(reloaded.ShopGroups, g => g.GroupName == "甲");

        // Removing a group moves its shops to the default group.
        Assert.Null(reloaded.RemoveGroupWithReason("乙"));
        Assert.Equal("默认分组", reloaded.Shops.Single().GroupName);
        Assert.Equal(new[] { "默认分组" }, (await ReloadAsync()).ShopGroups.Select(g => g.GroupName));
    }

    [Fact]
    public async Task Group_removal_refuses_an_unknown_group_and_a_default_group_with_shops()
    {
        var service = await ReloadAsync();
        service.AddShop(NewShop("A"));

        // An unknown group is refused, and so is the default group while it still holds a shop.
        Assert.NotNull(service.RemoveGroupWithReason("没有这个组"));
        Assert.NotNull(service.RemoveGroupWithReason("默认分组"));
        Assert.Contains(service.ShopGroups, g => g.GroupName == "默认分组");

        service.RemoveShop(service.Shops.Single());
        // Once the default group is empty it can be removed.
        Assert.Null(service.RemoveGroupWithReason("默认分组"));
    }

    [Fact]
    public async Task Group_markup_reaches_its_shops_and_is_reloaded()
    {
        var service = await ReloadAsync();
        service.AddGroup("加价");
        var shop = NewShop("A");
        shop.GroupName = "加价";
        service.AddShop(shop);

        // The arguments are multiplier, addend and discount. They are copied onto every shop
        // already in the group.
        service.UpdateGroupPrice("加价", 1.5m, 8m, 0.85m);
        Assert.Equal((1.5m, 8m, 0.85m), (shop.PriceMultiply, shop.PriceAdd, shop.PriceDiscount));

        var reloaded = await ReloadAsync();
        var group = reloaded.ShopGroups.Single(g => g.GroupName == "加价");
        // The markup is saved on both the group and its shops.
        Assert.Equal((1.5m, 8m, 0.85m), (group.PriceMultiply, group.PriceAdd, group.PriceDiscount));
        var again = reloaded.Shops.Single();
        Assert.Equal((1.5m, 8m, 0.85m), (again.PriceMultiply, again.PriceAdd, again.PriceDiscount));
    }

    [Fact]
    public async Task A_shop_moved_into_a_group_takes_its_markup_and_keeps_both_after_a_reload()
    {
        var service = await ReloadAsync();
        service.AddGroup("女鞋");
        service.UpdateGroupPrice("女鞋", 1.35m, 6.5m, 0.88m);
        var shop = NewShop("A");
        service.AddShop(shop);

        // Moving a shop copies the target group's markup onto it and takes it out of the default
        // group.
        service.MoveShopToGroup(shop, "女鞋");

        var reloaded = await ReloadAsync();
        Assert.Empty(reloaded.ShopGroups.Single(g => g.GroupName == "默认分组").Shops);
        var moved = Assert.Single(reloaded.ShopGroups.Single(g => g.GroupName == "女鞋").Shops);
        Assert.Equal(("女鞋", 1.35m, 6.5m, 0.88m), (moved.GroupName, moved.PriceMultiply, moved.PriceAdd, moved.PriceDiscount));
    }

    [Fact]
    public async Task Freight_templates_are_fetched_over_all_pages()
    {
        var merchant = _site.Merchants[0];
        // Sixty templates with ids 9001 to 9060, and only the 42nd marked Used, so all pages must
        // be fetched to return every one.
        for (var i = 1; i <= 60; i++)
            merchant.FreightTemplates.Add(new KuaishouShopStandIn.FreightTemplate { Id = 9000 + i, Name = "模板" + i, Used = i == 42 });

        var templates = await new KuaishouFreightService().FetchTemplatesAsync(NewShop("A"));

        Assert.Equal(60, templates.Count);
        var used = templates.Single(t => t.Used);
        // Ids come back as strings: 9000 + 42 gives "9042".
        Assert.Equal(("9042", "模板42"), (used.Id, used.Name));
        Assert.Contains("模板42", used.DisplayName);
    }

    [Fact]
    public async Task Freight_templates_of_a_signed_out_shop_fail_with_the_site_message()
    {
        // A refused session throws, carrying the site's message, which contains "登录".
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(
            () => new KuaishouFreightService().FetchTemplatesAsync(NewShop("A", "old-session")));
        Assert.Contains("登录", ex.Message);
    }

    /// <summary>
    /// Matches the domain itself or any subdomain of kwaixiaodian.com or kuaishou.com.
    /// "notkwaixiaodian.com" only shares a suffix and is rejected, and null is rejected.
    /// </summary>
    [Theory]
    [InlineData(".kwaixiaodian.com", true)]
    [InlineData("s.kwaixiaodian.com", true)]
    [InlineData(".kuaishou.com", true)]
    [InlineData("notkwaixiaodian.com", false)]
    [InlineData(null, false)]
    public void Login_keeps_only_kuaishou_cookie_domains(string? domain, bool kept)
        => Assert.Equal(kept, CookieDomainFilter.IsKuaishou(domain));
}
