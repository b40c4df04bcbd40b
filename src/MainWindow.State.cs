using System.Threading;
using System.Windows.Threading;
using KuaishouUploader.Services;

namespace KuaishouUploader;

// Services and state fields that the other MainWindow parts read. The services are created in
// the constructor, before InitializeComponent.
public partial class MainWindow
{
    private readonly LogService _logService;
    private readonly JstService _jstService;
    private readonly UploadSettingsService _settingsService;
    private readonly AuthService _authService;
    private readonly UpdateService _updateService;
    private readonly BrandCheckService _brandCheckService;
    private readonly ProductParser _productParser;
    private readonly UploadService _uploadService;
    private readonly CouponService _couponService;
    private readonly KuaishouFreightService _freightService;
    private readonly KuaishouAiVideoService _aiVideoService;
    private readonly KuaishouProductManageService _productManageService;
    private readonly KuaishouOrderService _orderService;
    private readonly DanHaoService _danHaoService;

    private CancellationTokenSource? _jstCleanupCts;
    private CancellationTokenSource? _orderManagementCts;
    private CancellationTokenSource? _dyOrderCts;
    private DateTime _lastOrderRefreshAt;
    private bool _isOrderManagementBusy;
    private bool _switchingSourceList;
    private bool _productListSaveQueued;
    private bool _inShiftBatch;
    private int? _lastClickedProductRow;
    private bool _isJstCleaning;
    private bool _dyOrderPageReady;
    private bool _dyOrderBusy;
    private DispatcherTimer? _dySnapshotTimer;
    private bool _inDyShiftBatch;
    private bool _suppressDySnapshot;
    private int? _lastClickedDyProductRow;
    private int? _lastClickedMotionProductIndex;
    private bool _inMotionProductShiftBatch;
    private int _dyFlushScheduled;

    /// <summary>
    /// Saves of the Kuaishou product list are throttled to one per this interval.
    /// </summary>
    private static readonly TimeSpan ProductListSaveInterval = TimeSpan.FromSeconds(5);

    /// <summary>
    /// The Douyin price-audit script is killed after this long.
    /// </summary>
    private static readonly TimeSpan DyPriceAuditTimeout = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Fragments that UTF-8 Chinese turns into when read as GBK (成功, 失败, 上传, 跳过, 去重) plus
    /// the usual replacement marks; CleanLegacyUiText maps text containing them to a clean label.
    /// </summary>
    private static readonly string[] GarbledMarkers = { "鎴愬姛", "澶辫触", "涓婁紶", "璺宠繃", "鍘婚噸", "锟斤拷", "\uFFFD" };

    private const string DyOrderUrl = "https://fxg.jinritemai.com/ffa/morder/order/list";
    private const string DyHomeUrl = "https://fxg.jinritemai.com/ffa/mshop/homepage/index";

    /// <summary>Douyin back-office goods list, opened from the shop panel's menu.</summary>
    private const string DyGoodsListUrl = "https://fxg.jinritemai.com/ffa/g/list";
}
