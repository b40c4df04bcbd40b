using Microsoft.Web.WebView2.Core;

namespace KuaishouUploader.Services;

/// <summary>
/// One WebView2 environment for every 1688 page (login, purchase, image search), so they share the
/// purchase account's login.
/// </summary>
public static class AlibabaBrowser
{
    private static Task<CoreWebView2Environment>? _environment;

    public static Task<CoreWebView2Environment> GetEnvironmentAsync() =>
        _environment ??= CoreWebView2Environment.CreateAsync(null,
            Path.Combine(UserDataService.Current.RootDir, "WebView2Data_Purchase1688"));
}
