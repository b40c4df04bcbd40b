/*
 * Builds every layout control as an eagerly created field and then attaches their events in one
 * method. Each field is initialized inline, and field initializers run before any constructor
 * body, so every reference is already a live, empty control when ConnectLayoutEvents or any other
 * instance method reads it. ConnectLayoutEvents subscribes handler methods of this class to those
 * same instances with +=, so it has to run exactly once per window. A second call would make every
 * click, selection or text change run its handler twice. Several controls share one handler, so a
 * single handler edit can change more than one button.
 */
using KuaishouUploader.Models;
using KuaishouUploader.Services;
using KuaishouUploader.ViewModels;
using KuaishouUploader.Views;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace KuaishouUploader;

/// <summary>
/// MainWindow.xaml 的交互逻辑
/// </summary>
public partial class MainWindow : Window
{
    // Title bar and navigation
    internal Border TitleBarArea = new Border();
    /// <summary>
    /// These fields are internal and not readonly, so code in the same assembly can replace a
    /// control. A replacement instance carries none of the subscriptions made in
    /// ConnectLayoutEvents, because those stay attached to the old object.
    /// </summary>
    internal TextBlock CurrentVersionText = new TextBlock();
    /// <summary>
    /// A WPF element can have only one logical parent, so each instance here can sit at one place
    /// in the visual tree. Showing the same control in two places needs two fields.
    /// </summary>
    internal ListBox TopNavList = new ListBox();
    internal Button CheckUpdateBtn = new Button();
    internal Button SettingsBtn = new Button();
    /// <summary>
    /// ShowLog_Click is also attached to DyShowLogBtn and KsShowLogBtn, so all three buttons run
    /// the same code, and any change to that handler affects each of them.
    /// </summary>
    internal Button ShowLogBtn = new Button();
    /// <summary>
    /// Wired to ToggleLogPanel_Click rather than ShowLog_Click, so this button behaves apart from
    /// the three log buttons that share a handler.
    /// </summary>
    internal Button LogPanelToggle = new Button();
    internal TextBlock CurrentUserText = new TextBlock();
    internal Button LogoutBtn = new Button();
    internal TextBlock ShopStatusSummary = new TextBlock();
    internal TextBlock JstStatusText = new TextBlock();

    // Shop panels
    internal Grid KsShopPanelRoot = new Grid();
    /// <summary>
    /// The Dy shop controls and the unprefixed shop controls after them form two parallel sets:
    /// search, select all, invert, refresh and more. Each control is wired to its own handler, so
    /// changing one set's behaviour does not carry over to the other.
    /// </summary>
    internal Grid DyShopPanelRoot = new Grid();
    internal TextBlock DyShopCountLabel = new TextBlock();
    /// <summary>
    /// TextChanged fires on every keystroke and also when Text is assigned from code. Its handler
    /// therefore runs once per typed character and once per programmatic assignment.
    /// </summary>
    internal TextBox DyShopSearchBox = new TextBox();
    internal ItemsControl DyShopGroupList = new ItemsControl();
    internal TextBlock DyShopEmptyHint = new TextBlock();
    internal Button DyLoginShopBtn = new Button();
    internal Button DyShopSelectAllBtn = new Button();
    internal Button DyShopInvertBtn = new Button();
    internal Button DyShopRefreshBtn = new Button();
    internal Button DyShopMoreBtn = new Button();
    internal TextBox ShopSearchBox = new TextBox();
    /// <summary>
    /// ShopTreeView is a plain ItemsControl, so it has no built-in expand, collapse or
    /// selected-item state of its own.
    /// </summary>
    internal ItemsControl ShopTreeView = new ItemsControl();
    internal Button AddShopBtn = new Button();
    internal Button ShopSelectAllBtn = new Button();
    internal Button ShopInvertBtn = new Button();
    internal Button ShopRefreshBtn = new Button();
    internal Button KsShopMoreBtn = new Button();
    /// <summary>
    /// ConnectLayoutEvents attaches nothing to JstAccountCard. JstAccountList is an ItemsControl,
    /// which keeps no selection, so any chosen account cannot be read back from the control itself.
    /// </summary>
    internal Border JstAccountCard = new Border();
    internal Button JstLoginBtn = new Button();
    internal Button JstFetchShopsBtn = new Button();
    internal Button JstCheckAllQuotaBtn = new Button();
    internal Button JstRefreshBtn = new Button();
    internal ItemsControl JstAccountList = new ItemsControl();

    // Tabs
    internal TabControl RootTabControl = new TabControl();

    // Dy upload tab
    internal TabItem DyTabItem = new TabItem();
    /// <summary>
    /// The selection, stats and summary blocks are display-only TextBlocks with no subscriptions,
    /// so their text changes only when code assigns it.
    /// </summary>
    internal TextBlock DySelectionLabel = new TextBlock();
    internal TextBlock DyTodayStatsLabel = new TextBlock();
    internal TextBlock DySummaryShops = new TextBlock();
    internal TextBlock DySummarySelected = new TextBlock();
    internal TextBlock DySummaryTotal = new TextBlock();
    internal TextBlock DySummaryToday = new TextBlock();
    internal ComboBox DySourceListCombo = new ComboBox();
    internal Button DySourceListNewBtn = new Button();
    internal Button DySourceListMoreBtn = new Button();
    internal Button DyImportProductsBtn = new Button();
    internal Button DyVerifyLowPriceBtn = new Button();
    internal Button DyClearProductsBtn = new Button();
    internal Button DyPreviewBtn = new Button();
    internal Button DyShuffleBtn = new Button();
    internal Button DySelectUpBtn = new Button();
    internal Button DySelectDownBtn = new Button();
    internal Button DySelectAllBtn = new Button();
    internal Button DyInvertSelectBtn = new Button();
    internal DataGrid DyProductGrid = new DataGrid();
    internal Button DyStartUploadBtn = new Button();
    internal Button DyStopUploadBtn = new Button();
    internal Button DyShowLogBtn = new Button();
    /// <summary>
    /// ConnectLayoutEvents gives this CheckBox no Checked or Unchecked handler, so ticking it runs
    /// no code at that moment.
    /// </summary>
    internal CheckBox DyLicenseLookupBox = new CheckBox();
    internal Button DyCertImagesBtn = new Button();
    internal Border DyProgressBadge = new Border();
    internal TextBlock DyProgressText = new TextBlock();
    internal StackPanel DyUploadResultPanel = new StackPanel();
    internal TextBlock DyResultSuccessText = new TextBlock();
    internal Border DyResultFailedBorder = new Border();
    internal TextBlock DyResultFailedText = new TextBlock();
    internal TextBlock DyUploadStatsLabel = new TextBlock();
    internal Border DyUploadProgressArea = new Border();
    /// <summary>
    /// The type is written in full because the using for System.Windows.Controls also brings a
    /// ProgressBar into scope. This field takes the ModernWpf control, while DyUploadOrderProgress
    /// and the later progress fields take the WPF one.
    /// </summary>
    internal ModernWpf.Controls.ProgressBar DyUploadProgressBar = new ModernWpf.Controls.ProgressBar();
    internal TextBlock DyStatusBarText = new TextBlock();
    internal Border DyUploadProgressFill = new Border();
    internal TextBlock DyPriceSummary = new TextBlock();

    // Ks upload tab
    internal Grid ShanghuoCenterGrid = new Grid();
    /// <summary>
    /// The unprefixed upload fields from here to KsPriceSummary largely mirror the Dy upload fields
    /// above, and each has its own handler below. In the summary row, this set has KsSummaryOnline
    /// and KsSummaryPending where the Dy set has DySummarySelected and DySummaryToday. It also
    /// lacks the low-price check, the licence box and the certificate image button.
    /// </summary>
    internal TextBlock SelectionLabel = new TextBlock();
    internal TextBlock TodayStatsLabel = new TextBlock();
    internal TextBlock KsSummaryOnline = new TextBlock();
    internal TextBlock KsSummaryShops = new TextBlock();
    internal TextBlock KsSummaryTotal = new TextBlock();
    internal TextBlock KsSummaryPending = new TextBlock();
    internal ComboBox SourceListCombo = new ComboBox();
    internal Button SourceListNewBtn = new Button();
    internal Button SourceListMoreBtn = new Button();
    internal Button ImportProductsBtn = new Button();
    internal Button ClearProductsBtn = new Button();
    internal Button PreviewBtn = new Button();
    internal Button ShuffleBtn = new Button();
    internal Button ProductSelectUpBtn = new Button();
    internal Button ProductSelectDownBtn = new Button();
    internal Button SelectAllBtn = new Button();
    internal Button InvertSelectBtn = new Button();
    internal DataGrid ProductGrid = new DataGrid();
    internal Button StartUploadBtn = new Button();
    internal Button StopUploadBtn = new Button();
    internal Button KsShowLogBtn = new Button();
    internal Border ProgressBadge = new Border();
    internal TextBlock ProgressText = new TextBlock();
    internal StackPanel UploadResultPanel = new StackPanel();
    internal TextBlock ResultSuccessText = new TextBlock();
    internal Border ResultFailedBorder = new Border();
    internal TextBlock ResultFailedText = new TextBlock();
    internal TextBlock UploadStatsLabel = new TextBlock();
    internal Border UploadProgressArea = new Border();
    /// <summary>
    /// This field uses the same ModernWpf ProgressBar as DyUploadProgressBar and is named in full
    /// to avoid the same type-name clash.
    /// </summary>
    internal ModernWpf.Controls.ProgressBar UploadProgressBar = new ModernWpf.Controls.ProgressBar();
    internal TextBlock StatusBarText = new TextBlock();
    internal Border UploadProgressFill = new Border();
    internal TextBlock KsPriceSummary = new TextBlock();

    // Dy order tab
    internal TabItem DyOrderTabItem = new TabItem();
    /// <summary>
    /// The shop combo, bucket list, search box and pending check each raise their own change
    /// handler. One user action in any of them therefore triggers a separate handler call, and the
    /// handlers must cope with running in any order.
    /// </summary>
    internal ComboBox DyOrderShopCombo = new ComboBox();
    internal Button DyOrderPullBtn = new Button();
    internal ListBox DyOrderBucketList = new ListBox();
    internal TextBox DyOrderSearchBox = new TextBox();
    internal CheckBox DyOrderPendingCheck = new CheckBox();
    internal TextBlock DyOrderStats = new TextBlock();
    internal DataGrid DyOrderGrid = new DataGrid();
    internal TextBlock DyOrderStatusText = new TextBlock();
    /// <summary>
    /// This is a plain WPF ProgressBar, not the ModernWpf type used for the two upload bars.
    /// </summary>
    internal ProgressBar DyUploadOrderProgress = new ProgressBar();
    internal Button DyOrderLogin1688Btn = new Button();
    internal Button DyOrderCancelBtn = new Button();
    internal Button DyOrderFetchReceiverBtn = new Button();
    internal Button DyOrderBackendBtn = new Button();
    internal Button DyOrderPurchaseBtn = new Button();

    // Coupons
    internal TextBox CouponNameBox = new TextBox();
    /// <summary>
    /// The coupon threshold, amount, stock, valid-days and limit fields are free TextBoxes with no
    /// input filter attached here, unlike MotionPaymentPasswordBox. Any text can reach
    /// CreateCoupon_Click, so that handler must parse and range-check it.
    /// </summary>
    internal TextBox CouponThresholdBox = new TextBox();
    internal TextBox CouponAmountBox = new TextBox();
    internal TextBox CouponStockBox = new TextBox();
    internal TextBox CouponValidDaysBox = new TextBox();
    internal TextBox CouponReceiveLimitBox = new TextBox();
    internal Button CreateCouponBtn = new Button();
    internal TextBox CouponSearchBox = new TextBox();
    /// <summary>
    /// ConnectLayoutEvents attaches no SelectionChanged handler to this filter, unlike
    /// ManagedProductSortBox. Among the coupon controls, only the buttons start work from this
    /// method.
    /// </summary>
    internal ComboBox CouponStatusFilterBox = new ComboBox();
    internal Button QueryCouponBtn = new Button();
    internal Button EndSelectedCouponsBtn = new Button();
    internal TextBlock CouponListStatusText = new TextBlock();
    internal TextBlock CouponResultText = new TextBlock();
    internal Button SelectAllCouponsBtn = new Button();
    internal Button InvertSelectedCouponsBtn = new Button();
    internal Button ClearSelectedCouponsBtn = new Button();
    /// <summary>
    /// An ItemsControl has no selection of its own. Selecting all, inverting and clearing are each
    /// handled by a separate button handler rather than by the control.
    /// </summary>
    internal ItemsControl CouponListView = new ItemsControl();

    // Managed products
    internal TabItem ManagedTabItem = new TabItem();
    internal ComboBox ManagedProductStatusBox = new ComboBox();
    internal TextBox ManagedProductSearchBox = new TextBox();
    /// <summary>
    /// DatePicker.SelectedDate is a nullable DateTime and is null when no date is picked. The
    /// today, yesterday, last 7, last 30 and clear buttons each get their own handler.
    /// </summary>
    internal DatePicker ManagedProductStartDatePicker = new DatePicker();
    internal DatePicker ManagedProductEndDatePicker = new DatePicker();
    internal Button ManagedProductDateTodayBtn = new Button();
    internal Button ManagedProductDateYesterdayBtn = new Button();
    internal Button ManagedProductDateLast7Btn = new Button();
    internal Button ManagedProductDateLast30Btn = new Button();
    internal Button ManagedProductDateClearBtn = new Button();
    internal TextBox ManagedProductMaxFetchBox = new TextBox();
    internal Button QueryManagedProductBtn = new Button();
    internal Button UpShelfManagedProductBtn = new Button();
    internal Button DownShelfManagedProductBtn = new Button();
    internal Button DeleteManagedProductBtn = new Button();
    internal TextBlock ManagedProductStatusText = new TextBlock();
    internal ProgressBar ManagedProductQueryProgressBar = new ProgressBar();
    internal TextBlock ManagedProductQueryProgressText = new TextBlock();
    internal TextBlock ManagedProductResultText = new TextBlock();
    internal Button RequeryManagedProductBtn = new Button();
    /// <summary>
    /// This is the only managed-product control wired on SelectionChanged. Changing the sort runs
    /// ManagedProductSort_SelectionChanged at once, without a query button click.
    /// </summary>
    internal ComboBox ManagedProductSortBox = new ComboBox();
    internal Button SelectAllManagedProductsBtn = new Button();
    internal Button InvertSelectedManagedProductsBtn = new Button();
    internal Button ClearSelectedManagedProductsBtn = new Button();
    internal ItemsControl ManagedProductListView = new ItemsControl();
    internal TabItem DyManagedTabItem = new TabItem();
    /// <summary>
    /// This custom view is built inline with the window, so its constructor runs when MainWindow is
    /// constructed, before the window is shown. ConnectLayoutEvents attaches no events to it.
    /// </summary>
    internal DouyinProductManageView DyManageView = new DouyinProductManageView();

    // AI video
    internal TextBox AiVideoSearchBox = new TextBox();
    internal TextBox AiVideoMaxFetchBox = new TextBox();
    internal Button QueryAiVideoProductsBtn = new Button();
    internal TextBox AiVideoIntervalBox = new TextBox();
    internal CheckBox AiVideoAutoPublishCheck = new CheckBox();
    internal Button CreateAiVideoBtn = new Button();
    internal Button StopAiVideoBtn = new Button();
    internal TextBlock AiVideoStatusText = new TextBlock();
    internal ProgressBar AiVideoProgressBar = new ProgressBar();
    internal TextBlock AiVideoProgressText = new TextBlock();
    internal TextBlock AiVideoResultText = new TextBlock();
    internal TextBlock AiVideoSelectedCountText = new TextBlock();
    internal Button SelectAllAiVideoProductsBtn = new Button();
    internal Button InvertAiVideoProductsBtn = new Button();
    internal Button ClearAiVideoProductsBtn = new Button();
    internal ItemsControl AiVideoProductListView = new ItemsControl();

    // Motion products and buyer accounts
    internal ComboBox MotionProductStatusBox = new ComboBox();
    /// <summary>
    /// ConnectLayoutEvents attaches no TextChanged handler here, unlike the shop search boxes.
    /// Motion queries start from QueryMotionProductsBtn or RequeryMotionProductsBtn, and both share
    /// one handler.
    /// </summary>
    internal TextBox MotionProductSearchBox = new TextBox();
    internal TextBox MotionProductMaxFetchBox = new TextBox();
    internal Button QueryMotionProductsBtn = new Button();
    internal TextBlock MotionStatusText = new TextBlock();
    internal ProgressBar MotionProgressBar = new ProgressBar();
    internal TextBlock MotionProgressText = new TextBlock();
    internal Button ScanLoginBuyerBtn = new Button();
    internal Button AddBuyerAccountBtn = new Button();
    internal Button ValidateBuyerAccountsBtn = new Button();
    internal Button DeleteBuyerAccountBtn = new Button();
    internal TextBlock BuyerAccountStats = new TextBlock();
    internal Button ToggleBuyerSelectionBtn = new Button();
    internal ItemsControl BuyerAccountListView = new ItemsControl();
    internal TextBox MotionSalePriceBox = new TextBox();
    internal TextBox MotionRestoreDelayBox = new TextBox();
    internal TextBox MotionQuantityBox = new TextBox();
    internal TextBox MotionIndependentItemCountBox = new TextBox();
    internal CheckBox MotionRandomSkuCheck = new CheckBox();
    internal CheckBox MotionBypassCartCheck = new CheckBox();
    internal ComboBox MotionSkuSelectorBox = new ComboBox();
    internal Button LoadMotionSkusBtn = new Button();
    internal CheckBox MotionAutoPayCheck = new CheckBox();
    /// <summary>
    /// A PasswordBox keeps its text in the Password property, which is not a dependency property,
    /// so it cannot be data-bound and must be read directly. Typed and pasted input both pass
    /// through handlers attached in ConnectLayoutEvents.
    /// </summary>
    internal PasswordBox MotionPaymentPasswordBox = new PasswordBox();
    internal TextBlock BuyerAddressSelectedText = new TextBlock();
    /// <summary>
    /// The province, city and district boxes each get a SelectionChanged handler, which forms a
    /// chain of updates. BuyerTownBox gets none here, so picking a town runs no code of its own.
    /// </summary>
    internal ComboBox BuyerProvinceBox = new ComboBox();
    internal ComboBox BuyerCityBox = new ComboBox();
    internal StackPanel BuyerDistrictPanel = new StackPanel();
    internal TextBlock BuyerDistrictLabel = new TextBlock();
    internal ComboBox BuyerDistrictBox = new ComboBox();
    internal ComboBox BuyerTownBox = new ComboBox();
    internal TextBox BuyerAddressDetailBox = new TextBox();
    internal TextBox BuyerAddressReceiverBox = new TextBox();
    internal TextBox BuyerAddressPhoneBox = new TextBox();
    internal Button ApplyBuyerAddressBtn = new Button();
    internal TextBlock MotionSelectedCountText = new TextBlock();
    internal Button RequeryMotionProductsBtn = new Button();
    internal Button SelectAllMotionProductsBtn = new Button();
    internal Button InvertMotionProductsBtn = new Button();
    internal Button ClearMotionProductsBtn = new Button();
    internal ItemsControl MotionProductListView = new ItemsControl();
    internal TextBlock MotionProgressStageText = new TextBlock();
    internal TextBlock MotionProgressCurrentText = new TextBlock();
    internal ProgressBar MotionTaskProgressBar = new ProgressBar();
    internal TextBlock MotionTaskProgressText = new TextBlock();
    internal Button StartMotionBtn = new Button();
    internal Button StopMotionBtn = new Button();

    // Payments
    internal Grid PaymentManagementGrid = new Grid();
    internal TextBlock PaymentOrderStats = new TextBlock();
    internal Button PaymentSelectAllBtn = new Button();
    internal Button PaymentQueryStatusBtn = new Button();
    internal Button PaymentPaySelectedBtn = new Button();
    internal Button PaymentClearCompletedBtn = new Button();
    internal ItemsControl PaymentOrdersListView = new ItemsControl();

    // Seller orders and shipping
    internal ComboBox OrderShopCombo = new ComboBox();
    internal Button OrderRefreshBtn = new Button();
    internal TextBox OrderSearchBox = new TextBox();
    internal TextBlock OrderManagementStats = new TextBlock();
    internal DataGrid SellerOrdersGrid = new DataGrid();
    internal ComboBox MotionShippingShopCombo = new ComboBox();
    internal Button MotionShippingRefreshBtn = new Button();
    internal Button MotionShippingSelectAllBtn = new Button();
    internal TextBlock MotionShippingStats = new TextBlock();
    /// <summary>
    /// This box is wired on LostFocus rather than TextChanged, so its handler runs once when focus
    /// leaves instead of on every keystroke. IdentifyExpressBtn gives an explicit click path to the
    /// same kind of step.
    /// </summary>
    internal TextBox MotionExpressNoBox = new TextBox();
    internal Button IdentifyExpressBtn = new Button();
    internal ComboBox MotionExpressCompanyCombo = new ComboBox();
    internal Button Acquire88NumberBtn = new Button();
    internal Button SubmitMergedShippingBtn = new Button();
    internal TextBlock MotionShippingHint = new TextBlock();
    internal DataGrid MotionShippingOrdersGrid = new DataGrid();

    // Logs
    internal TextBlock LogPageCountText = new TextBlock();
    internal Button CopyLogPageBtn = new Button();
    internal Button CopyLogErrorsBtn = new Button();
    internal Button ClearLogPageBtn = new Button();
    internal Button OpenLogPageFolderBtn = new Button();
    /// <summary>
    /// The log page list and InlineLogList are separate controls. Their copy buttons go to
    /// different handlers (CopyLogPage_Click and CopyInlineLog_Click, with matching error
    /// variants).
    /// </summary>
    internal ListView LogPageListView = new ListView();
    internal Border InlineLogPanel = new Border();
    internal ListBox InlineLogList = new ListBox();
    internal Button CopyInlineLogBtn = new Button();
    internal Button CopyInlineLogErrorsBtn = new Button();

    /// <summary>
    /// Subscribes the control fields above to handler methods of this class. Every subscription
    /// uses +=, which adds a handler without replacing one, so calling this twice doubles each
    /// handler. Field initializers have already run by the time any instance method or constructor
    /// body calls it, so no field here is null. A control not listed gets no event from this
    /// method.
    /// </summary>
    private void ConnectLayoutEvents()
    {
        // The order of subscriptions across different controls does not affect behaviour, because
        // each event calls only its own handler list.
        CheckUpdateBtn.Click += CheckUpdate_Click;
        SettingsBtn.Click += Settings_Click;
        ShowLogBtn.Click += ShowLog_Click;
        LogPanelToggle.Click += ToggleLogPanel_Click;
        LogoutBtn.Click += Logout_Click;

        // Both shop search boxes react per keystroke through TextChanged, so their handlers run
        // for every character as well as for any Text set from code.
        DyShopSearchBox.TextChanged += DyShopSearchBox_TextChanged;
        DyLoginShopBtn.Click += DyLoginShop_Click;
        DyShopSelectAllBtn.Click += DyShopSelectAll_Click;
        DyShopInvertBtn.Click += DyShopInvert_Click;
        DyShopRefreshBtn.Click += DyShopRefresh_Click;
        DyShopMoreBtn.Click += DyShopMore_Click;
        ShopSearchBox.TextChanged += ShopSearchBox_TextChanged;
        AddShopBtn.Click += AddShop_Click;
        ShopSelectAllBtn.Click += ShopSelectAll_Click;
        ShopInvertBtn.Click += ShopInvert_Click;
        ShopRefreshBtn.Click += ShopRefresh_Click;
        KsShopMoreBtn.Click += KsShopMore_Click;
        JstLoginBtn.Click += JstLogin_Click;
        JstFetchShopsBtn.Click += JstFetchShops_Click;
        JstCheckAllQuotaBtn.Click += JstCheckAllQuota_Click;
        JstRefreshBtn.Click += JstRefresh_Click;

        // SelectionChanged is a bubbling routed event. Selection changes in combo boxes, list
        // boxes and grids inside the tabs also reach this subscription, and e.OriginalSource tells
        // them apart from a real tab switch.
        RootTabControl.SelectionChanged += RootTabControl_SelectionChanged;

        DySourceListCombo.SelectionChanged += DySourceListCombo_SelectionChanged;
        DySourceListNewBtn.Click += DySourceListNew_Click;
        DySourceListMoreBtn.Click += DySourceListMore_Click;
        DyImportProductsBtn.Click += DyImportProducts_Click;
        DyVerifyLowPriceBtn.Click += DyVerifyLowPrice_Click;
        DyClearProductsBtn.Click += DyClearProducts_Click;
        DyPreviewBtn.Click += DyPreview_Click;
        DyShuffleBtn.Click += DyShuffle_Click;
        DySelectUpBtn.Click += DySelectUp_Click;
        DySelectDownBtn.Click += DySelectDown_Click;
        DySelectAllBtn.Click += DySelectAll_Click;
        DyInvertSelectBtn.Click += DyInvertSelect_Click;
        DyStartUploadBtn.Click += DyStartUpload_Click;
        DyStopUploadBtn.Click += DyStopUpload_Click;
        // This button shares ShowLog_Click with ShowLogBtn and KsShowLogBtn.
        DyShowLogBtn.Click += ShowLog_Click;
        DyCertImagesBtn.Click += DyCertImages_Click;

        SourceListCombo.SelectionChanged += SourceListCombo_SelectionChanged;
        SourceListNewBtn.Click += SourceListNew_Click;
        SourceListMoreBtn.Click += SourceListMore_Click;
        ImportProductsBtn.Click += ImportProducts_Click;
        ClearProductsBtn.Click += ClearProducts_Click;
        PreviewBtn.Click += Preview_Click;
        ShuffleBtn.Click += Shuffle_Click;
        ProductSelectUpBtn.Click += ProductSelectUp_Click;
        ProductSelectDownBtn.Click += ProductSelectDown_Click;
        SelectAllBtn.Click += SelectAll_Click;
        InvertSelectBtn.Click += InvertSelect_Click;
        StartUploadBtn.Click += StartUpload_Click;
        StopUploadBtn.Click += StopUpload_Click;
        KsShowLogBtn.Click += ShowLog_Click;

        DyOrderShopCombo.SelectionChanged += DyOrderShopCombo_SelectionChanged;
        DyOrderPullBtn.Click += DyOrderPull_Click;
        DyOrderBucketList.SelectionChanged += DyOrderBucketList_SelectionChanged;
        DyOrderSearchBox.TextChanged += DyOrderSearchBox_TextChanged;
        // Checked and Unchecked both go to DyOrderPendingCheck_Changed, so the handler runs on
        // either change and has to read IsChecked to know the new state. Indeterminate is not
        // subscribed.
        DyOrderPendingCheck.Checked += DyOrderPendingCheck_Changed;
        DyOrderPendingCheck.Unchecked += DyOrderPendingCheck_Changed;
        // MouseDoubleClick on a DataGrid fires for a double-click anywhere in the control,
        // including headers, scroll bars and empty space. The handler is reached even when no row
        // was hit.
        DyOrderGrid.MouseDoubleClick += DyOrderGrid_MouseDoubleClick;
        DyOrderLogin1688Btn.Click += DyOrderLogin1688_Click;
        DyOrderCancelBtn.Click += DyOrderCancel_Click;
        DyOrderFetchReceiverBtn.Click += DyOrderFetchReceiver_Click;
        DyOrderBackendBtn.Click += DyOrderBackend_Click;
        DyOrderPurchaseBtn.Click += DyOrderPurchase_Click;

        CreateCouponBtn.Click += CreateCoupon_Click;
        QueryCouponBtn.Click += QueryCoupons_Click;
        EndSelectedCouponsBtn.Click += EndSelectedCoupons_Click;
        SelectAllCouponsBtn.Click += SelectAllCoupons_Click;
        InvertSelectedCouponsBtn.Click += InvertSelectedCoupons_Click;
        ClearSelectedCouponsBtn.Click += ClearSelectedCoupons_Click;

        ManagedProductDateTodayBtn.Click += ManagedProductDateToday_Click;
        ManagedProductDateYesterdayBtn.Click += ManagedProductDateYesterday_Click;
        ManagedProductDateLast7Btn.Click += ManagedProductDateLast7_Click;
        ManagedProductDateLast30Btn.Click += ManagedProductDateLast30_Click;
        ManagedProductDateClearBtn.Click += ManagedProductDateClear_Click;
        QueryManagedProductBtn.Click += QueryManagedProducts_Click;
        UpShelfManagedProductBtn.Click += UpShelfManagedProducts_Click;
        DownShelfManagedProductBtn.Click += DownShelfManagedProducts_Click;
        DeleteManagedProductBtn.Click += DeleteManagedProducts_Click;
        // The requery button shares QueryManagedProducts_Click with QueryManagedProductBtn, so
        // both run the same query.
        RequeryManagedProductBtn.Click += QueryManagedProducts_Click;
        ManagedProductSortBox.SelectionChanged += ManagedProductSort_SelectionChanged;
        SelectAllManagedProductsBtn.Click += SelectAllManagedProducts_Click;
        InvertSelectedManagedProductsBtn.Click += InvertSelectedManagedProducts_Click;
        ClearSelectedManagedProductsBtn.Click += ClearSelectedManagedProducts_Click;

        QueryAiVideoProductsBtn.Click += QueryAiVideoProducts_Click;
        CreateAiVideoBtn.Click += CreateAiVideos_Click;
        StopAiVideoBtn.Click += StopAiVideo_Click;
        SelectAllAiVideoProductsBtn.Click += SelectAllAiVideoProducts_Click;
        InvertAiVideoProductsBtn.Click += InvertAiVideoProducts_Click;
        ClearAiVideoProductsBtn.Click += ClearAiVideoProducts_Click;

        QueryMotionProductsBtn.Click += QueryMotionProducts_Click;
        ScanLoginBuyerBtn.Click += ScanLoginBuyer_Click;
        AddBuyerAccountBtn.Click += AddBuyerAccount_Click;
        ValidateBuyerAccountsBtn.Click += ValidateBuyerAccounts_Click;
        DeleteBuyerAccountBtn.Click += DeleteBuyerAccount_Click;
        ToggleBuyerSelectionBtn.Click += ToggleBuyerSelection_Click;
        LoadMotionSkusBtn.Click += LoadMotionSkus_Click;
        // PreviewTextInput tunnels before text is inserted, so setting e.Handled there stops a
        // typed character. Pasted text does not raise this event.
        MotionPaymentPasswordBox.PreviewTextInput += PaymentPassword_PreviewTextInput;
        // A paste raises the DataObject.Pasting routed event instead of PreviewTextInput, so this
        // attaches PaymentPassword_Pasting separately. Without it, pasted text would skip the
        // check applied to typed input.
        DataObject.AddPastingHandler(MotionPaymentPasswordBox, PaymentPassword_Pasting);
        // Each of the three address levels has its own selection handler. A province change can
        // cascade into city and district changes, and each of those raises its own handler in
        // turn.
        BuyerProvinceBox.SelectionChanged += BuyerProvince_SelectionChanged;
        BuyerCityBox.SelectionChanged += BuyerCity_SelectionChanged;
        BuyerDistrictBox.SelectionChanged += BuyerDistrict_SelectionChanged;
        ApplyBuyerAddressBtn.Click += ApplyBuyerAddress_Click;
        // The requery button shares QueryMotionProducts_Click with QueryMotionProductsBtn.
        RequeryMotionProductsBtn.Click += QueryMotionProducts_Click;
        SelectAllMotionProductsBtn.Click += SelectAllMotionProducts_Click;
        InvertMotionProductsBtn.Click += InvertMotionProducts_Click;
        ClearMotionProductsBtn.Click += ClearMotionProducts_Click;
        StartMotionBtn.Click += StartMotion_Click;
        StopMotionBtn.Click += StopMotion_Click;

        PaymentSelectAllBtn.Click += PaymentSelectAll_Click;
        PaymentQueryStatusBtn.Click += PaymentQueryStatus_Click;
        PaymentPaySelectedBtn.Click += PaymentPaySelected_Click;
        PaymentClearCompletedBtn.Click += PaymentClearCompleted_Click;

        // The order combo and search box react immediately through SelectionChanged and
        // TextChanged, while refreshing is a separate explicit click.
        OrderShopCombo.SelectionChanged += OrderShopCombo_SelectionChanged;
        OrderRefreshBtn.Click += OrderRefresh_Click;
        OrderSearchBox.TextChanged += OrderSearchBox_TextChanged;
        MotionShippingShopCombo.SelectionChanged += MotionShippingShopCombo_SelectionChanged;
        MotionShippingRefreshBtn.Click += MotionShippingRefresh_Click;
        MotionShippingSelectAllBtn.Click += MotionShippingSelectAll_Click;
        // LostFocus follows logical focus. Switching to another window keeps logical focus in the
        // box, so the handler waits until focus moves to another element in this window.
        MotionExpressNoBox.LostFocus += MotionExpressNoBox_LostFocus;
        IdentifyExpressBtn.Click += IdentifyExpress_Click;
        Acquire88NumberBtn.Click += Acquire88Number_Click;
        SubmitMergedShippingBtn.Click += SubmitMergedShipping_Click;

        // The log page buttons each get a distinct handler for copy, copy errors, clear and open
        // folder.
        CopyLogPageBtn.Click += CopyLogPage_Click;
        CopyLogErrorsBtn.Click += CopyLogErrors_Click;
        ClearLogPageBtn.Click += ClearLogPage_Click;
        OpenLogPageFolderBtn.Click += OpenLogPageFolder_Click;
        // The inline log panel has its own pair of copy handlers, separate from the log page ones
        // above.
        CopyInlineLogBtn.Click += CopyInlineLog_Click;
        CopyInlineLogErrorsBtn.Click += CopyInlineLogErrors_Click;
    }
}
