/*
 * Runs UploadService's multi-shop upload against a simulated distribution site and brand-check AI
 * endpoint on the per-test server. Each job comes from Job, which writes a cookie file per shop id
 * and gives products priced 40 with neutral pricing and one worker. Tests then change pricing,
 * image trimming, limits, stopping or brand checks. They read the outcome from the returned
 * result, each product's Status and the goods the site stored. The brand tests also show that
 * BrandCheckService keeps decided answers on file for a later instance and keeps no undecided
 * ones.
 */
using KuaishouUploader.Models;
using KuaishouUploader.Services;
using PlatformStandIn;
using Xunit;

namespace KuaishouUploader.Tests;

public class UploadTests : TestEnvironment
{
    private readonly JstUploadStandIn _jst;
    private readonly AiStandIn _ai;
    private readonly UploadService _upload = new();

    public UploadTests()
    {
        _jst = new JstUploadStandIn(Server);
        _ai = new AiStandIn(Server);
        UserDataService.Configure(new AuthSession { Username = "seller" });
    }

    private UploadService.ShopUploadJob Job(string shop, string jstShopId, int count, List<Product>? succeeded = null)
    {
        // Each JST shop id gets its own cookie file holding that id.
        var cookie = Path.Combine(DataHome, jstShopId + ".json");
        File.WriteAllText(cookie, "{\"cookies\":[{\"name\":\"u_id\",\"value\":\"" + jstShopId + "\"}]}");
        return new UploadService.ShopUploadJob
        {
            Shop = new Shop { ShopName = shop },
            Account = new JstAccount { Alias = "acc-" + shop, CookieFilePath = cookie },
            BoundShop = new BoundShop { ShopId = jstShopId },
            Products = Enumerable.Range(1, count).Select(i => new Product { SourceId = shop + i, Title = "商品" + i, Price = 40 }).ToList(),
            PriceMultiply = 1, PriceDiscount = 1, Concurrency = 1,
            OnProductSucceeded = p => { lock (_jst) succeeded?.Add(p); }
        };
    }

    [Fact]
    public async Task Two_products_reach_the_shop_priced_prefixed_and_cut()
    {
        var succeeded = new List<Product>();
        var job = Job("店A", "J1", 2, succeeded);
        job.PriceMultiply = 1.5m; job.PriceAdd = 6m; job.PriceDiscount = 0.8m;
        job.Shop.FreightTemplateId = "T9";
        foreach (var p in job.Products)
        {
            // Four main and three detail pictures are trimmed below: one main picture from each
            // end, and five asked from the start of the details.
            p.Images = new() { "m1", "m2", "m3", "m4" };
            p.DetailImages = new() { "d1", "d2", "d3" };
        }
        _upload.TitlePrefix = "【现货】";
        _upload.PriceTail99 = true;
        _upload.DropMainFirst = 1; _upload.DropMainLast = 1; _upload.DropDetailFirst = 5;
        _upload.NoSevenDayReturn = true;

        var result = await _upload.StartMultiShopUploadAsync(new() { job }, 0);

        Assert.Equal(2, result.TotalSuccess);
        Assert.Equal(2, result.PerShop.Single().Success);
        Assert.Equal(2, succeeded.Count);
        Assert.All(job.Products, p => Assert.Equal("成功", p.Status));
        // Both products are distributed to J1 with the shop's freight template T9.
        Assert.Equal(2, _jst.Distributed.Count(d => d.ShopId == "J1" && d.FreightTemplateId == "T9"));
        foreach (var goods in _jst.Goods.Values)
        {
            // 40 × 1.5 + 6 = 66 to pay; ÷ 0.8 = 82.50 listed; .99 tail → 82.99.
            Assert.Equal(82.99m, (decimal)goods["price"]!);
            Assert.Equal(66m, (decimal)goods["salePrice"]!);
            Assert.StartsWith("【现货】商品", (string)goods["title"]!);
            // DropMainFirst 1 and DropMainLast 1 remove m1 and m4.
            Assert.Equal(new[] { "m2", "m3" }, goods["mainImages"]!.ToObject<string[]>());
            // Five asked, but one detail picture is always kept.
            Assert.Equal(new[] { "d3" }, goods["detailImages"]!.ToObject<string[]>());
            Assert.False((bool)goods["sevenDayReturn"]!);
        }
    }

    [Fact]
    public async Task Daily_limit_ends_that_shop_only()
    {
        // J1 accepts one product a day, while J2 has no limit.
        _jst.DailyLimit["J1"] = 1;
        var limited = Job("店A", "J1", 3);
        var other = Job("店B", "J2", 3);

        var result = await _upload.StartMultiShopUploadAsync(new() { limited, other }, 0);

        var a = result.PerShop.Single(r => r.ShopName == "店A");
        Assert.True(a.DailyLimitReached);
        // Success plus failure is 2 of 3, so 店A's third product is counted neither way. 店B uploads
        // all three, for a total of 4.
        Assert.Equal((1, 1), (a.Success, a.Failed));
        // Two goods records reach J1 although only one product succeeded.
        Assert.Equal(2, _jst.Goods.Values.Count(g => (string?)g["shopId"] == "J1"));
        var b = result.PerShop.Single(r => r.ShopName == "店B");
        Assert.Equal(3, b.Success);
        Assert.False(b.DailyLimitReached);
        Assert.Equal(4, result.TotalSuccess);
    }

    [Fact]
    public async Task Stop_leaves_the_rest_unstarted()
    {
        var job = Job("店A", "J1", 3);
        // Stop is called from the first success; with Concurrency 1, the other two never start and
        // end as 已取消.
        job.OnProductSucceeded = _ => _upload.Stop();

        var result = await _upload.StartMultiShopUploadAsync(new() { job }, 0);

        Assert.Equal(1, result.TotalSuccess);
        Assert.Single(_jst.Goods);
        Assert.All(job.Products.Skip(1), p => Assert.Equal("已取消", p.Status));
        Assert.False(_upload.IsUploading);
    }

    /// <summary>
    /// Two comma-separated keys; each test decides through ValidKeys which one the server accepts.
    /// </summary>
    private static UploadSettings BrandSettings(bool failOpen = false) => new()
    {
        BrandCheckEnabled = true, NvidiaApiKeys = "bad-key, good-key", BrandCheckFailOpen = failOpen,
        BrandCheckMaxRetries = 2, BrandCheckTimeoutSeconds = 10
    };

    [Fact]
    public async Task A_branded_product_is_skipped_and_remembered()
    {
        // Only the second listed key is accepted, so any answer must come through it.
        _ai.ValidKeys.Add("good-key");
        _ai.BrandWords.Add("耐克");
        var brand = new BrandCheckService();
        var settings = BrandSettings();
        var job = Job("店A", "J1", 2);
        job.Products[0].Title = "耐克 跑步鞋";
        job.Products[1].Images = new() { "https://img/plain.jpg" };
        _upload.BrandCheckEnabled = true;
        _upload.BrandCheckBeforeUploadAsync = (p, t) => brand.CheckProductAsync(p, settings, true, t);

        var result = await _upload.StartMultiShopUploadAsync(new() { job }, 0);

        // The branded product is skipped, not failed: TotalFailed stays 0 and only 商品2 reaches the
        // site.
        Assert.Equal(1, result.TotalSuccess);
        Assert.Equal(0, result.TotalFailed);
        Assert.Equal("已跳过(品牌检测未通过)", job.Products[0].Status);
        Assert.Contains("耐克", job.Products[0].BrandCheckResult);
        Assert.Equal("商品2", (string)_jst.Goods.Values.Single()["title"]!);
        // The answer is on file: a new service (a restarted program) knows it without asking.
        var later = new BrandCheckService();
        // A new instance reads both answers from file: a failure for the branded item and Passed
        // for the other.
        Assert.True(later.HasFailed(job.Products[0]));
        Assert.Equal(BrandCheckStatus.Passed, later.GetRecord(job.Products[1])!.Status);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task An_unanswered_check_follows_fail_open_and_is_not_kept(bool failOpen)
    {
        // No key is valid here, so the check gets no answer and BrandCheckFailOpen alone decides.
        var brand = new BrandCheckService();
        var settings = BrandSettings(failOpen);
        var job = Job("店A", "J1", 1);
        _upload.BrandCheckEnabled = true;
        _upload.BrandCheckBeforeUploadAsync = (p, t) => brand.CheckProductAsync(p, settings, true, t);

        var result = await _upload.StartMultiShopUploadAsync(new() { job }, 0);

        // Blocked for want of an answer is a failure the next run retries, not a brand skip.
        Assert.Equal((failOpen ? 1 : 0, failOpen ? 0 : 1), (result.TotalSuccess, result.TotalFailed));
        Assert.Contains(failOpen ? "已放行" : "已拦截", job.Products[0].BrandCheckResult);
        // An undecided check leaves no record, so the product is checked again next time.
        Assert.Null(brand.GetRecord(job.Products[0]));
    }

    [Fact]
    public async Task Precheck_asks_zhipu_in_the_background()
    {
        _ai.ValidKeys.Add("good-key");
        _ai.BrandWords.Add("耐克");
        var brand = new BrandCheckService();
        var products = new List<Product>
        {
            new() { SourceId = "1", Title = "耐克 水杯", Images = new() { "https://img/a.jpg" } },
            new() { SourceId = "2", Title = "毛巾" }
        };
        var done = new TaskCompletionSource();
        int count = 0;
        // ProductChecked may fire on background threads, hence Interlocked; the task completes on
        // the second check.
        brand.ProductChecked += (_, _) => { if (Interlocked.Increment(ref count) == 2) done.TrySetResult(); };

        brand.StartPrecheck(products, new UploadSettings { BrandCheckEnabled = true, ZhipuApiKeys = "good-key", BrandCheckModel = "glm-4-flash" });
        // Waits up to 20 seconds for both background checks before stopping the precheck.
        await done.Task.WaitAsync(TimeSpan.FromSeconds(20));
        brand.StopPrecheck();

        Assert.True(brand.HasFailed(products[0]));
        Assert.False(brand.HasFailed(products[1]));
        // Only Zhipu keys are set, so every recorded request must have gone to that one host.
        Assert.All(Server.Received, r => Assert.Equal("open.bigmodel.cn", r.Host));
    }
}
