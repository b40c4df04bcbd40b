/*
 * Checks the per-platform product lists kept by SourceLibraryService, together with the product
 * file UploadSettingsService writes for the active list. Calling UserDataService.Configure again
 * for the same user acts as a restart. Anything asserted after that call must therefore have been
 * read back from disk.
 */
using KuaishouUploader.Models;
using KuaishouUploader.Services;
using Xunit;

namespace KuaishouUploader.Tests;

public class SourceListTests : TestEnvironment
{
    [Fact]
    public void Lists_are_created_renamed_switched_and_deleted_and_the_active_one_survives_a_restart()
    {
        UserDataService.Configure(new AuthSession { Username = "t" });
        var k = SourcePlatform.Kuaishou;
        // A fresh user starts on the list with Id default, whose file is the user's
        // ProductListFile.
        Assert.Equal("default", SourceLibraryService.ActiveId(k));
        Assert.Equal(UserDataService.Current.ProductListFile, SourceLibraryService.FileOf(k, "default"));

        var a = SourceLibraryService.Create(k, "夏季");
        // A duplicate name yields a distinct name rather than a clash.
        var b = SourceLibraryService.Create(k, "夏季");
        Assert.NotEqual(a.Name, b.Name);
        // The window switches to a new list itself; Create must not, or the old list goes unsaved.
        Assert.Equal("default", SourceLibraryService.ActiveId(k));
        // The new name is trimmed, so 冬季 is taken and b cannot have it; a blank name is refused as
        // well.
        Assert.True(SourceLibraryService.Rename(k, a.Id, " 冬季 "));
        Assert.False(SourceLibraryService.Rename(k, b.Id, "冬季"));
        Assert.False(SourceLibraryService.Rename(k, b.Id, " "));

        // As SwitchSourceListAsync: activate, point the settings service at the list's file, save.
        SourceLibraryService.SetActive(k, a.Id);
        var settings = new UploadSettingsService();
        settings.SetActiveProductsFile(SourceLibraryService.FileOf(k, SourceLibraryService.ActiveId(k)));
        settings.SaveProductList(new List<Product> { new() { Title = "杯子", Price = 5, SourceId = "1", FilePath = "a.json" } });
        settings.FlushProductList();
        SourceLibraryService.UpdateCount(k, a.Id, 1);

        // Neither the active list nor default can be deleted, but the inactive b can. Another
        // platform's active list stays on default.
        Assert.False(SourceLibraryService.Delete(k, a.Id));
        Assert.False(SourceLibraryService.Delete(k, "default"));
        Assert.True(SourceLibraryService.Delete(k, b.Id));
        Assert.Equal("default", SourceLibraryService.ActiveId(SourcePlatform.Douyin));

        UserDataService.Configure(new AuthSession { Username = "t" });
        var active = SourceLibraryService.GetActive(k);
        Assert.Equal(("冬季", 1), (active.Name, active.Count));
        // After the restart, the active list's name and count and the order default then a are all
        // read back. The product went to a's file, so the default file was never created.
        Assert.Equal(new[] { "default", a.Id }, SourceLibraryService.GetLists(k).Select(l => l.Id));
        var reloaded = new UploadSettingsService();
        reloaded.SetActiveProductsFile(SourceLibraryService.FileOf(k, active.Id));
        Assert.Equal("杯子", Assert.Single(reloaded.LoadProductList()).Title);
        Assert.False(File.Exists(UserDataService.Current.ProductListFile));
    }

    [Fact]
    public void A_cleared_list_loads_empty_from_a_new_UploadSettingsService()
    {
        UserDataService.Configure(new AuthSession { Username = "t" });
        var settings = new UploadSettingsService();
        // Two writes, so a .bak_ copy exists beside the .bak_clear_ copy the clear makes.
        settings.SaveProductList(new List<Product> { new() { Title = "杯子", Price = 5, SourceId = "1", FilePath = "a.json" } });
        settings.FlushProductList();
        settings.SaveProductList(new List<Product> { new() { Title = "盘子", Price = 6, SourceId = "2", FilePath = "b.json" } });
        settings.FlushProductList();
        settings.ClearProductList();

        // After a clear, a new service loads nothing even though backup copies lie beside the
        // file.
        Assert.Empty(new UploadSettingsService().LoadProductList());
    }
}
