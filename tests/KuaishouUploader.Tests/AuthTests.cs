using KuaishouUploader.Services;
using Xunit;

namespace KuaishouUploader.Tests;

// The stand-in setting is set (TestEnvironment) but must not reach the sign-in server, which has
// no stand-in: every request fails to reach auth.ksu-app.example and nobody gets in.
public class AuthTests : TestEnvironment
{
    private readonly AuthService _auth = new();

    public AuthTests() => UserDataService.ClearCurrent();

    private string SessionFile => Path.Combine(UserDataService.Current.DataRoot, "session.dat");

    // A file that looks like a saved session but that no server ever issued.
    private void CraftSessionFile() =>
        File.WriteAllText(SessionFile, $"{{\"Username\":\"seller\",\"Token\":\"t\",\"ConfirmedAtUtc\":\"{DateTime.UtcNow:O}\"}}");

    [Fact]
    public async Task Login_ignores_the_stand_in_setting_and_keeps_no_session()
    {
        var result = await _auth.LoginAsync(" seller ", "secret1");

        Assert.False(result.Success);
        Assert.True(result.IsNetworkError);
        Assert.Null(_auth.CurrentSession);
        Assert.Null(_auth.LoadSession());
        Assert.False(File.Exists(SessionFile));
    }

    [Fact]
    public async Task Registration_ignores_the_stand_in_setting()
    {
        var result = await _auth.RegisterAsync("seller", "secret1", "abcd-EFGH-1234-ijkl", "a@b.c");

        Assert.False(result.Success);
        Assert.True(result.IsNetworkError);
        Assert.Null(_auth.CurrentSession);
    }

    [Fact]
    public void Logout_forgets_the_saved_session()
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
    public async Task A_saved_session_no_server_confirmed_lets_nobody_in()
    {
        Assert.False((await _auth.ValidateCachedSessionAsync()).Success);

        CraftSessionFile();
        var crafted = await _auth.ValidateCachedSessionAsync();

        Assert.False(crafted.Success);
        Assert.Null(_auth.CurrentSession);
    }
}
