/*
 * Holds one user's set of storage locations: a user key, root directories, cookie folders,
 * WebView2 user-data folders and data file paths for shops, settings, products, buyers and motion
 * tasks. Every property is init-only, so the paths are fixed once the object is built. Any path
 * the creator leaves unset stays an empty string.
 */
namespace KuaishouUploader.Services;

/// <summary>
/// Sealed, with no methods, so the whole type is just the values given at construction.
/// </summary>
public sealed class UserDataContext
{
    public string UserKey { get; init; } = "";
    public string DataRoot { get; init; } = "";
    public string RootDir { get; init; } = "";
    public string KuaishouCookieDir { get; init; } = "";
    public string JstCookieDir { get; init; } = "";
    public string DouyinCookieDir { get; init; } = "";
    /// <summary>
    /// Each site and page gets its own WebView2 user-data folder. WebView2 keeps cookies and
    /// storage per folder, so these sessions stay apart.
    /// </summary>
    public string KuaishouWebViewDir { get; init; } = "";
    public string JstWebViewDir { get; init; } = "";
    public string DouyinWebViewDir { get; init; } = "";
    public string KuaishouShopWebViewDir { get; init; } = "";
    public string DouyinShopWebViewDir { get; init; } = "";
    public string KuaishouLoginWebViewDir { get; init; } = "";
    public string DouyinLoginWebViewDir { get; init; } = "";
    public string BindWebViewDir { get; init; } = "";
    /// <summary>
    /// 买家账户页面 WebView2 环境的 UserData 目录。
    /// </summary>
    public string BuyerWebViewDir { get; init; } = "";
    /// <summary>
    /// The paths from here on are only stored here; this class does not create, read or check any
    /// of these files.
    /// </summary>
    public string ShopsConfigFile { get; init; } = "";
    public string JstConfigFile { get; init; } = "";
    public string UploadSettingsFile { get; init; } = "";
    public string UploadedProductsFile { get; init; } = "";
    public string ProductListFile { get; init; } = "";
    public string BrandCheckRecordsFile { get; init; } = "";
    public string JstDebugFile { get; init; } = "";
    public string BuyerAccountsFile { get; init; } = "";
    public string MotionTasksFile { get; init; } = "";
    public string PaymentHistoryFile { get; init; } = "";
    /// <summary>
    /// 动销改价后待恢复原价的记录文件路径。
    /// </summary>
    public string MotionPriceRecoveryFile { get; init; } = "";
    public string DanHaoCookieFile { get; init; } = "";
    /// <summary>
    /// 抖店商品列表缓存文件。
    /// </summary>
    public string DouyinProductListFile { get; init; } = "";
}
