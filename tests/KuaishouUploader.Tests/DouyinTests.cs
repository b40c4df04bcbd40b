using System.Diagnostics;
using KuaishouUploader.Models;
using KuaishouUploader.Services;
using PlatformStandIn;
using Xunit;

namespace KuaishouUploader.Tests;

public class DouyinTests : TestEnvironment
{
    private readonly DouyinStandIn _dy;

    public DouyinTests()
    {
        _dy = new DouyinStandIn(Server) { Token = "tok123" };
        UserDataService.Configure(new AuthSession { Username = "dy" });
    }

    // The preview is one static setting; other tests expect it unchanged.
    public override void Dispose()
    {
        DyPricePreview.Configure(1m, 0m, 1m, false, "");
        base.Dispose();
    }

    /// <summary>A shop login as the login window saves it: cookies plus the token file beside them.</summary>
    private static string ShopLogin(string shop, bool loggedIn = true)
    {
        var dir = UserDataService.Current.DouyinCookieDir;
        File.WriteAllText(Path.Combine(dir, shop + ".token.json"), "{\"token\":\"tok123\"}");
        var path = Path.Combine(dir, shop + ".storage.json");
        // With loggedIn false, the file holds a ttwid cookie instead of sessionid. The tests below
        // treat that as an expired shop login.
        File.WriteAllText(path, $"{{\"cookies\":[{{\"name\":\"{(loggedIn ? "sessionid" : "ttwid")}\",\"value\":\"s\",\"domain\":\".jinritemai.com\"}}]}}");
        return path;
    }

    private static string JstLogin()
    {
        var path = Path.Combine(UserDataService.Current.JstCookieDir, "jst.storage.json");
        File.WriteAllText(path, "{\"cookies\":[{\"name\":\"u_sso_token\",\"value\":\"j\",\"domain\":\".scm121.com\"}]}");
        return path;
    }

    [Fact]
    public void Group_markup_is_saved_reloaded_and_priced_as_the_preview()
    {
        // Add returns true for a group name not stored before.
        Assert.True(DouyinShopGroupService.Add("女鞋", 1.5m, 6m, 0.8m));

        var group = DouyinShopGroupService.Find(DouyinShopGroupService.Load(), "女鞋")!;
        // The text for multiply 1.5, add 6 and discount 0.8 shows the multiplier with two decimals
        // and the discount as 8折.
        Assert.Equal("x1.50 +6 · 8折", group.PriceText);
        DyPricePreview.Configure(group.PriceMultiply, group.PriceAdd, group.PriceDiscount, true, "店A");
        // 40 × 1.5 + 6 = 66 sold; listed at 66 ÷ 0.8 = 82.50, tail → 82.99.
        Assert.Equal((82.99m, 66m), DyPricePreview.Calc(40m)!.Value);
    }

    [Fact]
    public void Group_change_fails_and_keeps_the_stored_groups_when_the_file_cant_be_read()
    {
        var path = Path.Combine(UserDataService.Current.RootDir, "douyin_shop_groups.json");
        Directory.CreateDirectory(UserDataService.Current.RootDir);
        // A JSON file cut off mid-write: SetPrice must throw, and the file must keep exactly its
        // old bytes rather than be rewritten.
        const string cut = "{\"Groups\":[{\"GroupName\":\"女鞋\"";   // a file cut off mid-write
        File.WriteAllText(path, cut);
        Assert.ThrowsAny<Exception>(() => DouyinShopGroupService.SetPrice("家纺", 2m, 0m));
        Assert.Equal(cut, File.ReadAllText(path));
    }

    [Fact]
    public async Task Templates_are_listed_read_through_JST_when_the_login_expired_and_created()
    {
        _dy.Templates.Add(new DouyinStandIn.Template { Id = "11", Name = "包邮" });
        // Province code "36" has the one city "360200". CityCode for the new template is read from
        // the fetched region tree rather than typed in.
        _dy.Regions["36"] = ("江西省", new Dictionary<string, string> { ["360200"] = "景德镇市" });
        var cookie = ShopLogin("店A");

        var listed = await DouyinFreightTemplateService.FetchAsync(cookie);
        Assert.Equal(new[] { "包邮（11）" }, listed.Templates.Select(t => t.DisplayText));

        // 店B's ttwid-only login makes the fetch fail with the platform's expiry message. The same
        // template 11 is still read through the JST cookie and shop id "jst-1".
        var expired = await DouyinFreightTemplateService.FetchAsync(ShopLogin("店B", loggedIn: false));
        Assert.False(expired.Ok);
        Assert.Equal("登录已失效，请重新登录", expired.Error);
        var viaJst = await DouyinFreightTemplateService.FetchViaJstAsync(JstLogin(), "jst-1", default);
        Assert.Equal("11", viaJst.Templates.Single().Id);

        var regions = await DouyinFreightTemplateService.FetchRegionsAsync("jst-1", default);
        var city = regions.Provinces.Single().Children.Single();
        // Default shipping is 0 for the first item and 0 for each further one. The two remote
        // province codes cost 20 for the first item and 10 for each further one. The template
        // ships from province 36 and the city found above.
        var options = new DouyinFreightTemplateService.CreateOptions
        {
            Name = "包邮+新疆西藏加价", DefaultStartNum = 1, DefaultStartAmount = "0", DefaultStepNum = 1, DefaultStepAmount = "0",
            RemoteProvinceCodes = { "65", "54" }, RemoteStartNum = 1, RemoteStartAmount = "20", RemoteStepNum = 1, RemoteStepAmount = "10",
            ProvinceCode = "36", CityCode = city.Code
        };
        var created = await DouyinFreightTemplateService.CreateAsync(cookie, options, default);
        Assert.True(created.Ok, created.Error);
        var after = await DouyinFreightTemplateService.FetchAsync(cookie);
        Assert.Contains(after.Templates, t => t.Id == created.TemplateId && t.Name == "包邮+新疆西藏加价");
        Assert.Equal("360200", (string?)_dy.Templates[^1].Body["template"]!["product_city"]);
        Assert.Equal("20", (string?)_dy.Templates[^1].Body["columns"]![1]!["first_num_price"]);

        // Creating a second template with the same name is refused with 模板名称已存在.
        var again = await DouyinFreightTemplateService.CreateAsync(cookie, options, default);
        Assert.Equal("模板名称已存在", again.Error);
    }

    [Fact]
    public async Task Upload_publishes_with_templates_and_marked_price_skips_live_titles_and_stops_at_the_daily_limit()
    {
        var cookie = ShopLogin("店A");
        // One product is already live. Its title has the 【新】 prefix and a space that "保温杯500ml"
        // lacks, yet IsTitleLive still treats them as the same product, so 6 − 1 = 5 products
        // remain.
        _dy.Products.Add(new DouyinStandIn.Item { Id = "1", Name = "【新】保温杯 500ml" });
        // With a limit of 3 and 5 products, the first three publish and the fourth fails at the
        // limit. The fifth is then cancelled, which gives (3, 1, true) and the statuses 失败 and
        // 已取消.
        _dy.DailyLimit["jst-1"] = 3;
        // Only titles containing 饼干 get the JY1 licence. So the first published product, 饼干礼盒,
        // carries qualifications and the second, 不锈钢饭盒, has none.
        _dy.LicenceWords.Add("饼干");
        var certImage = Path.Combine(DataHome, "licence.png");
        File.WriteAllBytes(certImage, new byte[] { 1, 2, 3 });
        var service = new DouyinUploadService { TitlePrefix = "【新】" };
        service.SaveCertCredentials(new() { new DouyinCertCredential { CertType = "食品经营许可证", CertNumber = "JY1", ImagePath = certImage } });
        var shop = new DouyinShop { ShopId = "jst-1", ShopName = "店A", CookieFilePath = cookie, PriceMultiply = 1.5m, PriceAdd = 6m, PriceDiscount = 1m };

        var live = await new DouyinLiveProductService().GetLiveTitlesAsync(cookie, forceRefresh: true);
        var products = new[] { "保温杯500ml", "饼干礼盒", "不锈钢饭盒", "陶瓷碗", "竹筷子", "木勺" }
            .Select((t, i) => new Product { Title = t, Price = 10m + i, Images = { "a.jpg" } }).ToList();
        var toUpload = products.Where(p => !DouyinLiveProductService.IsTitleLive(p.Title, live)).ToList();
        Assert.Equal(5, toUpload.Count);
        // toUpload[0] is 饼干礼盒 at price 11. Its SourceId must end up in the Douyin-product-to-offer
        // map under the first published id.
        toUpload[0].SourceId = "600000009";

        var ids = new List<string>();
        service.ResetCounters();
        var result = await service.StartMultiShopUploadAsync(new()
        {
            new()
            {
                Shop = shop, Products = toUpload, CookieFilePath = JstLogin(), AccountKey = "jst", Concurrency = 1,
                CostTemplateId = "11", LimitCostTemplateId = "12", OnProductSucceeded = (_, id, _) => ids.Add(id)
            }
        });

        Assert.Equal((3, 1, true), (result.TotalSuccess, result.TotalFailed, result.PerShop.Single().DailyLimitReached));
        Assert.True(service.IsDyDailyLimitReached);
        // With Concurrency 1, the ids reported through OnProductSucceeded arrive in product order
        // and equal the DouyinProductId set on the first three products.
        Assert.Equal(toUpload.Take(3).Select(p => p.DouyinProductId), ids);
        Assert.Equal("600000009", new DouyinOrderService().LoadDouyinProductOfferMap()[ids[0]]);
        Assert.Equal(("失败", "已取消"), (toUpload[3].Status, toUpload[4].Status));
        var biscuits = _dy.Published[0];
        Assert.Equal("【新】饼干礼盒", (string?)biscuits["title"]);
        // 11 × 1.5 + 6 = 22.5. The discount is 1, and unlike the preview above the price gets no
        // .99 tail.
        Assert.Equal(22.5m, (decimal)biscuits["price"]!);
        Assert.Equal(("11", "12"), ((string?)biscuits["costTemplateId"], (string?)biscuits["limitCostTemplateId"]));
        Assert.Equal("JY1", (string?)biscuits["qualifications"]![0]!["number"]);
        Assert.Null(_dy.Published[1]["qualifications"]);
    }

    [Fact]
    public void Verify_script_writes_each_offer_price_and_a_blank_for_a_page_without_one()
    {
        _dy.OfferPrices["111"] = "12.50";
        _dy.OfferPrices["222"] = null;
        // Walks up from the test output folder until it finds tools/_p1688_verify.js.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "tools", "_p1688_verify.js"))) dir = dir.Parent!;
        var csv = Path.Combine(DataHome, "verify.csv");

        // Runs the script under the Node found by NodeResolver, with the offer ids joined by
        // commas and the CSV path, waiting at most 60 seconds for it to exit.
        var psi = new ProcessStartInfo(NodeResolver.Resolve()!) { ArgumentList = { Path.Combine(dir.FullName, "tools", "_p1688_verify.js"), "111,222", csv } };
        using (var node = Process.Start(psi)!) Assert.True(node.WaitForExit(60000));

        Assert.Equal(new[] { "offerId,price", "111,12.50", "222," }, File.ReadAllLines(csv));
    }

    [Fact]
    public async Task Product_list_is_read_over_two_pages_with_status_keyword_price_and_date_filters()
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        for (var i = 0; i < 130; i++)
            _dy.Products.Add(new DouyinStandIn.Item { Id = $"p{i}", Name = (i % 2 == 0 ? "保温杯" : "饭盒") + i, PriceFen = i * 100, OnSale = i % 5 != 0, CreateTime = now - i * 86400L });
        var query = new DouyinProductAdminService.ListQuery
        {
            Status = DyProductStatusKind.OnSale, Keyword = "保温杯", PriceMin = 10m, PriceMax = 100m,
            CreateFrom = DateTime.Today.AddDays(-40), MaxPages = 0
        };

        var list = await DouyinProductAdminService.FetchAsync(ShopLogin("店A"), query, null);

        Assert.True(list.Ok, list.Error);
        // 52 is the count of on-sale 保温杯 products: 65 even indices minus the 13 multiples of 10.
        // The price and date bounds don't reduce this total.
        Assert.Equal(52, list.ServerTotal);
        Assert.Equal(2, Server.Received.Count(r => r.Path == "/product/tproduct/list"));
        // The price minimum keeps i ≥ 10 and the 40-day window keeps i ≤ 40. Even i that are not
        // multiples of 10 leave 12, 14, … 38.
        Assert.Equal(Enumerable.Range(10, 31).Where(i => i % 2 == 0 && i % 10 != 0).Select(i => $"p{i}"), list.Rows.Select(r => r.ProductId));
        Assert.All(list.Rows, r => Assert.Equal("售卖中", r.StatusText));
    }

    [Fact]
    public async Task Template_map_then_a_bind_where_one_product_is_refused_shows_the_bound_one()
    {
        var cookie = ShopLogin("店A");
        _dy.Templates.AddRange(new[] { new DouyinStandIn.Template { Id = "11", Name = "包邮" }, new DouyinStandIn.Template { Id = "12", Name = "偏远加价" } });
        _dy.Products.AddRange(new[] { new DouyinStandIn.Item { Id = "a", TemplateId = "11" }, new DouyinStandIn.Item { Id = "b", TemplateId = "11" }, new DouyinStandIn.Item { Id = "c" } });
        _dy.BindRefused.Add("b");

        var before = await DouyinProductAdminService.FetchTemplateMapAsync(cookie, null, null);
        Assert.Equal(("11", "包邮"), before.Map["a"]);
        // Product "c" has no template, so its entry has an empty id.
        Assert.Equal("", before.Map["c"].Id);

        var bind = await DouyinProductAdminService.BindTemplateAsync(cookie, new() { "a", "b" }, "12", null);
        Assert.True(bind.Ok, bind.Error);
        Assert.Equal(new[] { "a" }, bind.SuccessIds);
        Assert.Equal("商品审核中，暂不可编辑", bind.Failures["b"]);

        var after = await DouyinProductAdminService.FetchTemplateMapAsync(cookie, new[] { "a", "b" }, null);
        // Reading the map again shows "a" on template 12 while "b" stays on 11.
        Assert.Equal(new[] { ("12", "偏远加价"), ("11", "包邮") }, new[] { after.Map["a"], after.Map["b"] });
        // Binding with an expired shop login fails as a whole.
        Assert.False((await DouyinProductAdminService.BindTemplateAsync(ShopLogin("店B", loggedIn: false), new() { "a" }, "12", null)).Ok);
    }

    [Fact]
    public async Task Material_scan_finds_the_orphan_and_the_duplicate_reloads_then_recycles_and_purges()
    {
        var cookie = ShopLogin("店A");
        var old = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 40 * 86400L;
        _dy.Products.Add(new DouyinStandIn.Item { Id = "p1", Images = { "https://p3.douyinpic.com/a.jpg?x=1" } });
        _dy.Materials.AddRange(new[]
        {
            new DouyinStandIn.Material { Id = "m1", Url = "https://p3.douyinpic.com/a.jpg", Md5 = "x", Size = 2 << 20, CreateTime = old },
            new DouyinStandIn.Material { Id = "m2", Url = "https://p3.douyinpic.com/b.jpg", Md5 = "y", Size = 1 << 20, CreateTime = old },
            new DouyinStandIn.Material { Id = "m3", Url = "https://p3.douyinpic.com/c.jpg", Md5 = "x", Size = 2 << 20, CreateTime = old },
            new DouyinStandIn.Material { Id = "m4", Url = "https://p3.douyinpic.com/d.jpg", Md5 = "z", Size = 1 << 20, CreateTime = old + 39 * 86400L }
        });
        var service = new DouyinMaterialService();

        // p1 uses a.jpg with a query string, so m1 counts as in use. m2 and m4 have no product and
        // are orphans, and m3 repeats m1's md5 and is the duplicate. m4 is only one day old, under
        // the 30-day bound, so only m2 (1 MB) and m3 (2 MB) are eligible: 3.0 MB.
        var scan = await service.ScanAsync(cookie, "all", 30, refresh: true, default);
        Assert.Equal((2, 1, 2, 3.0), (scan!.Orphan, scan.Duplicate, scan.Eligible, scan.EligibleMb));
        Assert.Equal(new[] { "m2", "m3" }, scan.Items.Select(i => i.MaterialId).Order());
        var reloaded = service.LoadReport(DouyinMaterialService.ReportPathFor(cookie))!;
        Assert.Equal(scan.Items.Select(i => i.MaterialId), reloaded.Items.Select(i => i.MaterialId));

        // Recycling moves only the two eligible materials to the bin.
        Assert.True(await service.ApplyAsync(cookie, "recycle", "all", 30, 0, default), service.LastError);
        Assert.Equal(new[] { "m2", "m3" }, _dy.Materials.Where(m => m.InBin).Select(m => m.Id));
        // With no age bound, the rescan lists only m4: m1 is in use, and m2 and m3 are now in the
        // bin.
        Assert.Equal(new[] { "m4" }, (await service.ScanAsync(cookie, "all", 0, refresh: true, default))!.Items.Select(i => i.MaterialId));

        // Purging the bin deletes m2 and m3 for good, leaving m1 and m4.
        Assert.True(await service.ApplyAsync(cookie, "purge-bin", "all", 0, 0, default), service.LastError);
        Assert.Equal(new[] { "m1", "m4" }, _dy.Materials.Select(m => m.Id));
    }
}
