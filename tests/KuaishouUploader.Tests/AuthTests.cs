using KuaishouUploader.Services;
using PlatformStandIn;
using Xunit;

namespace KuaishouUploader.Tests;

public class AuthTests : TestEnvironment
{
    private readonly AuthService _auth = new();

    public AuthTests()
    {
        UserDataService.ClearCurrent();
        _ = new AuthStandIn(Server);
    }

    private string SessionFile => Path.Combine(UserDataService.Current.DataRoot, "session.dat");

    // A file that looks like a saved session but that no server ever issued.
    private void CraftSessionFile() =>
        File.WriteAllText(SessionFile, $"{{\"Username\":\"seller\",\"Token\":\"t\",\"ConfirmedAtUtc\":\"{DateTime.UtcNow:O}\"}}");

    [Fact]
    public async Task J1_refused_login_keeps_no_session()
    {
        var result = await _auth.LoginAsync(" seller ", "secret1");

        Assert.False(result.Success);
        Assert.False(result.IsNetworkError);
        Assert.Equal("账号 seller 不存在或密码错误", result.Message);
        Assert.Null(_auth.CurrentSession);
        Assert.Null(_auth.LoadSession());
        Assert.False(File.Exists(SessionFile));
    }

    [Fact]
    public async Task J2_refused_registration_gives_the_servers_message()
    {
        var result = await _auth.RegisterAsync("seller", "secret1", "abcd-EFGH-1234-ijkl", "a@b.c");

        Assert.False(result.Success);
        Assert.Equal("激活码 ABCD-**** 无效或已被使用", result.Message);
        Assert.Null(_auth.CurrentSession);
    }

    [Fact]
    public void J3_logout_forgets_the_saved_session()
    {
        CraftSessionFile();
        Assert.Equal("seller", _auth.LoadSession()?.Username);
        // Reading the file signs nobody in.
        Assert.Null(_auth.CurrentSession);

        _auth.Logout();

        Assert.Null(_auth.CurrentSession);
        Assert.Null(_auth.LoadSession());
    }

    [Fact]
    public async Task A_saved_session_the_server_refuses_is_dropped()
    {
        CraftSessionFile();

        var result = await _auth.ValidateCachedSessionAsync();

        Assert.False(result.Success);
        Assert.Null(_auth.CurrentSession);
        Assert.Null(_auth.LoadSession());
    }

    [Fact]
    public async Task Unreachable_server_is_a_network_error_and_lets_nobody_in()
    {
        Environment.SetEnvironmentVariable(PlatformHttp.StandInVariable, "http://127.0.0.1:1");

        var login = await _auth.LoginAsync("seller", "secret1");
        Assert.False(login.Success);
        Assert.True(login.IsNetworkError);

        var noSession = await _auth.ValidateCachedSessionAsync();
        Assert.False(noSession.Success);

        // A session file the server never issued is not trusted offline either.
        CraftSessionFile();
        var crafted = await _auth.ValidateCachedSessionAsync();
        Assert.False(crafted.Success);
        Assert.Null(_auth.CurrentSession);
    }
}
