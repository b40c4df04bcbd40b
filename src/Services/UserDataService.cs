using System.Security.Cryptography;
using System.Text;

namespace KuaishouUploader.Services;

/// <summary>
/// Chooses the data folders of the signed-in user. Every account gets its own root under the local
/// application data folder, so shops, cookies and browser profiles of two accounts never mix.
/// </summary>
public static class UserDataService
{
    private const string AppFolderName = "KuaishouUploader";
    private static readonly object Gate = new();
    private static UserDataContext? _configured;
    private static UserDataContext? _noUser;

    /// <summary>
    /// The configured user's context; before Configure (or after ClearCurrent) the no-user context.
    /// Never null.
    /// </summary>
    public static UserDataContext Current
    {
        get
        {
            lock (Gate)
            {
                if (_configured != null) return _configured;
                // Rebuilt when the local app data folder moved (on Linux it follows XDG_DATA_HOME),
                // so the no-user context always points at the folder in force.
                var dataRoot = DataRootPath();
                if (_noUser == null || _noUser.DataRoot != dataRoot) _noUser = Build(null);
                return _noUser;
            }
        }
    }

    public static void Configure(AuthSession? session)
    {
        var context = Build(string.IsNullOrWhiteSpace(session?.Username) ? null : session!.Username);
        lock (Gate) _configured = context;
    }

    public static void ClearCurrent()
    {
        lock (Gate) _configured = null;
    }

    /// <summary>
    /// Empties a WebView2 profile folder (cookies, cache, storage) so the next login starts clean.
    /// Only folders inside the program's data root are touched; files still held by a closing
    /// browser process are left for the next reset.
    /// </summary>
    public static void ResetProfileStorage(string webViewDataDir)
    {
        if (string.IsNullOrWhiteSpace(webViewDataDir)) return;
        var dir = Path.GetFullPath(webViewDataDir);
        var root = Path.GetFullPath(DataRootPath()) + Path.DirectorySeparatorChar;
        if (!dir.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return;
        Directory.CreateDirectory(dir);
        foreach (var entry in new DirectoryInfo(dir).EnumerateFileSystemInfos())
        {
            try
            {
                if (entry is DirectoryInfo sub) sub.Delete(recursive: true);
                else entry.Delete();
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        Directory.CreateDirectory(dir);
    }

    /// <summary>
    /// Writes a data file beside its target and moves it over, so a crash mid-write never leaves a
    /// half file (which would lose the whole file on the next start).
    /// </summary>
    internal static void WriteAllTextAtomically(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, text);
        File.Move(tmp, path, overwrite: true);
    }

    private static string DataRootPath() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppFolderName);

    /// <summary>
    /// A readable, file-system-safe folder name for the account, plus a short hash of the name, so
    /// two names that clean up to the same text still get different folders.
    /// </summary>
    private static string UserKeyOf(string username)
    {
        var name = username.Trim().ToLowerInvariant();
        var invalid = Path.GetInvalidFileNameChars();
        var safe = new string(name.Select(c => invalid.Contains(c) || char.IsWhiteSpace(c) ? '_' : c).ToArray());
        if (safe.Length > 32) safe = safe[..32];
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(name)))[..8].ToLowerInvariant();
        return safe + "_" + hash;
    }

    private static UserDataContext Build(string? username)
    {
        var dataRoot = DataRootPath();
        var userKey = username == null ? "" : UserKeyOf(username);
        // Users live under users/, the no-user context beside it, so no account name can land on it.
        var root = username == null ? Path.Combine(dataRoot, "guest") : Path.Combine(dataRoot, "users", userKey);
        string P(string name) => Path.Combine(root, name);

        var context = new UserDataContext
        {
            UserKey = userKey,
            DataRoot = dataRoot,
            RootDir = root,
            KuaishouCookieDir = P("Cookies"),
            JstCookieDir = P("JstCookies"),
            DouyinCookieDir = P("DouyinCookies"),
            KuaishouWebViewDir = P("WebView2Data"),
            JstWebViewDir = P("WebView2Data_Jst"),
            DouyinWebViewDir = P("WebView2Data_Douyin"),
            KuaishouShopWebViewDir = P("WebView2Data_KuaishouShop"),
            DouyinShopWebViewDir = P("WebView2Data_DouyinShop"),
            KuaishouLoginWebViewDir = P("WebView2Data_KuaishouLogin"),
            DouyinLoginWebViewDir = P("WebView2Data_DouyinLogin"),
            BindWebViewDir = P("WebView2Data_Bind"),
            BuyerWebViewDir = P("WebView2Data_Buyer"),
            ShopsConfigFile = P("shops.json"),
            JstConfigFile = P("jst_accounts.json"),
            UploadSettingsFile = P("upload_settings.json"),
            UploadedProductsFile = P("uploaded_products.json"),
            ProductListFile = P("product_list.json"),
            BrandCheckRecordsFile = P("brand_check_records.json"),
            JstDebugFile = P("jst_debug.log"),
            BuyerAccountsFile = P("buyer_accounts.json"),
            MotionTasksFile = P("motion_tasks.json"),
            PaymentHistoryFile = P("payment_history.json"),
            MotionPriceRecoveryFile = P("motion_price_recovery.json"),
            DanHaoCookieFile = P("danhao_cookies.json"),
            DouyinProductListFile = P("douyin_product_list.json")
        };

        // Callers write into these folders straight away, so they exist before anyone gets the context.
        foreach (var dir in new[]
                 {
                     context.RootDir, context.KuaishouCookieDir, context.JstCookieDir, context.DouyinCookieDir,
                     context.KuaishouWebViewDir, context.JstWebViewDir, context.DouyinWebViewDir,
                     context.KuaishouShopWebViewDir, context.DouyinShopWebViewDir, context.KuaishouLoginWebViewDir,
                     context.DouyinLoginWebViewDir, context.BindWebViewDir, context.BuyerWebViewDir
                 })
            Directory.CreateDirectory(dir);
        return context;
    }
}
