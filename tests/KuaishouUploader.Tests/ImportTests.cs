/*
 * Tests product import and dedupe. ProductParser turns JSON source files, from a folder or from a
 * list of files, into Product objects. ProductDedupService filters them against an existing list
 * and against the per-user upload record that UploadSettingsService keeps. TemplateService then
 * fills in article numbers. Every test works under the inherited DataHome after configuring
 * UserDataService for user "t", so upload records and settings never leak between users.
 */
using KuaishouUploader.Models;
using KuaishouUploader.Services;
using Xunit;

namespace KuaishouUploader.Tests;

public class ImportTests : TestEnvironment
{
    /// <summary>
    /// xUnit builds a new instance for each test, so this configuration runs before every test and
    /// keeps each test's data files separate.
    /// </summary>
    public ImportTests() => UserDataService.Configure(new AuthSession { Username = "t" });

    /// <summary>
    /// Records every progress report on the calling thread and in order, so the whole sequence can
    /// be compared exactly.
    /// </summary>
    private sealed class Collect : IProgress<(int, int)>
    {
        public List<(int, int)> Seen { get; } = new();
        public void Report((int, int) value) => Seen.Add(value);
    }

    /// <summary>
    /// Creates any missing parent folders, so a name such as "淘宝货源/sub/b.txt" works. It returns the
    /// full path because the tests compare it with Product.FilePath.
    /// </summary>
    private string Write(string name, string json)
    {
        var path = Path.Combine(DataHome, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, json);
        return path;
    }

    /// <summary>
    /// Minimal product whose title is derived from the id, so P("5") has the title "t5" and price
    /// 1.
    /// </summary>
    private static Product P(string sourceId, string articleNo = "") =>
        new() { SourceId = sourceId, ArticleNo = articleNo, Title = "t" + sourceId, Price = 1 };

    [Fact]
    public async Task A_folder_imports_its_good_files_with_their_fields_and_reports_the_broken_one()
    {
        // Uses camelCase keys, a price given as the string "12.5" and a title padded with spaces.
        // The assertions below show that the price is parsed to 12.5m and the title is trimmed to
        // "杯子".
        var cup = Write("淘宝货源/a.json", """{"sourceId":"101","title":" 杯子 ","price":"12.5","priceLow":10,"priceHigh":15,"stock":30,"images":["https://i/1.jpg"],"detailImages":["https://i/d.jpg"],"skusJson":"[{\"name\":\"红\"}]","sourceLabel":"已生图"}""");
        // A PascalCase array in a .txt file inside a subfolder, so import must recurse, accept
        // arrays and read .txt files.
        Write("淘宝货源/sub/b.txt", """[{"SourceId":"102","Title":"碗","Price":8,"SourceUrl":"https://detail.1688.com/offer/102.html"}]""");
        // Truncated JSON: it must be logged and skipped without failing the whole import.
        Write("淘宝货源/broken.json", """{"Title": """);
        // A .md file is not a source file: the progress total below is 3, not 4.
        Write("淘宝货源/notes.md", "not a source file");
        var log = new List<string>();
        Action<string> onLog = log.Add;
        var progress = new Collect();
        // DebugLog is a static event, so the handler is removed in finally to stop later tests
        // from writing into this list.
        ProductParser.DebugLog += onLog;
        List<Product> products;
        try { products = await new ProductParser().ImportFromDirectoryAsync(Path.Combine(DataHome, "淘宝货源"), progress); }
        finally { ProductParser.DebugLog -= onLog; }

        // Three steps, (1,3) through (3,3): the broken file counts toward progress even though it
        // yields no product.
        Assert.Equal(new[] { (1, 3), (2, 3), (3, 3) }, progress.Seen);
        Assert.Contains(log, m => m.Contains("broken.json"));
        Assert.Equal(2, products.Count);
        var c = products.Single(p => p.SourceId == "101");
        Assert.Equal(("杯子", 12.5m, 10m, 15m, 30), (c.Title, c.Price, c.PriceLow, c.PriceHigh, c.Stock));
        Assert.Equal(("https://i/1.jpg", "https://i/d.jpg", "[{\"name\":\"红\"}]", "已生图"),
            (c.MainImageUrl, c.DetailImages.Single(), c.SkusJson, c.SourceLabel));
        Assert.Equal(cup, c.FilePath);
        // With no URL in the file, an item.taobao.com link is built from sourceId 101. The second
        // file keeps its own 1688 URL and gets the default label "普通货源".
        Assert.Equal("https://item.taobao.com/item.htm?id=101", c.SourceUrlText);
        var b = products.Single(p => p.SourceId == "102");
        Assert.Equal(("https://detail.1688.com/offer/102.html", "普通货源"), (b.SourceUrlText, b.SourceLabel));
    }

    [Fact]
    public async Task Kuaishou_import_per_shop_drops_what_the_list_has_keeps_uploaded_and_fills_article_numbers()
    {
        // a.json holds ids 1, 2 and 3. b.json is empty and yields nothing, and the null progress
        // argument below is accepted.
        var files = new List<string>
        {
            Write("a.json", """[{"SourceId":"1","Title":"在列表","Price":3},{"SourceId":"2","Title":"新","Price":3},{"SourceId":"3","ArticleNo":"KS-3","Title":"有货号","Price":3}]"""),
            Write("b.json", "")
        };
        var incoming = await new ProductParser().ImportFromFilesAsync(files, null);
        var settings = new UploadSettingsService();
        // Records "2" as uploaded to 店A. In "shop" mode it is still kept, because only ids already
        // in the existing list are dropped.
        settings.MarkProductsUploaded("店A", new[] { "2" }, settings.LoadUploadedRecord());

        // The existing list holds "1", so exactly one incoming product is skipped.
        var kept = ProductDedupService.Filter(new List<Product> { P("1") }, incoming, out var skipped, "shop");
        // For 店A, "2" gets its SourceId as its article number and "3" keeps "KS-3". Their RowIndex
        // values 2 and 3 match their positions in a.json.
        TemplateService.ApplyToProducts(kept, new List<string> { "店A" });

        Assert.Equal(1, skipped);
        Assert.Equal(new[] { ("2", "2", 2), ("3", "KS-3", 3) }, kept.Select(p => (p.SourceId, p.ArticleNo, p.RowIndex)));
    }

    [Fact]
    public void Global_dedupe_also_drops_products_uploaded_to_any_shop()
    {
        var settings = new UploadSettingsService();
        // The upload is recorded for a different shop, 店B.
        settings.MarkProductsUploaded("店B", new[] { "2" }, settings.LoadUploadedRecord());

        // "global" mode also consults the upload record for every shop, so with an empty existing
        // list "2" is still dropped and only "5" remains.
        var kept = ProductDedupService.Filter(new List<Product>(), new List<Product> { P("2"), P("5") }, out var skipped, "global");

        Assert.Equal((1, "5"), (skipped, kept.Single().SourceId));
    }

    [Fact]
    public void An_unreadable_upload_record_or_settings_file_is_set_aside_not_overwritten_by_the_next_save()
    {
        // Truncated JSON written into both the upload record and the settings file.
        const string cut = """{"店A":{"1":"2026-""";
        var ctx = UserDataService.Current;
        var files = new[] { ctx.UploadedProductsFile, ctx.UploadSettingsFile }.Select(f => Write(Path.GetRelativePath(DataHome, f), cut)).ToList();
        var settings = new UploadSettingsService();
        // Loads, marks and saves in sequence. Each load of an unreadable file must move it aside
        // before any save writes a fresh file.
        settings.MarkProductsUploaded("店A", new[] { "2" }, settings.LoadUploadedRecord());
        settings.LoadSettings();
        settings.SaveSettings();

        foreach (var file in files)
            Assert.Equal(cut, File.ReadAllText(Assert.Single(Directory.GetFiles(Path.GetDirectoryName(file)!, Path.GetFileName(file) + ".corrupt_*"))));
    }

    [Fact]
    public void Without_auto_dedupe_only_repeats_within_the_batch_are_dropped()
    {
        // Ids are trimmed, so " 7 " and "7" collide and only the first is kept. Empty ids are
        // never treated as duplicates, so both stay.
        var kept = ProductDedupService.NormalizeAndDedupe(new List<Product> { P(" 7 "), P("7"), P(""), P("") });

        Assert.Equal(new[] { "7", "", "" }, kept.Select(p => p.SourceId));
    }
}
