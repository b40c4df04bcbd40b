using KuaishouUploader.Models;
using KuaishouUploader.Services;
using PlatformStandIn;
using Xunit;

namespace KuaishouUploader.Tests;

public class DouyinOrderTests : TestEnvironment
{
    private readonly DouyinOrderStandIn _douyin;
    private readonly string _cookieFile;

    public DouyinOrderTests()
    {
        UserDataService.Configure(new AuthSession { Username = "dyorder" });
        _douyin = new DouyinOrderStandIn(Server);
        _cookieFile = WriteCookies("shop.storage.json", ("sessionid", "dy-session"));
        for (var i = 1; i <= 3; i++)
        {
            _douyin.Orders.Add(new DouyinOrderStandIn.Order
            {
                OrderId = "O" + i, ProductId = "P" + i, ProductName = "纯棉宽松短袖T恤 " + i, PayFen = 1990,
                Created = DateTime.Now.AddMinutes(-i), MaskedName = "张**", Name = "张三", Mobile = "13800000000", Ext = "1234",
                Province = "广东省", City = "深圳市", Town = "南山区", Detail = "科技园1号", Image = "https://img.example/p" + i + ".jpg"
            });
        }
    }

    /// <summary>
    /// Writes a browser storage file of the form {"cookies":[{name,value,domain}],"origins":[]}
    /// under DataHome and returns its path. Names and values go in without JSON escaping, so they
    /// must not contain quotes or backslashes.
    /// </summary>
    private string WriteCookies(string name, params (string Name, string Value)[] cookies)
    {
        var file = Path.Combine(DataHome, name);
        var list = string.Join(",", cookies.Select(c => $"{{\"name\":\"{c.Name}\",\"value\":\"{c.Value}\",\"domain\":\".x.com\"}}"));
        File.WriteAllText(file, "{\"cookies\":[" + list + "],\"origins\":[]}");
        return file;
    }

    [Fact]
    public async Task Orders_are_pulled_over_pages_and_reload_with_their_purchase_status()
    {
        var service = new DouyinOrderService();
        var orders = await service.FetchOrdersAsync("店A", _cookieFile, "all", 5, 2, CancellationToken.None);
        Assert.Equal(new[] { "O1", "O2", "O3" }, orders.Select(o => o.OrderId));
        // PayFen 1990 is in fen, so the amount comes back as 1990 ÷ 100 = 19.90 yuan.
        Assert.Equal(19.90m, orders[0].PayAmount);
        Assert.Equal("to-purchase", orders[0].StatusBucket);

        service.UpsertOrdersState(orders);
        // The record is later looked up under the key "店A|O2", that is shop and order id joined by
        // "|"; its 已拍单 status moves O2 from the to-purchase bucket to purchased on reload.
        service.SavePurchaseRecords(new[] { new DouyinPurchaseRecord { ShopName = "店A", OrderId = "O2", PurchaseStatus = "已拍单", PurchaseOrderId = "PO9" } });

        var reloaded = new DouyinOrderService().LoadOrdersState();
        Assert.Equal(3, reloaded.Count);
        var o2 = reloaded.Single(o => o.OrderId == "O2");
        Assert.Equal("已拍单", o2.PurchaseStatus);
        Assert.Equal("purchased", o2.StatusBucket);
        Assert.Equal("PO9", new DouyinOrderService().LoadPurchaseRecords()["店A|O2"].PurchaseOrderId);
    }

    [Fact]
    public async Task An_expired_shop_login_fails_the_pull_and_the_receiver_read()
    {
        // The sessionid here differs from the "dy-session" the constructor wrote, so both the
        // order pull and the receiver read must throw InvalidOperationException.
        var expired = WriteCookies("old.storage.json", ("sessionid", "stale"));
        var service = new DouyinOrderService();
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.FetchOrdersAsync("店A", expired, "all", 1, 10, CancellationToken.None));
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.FetchReceiverAsync("O1", expired));
    }

    [Fact]
    public async Task Receiver_is_read_in_plain_text()
    {
        var receiver = await new DouyinOrderService().FetchReceiverAsync("O1", _cookieFile);
        Assert.Equal(("张三", "13800000000", "1234"), (receiver.Name, receiver.Mobile, receiver.Ext));
        Assert.Equal("广东省 深圳市 南山区", receiver.Region);
        Assert.Equal("科技园1号", receiver.Detail);
    }

    [Fact]
    public void Sources_come_from_the_upload_record_and_from_the_most_similar_source_product()
    {
        // The map keeps only the offer id taken from the link, not the link itself.
        DouyinOrderService.RecordProductOffer("P1", "https://detail.1688.com/offer/600000001.html");
        Assert.Equal("600000001", new DouyinOrderService().LoadDouyinProductOfferMap()["P1"]);

        var settings = new UploadSettingsService();
        settings.SetActiveProductsFile(SourceLibraryService.FileOf(SourcePlatform.Kuaishou, SourceLibraryService.ActiveId(SourcePlatform.Kuaishou)));
        settings.SaveProductList(new List<Product>
        {
            new() { Price = 10, FilePath = "src.json", Title = "不锈钢保温杯", SourceId = "600000002", ProductId = "a" },
            new() { Price = 10, FilePath = "src.json", Title = "纯棉宽松短袖T恤 男款", SourceId = "600000003", ProductId = "b" },
            new() { Price = 10, FilePath = "src.json", Title = "纯棉短袖", SourceUrl = "https://detail.1688.com/offer/600000004.html", ProductId = "c" }
        });
        settings.FlushProductList();

        // For the title "纯棉宽松短袖T恤" with a limit of 2, the cup "a" is left out, "b" is matched
        // through its SourceId, and "c" is matched through the id in its SourceUrl, because it has
        // no SourceId. The closest match must score at least 0.62.
        var candidates = new DouyinOrderService().FindSourceCandidates("纯棉宽松短袖T恤", 2);
        Assert.Equal(new[] { "600000003", "600000004" }, candidates.Select(c => c.OfferId));
        Assert.True(candidates[0].Score >= 0.62);
    }

    /// <summary>
    /// The cases cover an id in an /offer/ID.html path, an offerId query value, bare digits with
    /// surrounding spaces trimmed, and text with no id, which gives null.
    /// </summary>
    [Theory]
    [InlineData("https://detail.1688.com/offer/123456789.html?spm=a", "123456789")]
    [InlineData("https://m.1688.com/page/x.html?offerId=987654321", "987654321")]
    [InlineData(" 123456789 ", "123456789")]
    [InlineData("看看这个", null)]
    public void Offer_id_is_read_from_links_and_plain_text(string text, string? expected) =>
        Assert.Equal(expected, DouyinOrderService.ExtractOfferId(text));

    [Fact]
    public void Login_state_counts_only_a_signed_in_member()
    {
        // __cn_logon_id__ is URL-encoded; LoginNameOf must return it decoded as "采购01".
        var signedIn = new List<(string, string)> { ("cookie2", "c"), ("__cn_logon__", "true"), ("__cn_logon_id__", "%E9%87%87%E8%B4%AD01") };
        Assert.True(AlibabaLoginState.IsAuthed(signedIn));
        Assert.Equal("采购01", AlibabaLoginState.LoginNameOf(signedIn));
        // Sign-in needs __cn_logon__ equal to "true": a "false" flag fails, and so does a login id
        // with no flag at all.
        Assert.False(AlibabaLoginState.IsAuthed(new List<(string, string)> { ("cookie2", "c"), ("__cn_logon__", "false") }));
        Assert.False(AlibabaLoginState.IsAuthed(new List<(string, string)> { ("__cn_logon_id__", "x") }));

        // Nothing has been saved yet, so Read reports signed out. After Save, the same cookies
        // read back as signed in, with the decoded name.
        Assert.False(AlibabaLoginState.Read().LoggedIn);
        AlibabaLoginState.Save(signedIn.Select(p => new AlibabaLoginState.CookieSnap(p.Item1, p.Item2, ".1688.com", "/", DateTime.Now.AddDays(1), false, false)).ToList());
        var info = AlibabaLoginState.Read();
        Assert.True(info.LoggedIn);
        Assert.Equal("采购01", info.LoginName);
    }

    [Fact]
    public async Task Receiver_becomes_the_default_1688_address_once()
    {
        var alibaba = new Alibaba1688StandIn(Server);
        alibaba.Addresses.Add(new Newtonsoft.Json.Linq.JObject { ["addressId"] = 1, ["fullName"] = "旧地址", ["isDefault"] = true });
        var receiver = new Alibaba1688AddressClient.Receiver { Name = "张三", Mobile = "13800000000", Ext = "1234", Province = "广东省", City = "深圳市", District = "南山区", Detail = "科技园1号" };

        // With no 1688 login saved, EnsureDefaultAddressAsync throws before adding any address.
        await Assert.ThrowsAsync<InvalidOperationException>(() => new Alibaba1688AddressClient().EnsureDefaultAddressAsync(receiver));

        AlibabaLoginState.Save(new List<AlibabaLoginState.CookieSnap>
        {
            new("cookie2", "c", ".1688.com", "/", DateTime.Now.AddDays(1), true, true),
            new("_m_h5_tk", "tok123_1700000000000", ".1688.com", "/", DateTime.Now.AddDays(1), false, true)
        });
        await new Alibaba1688AddressClient().EnsureDefaultAddressAsync(receiver);
        // The first call added the receiver as a second, default address. Making the old address
        // default again lets the second call show that it finds the existing entry (its message
        // contains 已有) instead of adding a third. The call also sets that entry back to default,
        // so the count stays at 2.
        alibaba.Addresses[0]["isDefault"] = true;
        alibaba.Addresses[1]["isDefault"] = false;
        var again = await new Alibaba1688AddressClient().EnsureDefaultAddressAsync(receiver);

        Assert.Equal(2, alibaba.Addresses.Count);
        // The stored full name is the receiver's name with the extension in square brackets.
        Assert.Equal("张三[1234]", (string?)alibaba.Addresses[1]["fullName"]);
        Assert.True((bool?)alibaba.Addresses[1]["isDefault"]);
        Assert.Contains("已有", again.Message);
    }
}
