using KuaishouUploader.Services;
using PlatformStandIn;
using Xunit;

namespace KuaishouUploader.Tests;

public class PlatformHttpTests : TestEnvironment
{
    [Fact]
    public async Task Requests_go_to_the_stand_in_with_the_cookie_file()
    {
        Server.Map("s.kwaixiaodian.com", "GET", "/rest/echo", r => StandInResponse.Json(new { result = 1, data = r.Cookies["token"] }));
        var cookieFile = Path.Combine(DataHome, "shop.storage.json");
        File.WriteAllText(cookieFile, "{\"cookies\":[{\"name\":\"token\",\"value\":\"abc\",\"domain\":\".kwaixiaodian.com\"}],\"origins\":[]}");

        using var client = PlatformHttp.CreateClient(cookieFile);
        var answer = await PlatformHttp.GetJsonAsync(client, "https://s.kwaixiaodian.com/rest/echo");

        Assert.Equal("abc", (string?)answer["data"]);
    }
}
