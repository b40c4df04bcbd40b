/*
 * Tests UpdateService against an UpdateStandIn bound to Server. CheckAsync compares the served
 * version with CurrentVersion. PrepareIncrementalUpdateAsync takes that check result and stages
 * under DataHome only the served files whose content differs from, or is missing beside, the
 * running program, reporting progress up to 100.
 */
using System.Text;
using KuaishouUploader.Services;
using PlatformStandIn;
using Xunit;

namespace KuaishouUploader.Tests;

public class UpdateServiceTests : TestEnvironment
{
    private readonly UpdateStandIn _server;
    /// <summary>
    /// Built once per test instance, since xUnit creates a new instance for each test.
    /// </summary>
    private readonly UpdateService _updates = new(new AuthService());

    public UpdateServiceTests()
    {
        UserDataService.Configure(new AuthSession { Username = "seller" });
        // The update log served with every version check.
        _server = new UpdateStandIn(Server) { Log = "修复上传失败的问题" };
    }

    [Fact]
    public async Task Newer_version_is_an_update_with_its_log_and_the_same_version_is_not()
    {
        _server.Version = "99.0.0";
        var newer = await _updates.CheckAsync();
        Assert.True(newer.Success);
        Assert.True(newer.HasUpdate);
        Assert.Equal("99.0.0", newer.LatestVersion);
        Assert.Equal("修复上传失败的问题", newer.UpdateLog);

        // Serving the program's own version is a successful check with no update.
        _server.Version = _updates.CurrentVersion;
        var same = await _updates.CheckAsync();
        Assert.True(same.Success);
        Assert.False(same.HasUpdate);
    }

    [Fact]
    public async Task Only_differing_files_are_staged_with_the_served_content()
    {
        _server.Version = "99.0.0";
        // The program's own assembly sits beside the tests unchanged; the other two differ or are new.
        _server.Files["KuaishouUploader.dll"] = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "KuaishouUploader.dll"));
        // Content that differs from the local Newtonsoft.Json.dll, so it must be staged.
        _server.Files["Newtonsoft.Json.dll"] = Encoding.UTF8.GetBytes("new build");
        // A path with a folder, staged as data/readme.txt under the staging folder.
        _server.Files["data/readme.txt"] = Encoding.UTF8.GetBytes("新版本说明");
        var reported = new List<double>();

        // The staging plan is built from the result of a fresh check.
        var plan = await _updates.PrepareIncrementalUpdateAsync(await _updates.CheckAsync(), new SyncProgress(reported.Add));

        Assert.Equal(new[] { "Newtonsoft.Json.dll", "data/readme.txt" }, plan.NeededFiles.OrderBy(f => f, StringComparer.Ordinal));
        Assert.StartsWith(DataHome, plan.StagingDir);
        Assert.Equal("new build", File.ReadAllText(Path.Combine(plan.StagingDir, "Newtonsoft.Json.dll")));
        Assert.Equal("新版本说明", File.ReadAllText(Path.Combine(plan.StagingDir, "data", "readme.txt")));
        // The unchanged assembly is neither listed nor written to staging.
        Assert.False(File.Exists(Path.Combine(plan.StagingDir, "KuaishouUploader.dll")));
        Assert.Equal(100, reported[^1]);
    }

    private sealed class SyncProgress(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }
}
