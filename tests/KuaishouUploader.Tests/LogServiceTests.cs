/*
 * Tests LogService, a shared instance that keeps entries in memory, raises LogAdded for each one,
 * appends each to a daily file in the user's log folder under DataHome, and builds text filtered
 * by level.
 */
using KuaishouUploader.Services;
using Xunit;

namespace KuaishouUploader.Tests;

public class LogServiceTests : TestEnvironment
{
    [Fact]
    public void Entries_are_kept_written_to_the_daily_file_and_filtered()
    {
        UserDataService.Configure(new AuthSession { Username = "seller" });
        var log = LogService.Instance;
        // Instance is shared across tests, so earlier entries are cleared before counting.
        log.Clear();
        var added = new List<LogEntry>();
        log.LogAdded += added.Add;
        try
        {
            log.Info("开始上传");
            log.Warning("图片过大");
            log.Error("店铺 A 上传失败");
            // Log records the Success level.
            log.Log("商品 B 上传成功");
        }
        finally { log.LogAdded -= added.Add; }

        Assert.Equal(4, log.Logs.Count);
        // LogAdded fired once per entry, in the same order as Logs.
        Assert.Equal(log.Logs, added);
        Assert.Equal(LogLevel.Success, log.Logs[3].Level);

        Assert.StartsWith(DataHome, log.GetLogDir());
        // The file is named after today's date, with one line per entry in the order written.
        var lines = File.ReadAllLines(Path.Combine(log.GetLogDir(), $"{DateTime.Now:yyyy-MM-dd}.log"));
        Assert.Equal(4, lines.Length);
        Assert.Contains("店铺 A 上传失败", lines[2]);

        // errorsOnly keeps only the warning and the error, two lines. The full text has four.
        var errors = log.BuildText(null, errorsOnly: true);
        Assert.Equal(2, errors.Count(c => c == '\n'));
        Assert.Contains("图片过大", errors);
        Assert.Contains("店铺 A 上传失败", errors);
        Assert.Equal(4, log.BuildText(null, errorsOnly: false).Count(c => c == '\n'));
    }
}
