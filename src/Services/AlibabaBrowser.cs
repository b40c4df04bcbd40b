using Microsoft.Web.WebView2.Core;

namespace KuaishouUploader.Services;

/// <summary>
/// One WebView2 environment for every 1688 page (login, purchase, image search), so they share the
/// purchase account's login.
/// </summary>
public static class AlibabaBrowser
{
    private static (string Dir, Task<CoreWebView2Environment> Environment)? _environment;

    /// <summary>
    /// Kept per data folder: after a log-out another app user signs in within the same process,
    /// and must not get the previous user's 1688 login.
    /// </summary>
    public static Task<CoreWebView2Environment> GetEnvironmentAsync()
    {
        var dir = Path.Combine(UserDataService.Current.RootDir, "WebView2Data_Purchase1688");
        if (_environment is not { } cached || cached.Dir != dir)
            _environment = cached = (dir, CoreWebView2Environment.CreateAsync(null, dir));
        return cached.Environment;
    }
}
