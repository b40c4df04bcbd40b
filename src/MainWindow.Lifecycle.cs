/*
 * Acts as the main window's lifecycle code. The constructor builds the services, subscribes to
 * their events and starts loading persisted data without waiting for it. Later steps run in order:
 * recovering unfinished price changes, restoring the saved product list and filling the shop and
 * 聚水潭 account views. Closing, logout and a self-update each save settings and the product list
 * before the window goes away. Product list saves are throttled, and calls from any thread are
 * sent back to the UI thread. Per-shop counts, bindings and price summaries are rebuilt from the
 * account service's shop list whenever these views refresh.
 */
using System;
using System.Linq;
using System.ComponentModel;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using KuaishouUploader.Models;
using KuaishouUploader.Services;
using KuaishouUploader.ViewModels;
using KuaishouUploader.Views;
using ModernWpf;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Web.WebView2.Core;

namespace KuaishouUploader
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Stopped, with any error ignored, in MainWindow_Closing.
        /// </summary>
        private readonly DouyinUploadService _douyinUploadService = new();
        private readonly ObservableCollection<DouyinShop> _dyShops = new();
        private readonly ObservableCollection<DyShopGroupView> _dyShopGroups = new();
        /// <summary>
        /// Keys compare ignoring case, so "A" and "a" share one entry.
        /// </summary>
        private readonly Dictionary<string, bool> _dyGroupExpanded = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<Product, int> _dyPendingProgress = new();
        private readonly Dictionary<Product, string> _dyPendingText = new();

        // 抖商订单查询
        private readonly DouyinOrderService _douyinOrderService = new();
        private readonly ObservableCollection<DouyinOrder> _dyOrderRows = new();
        /// <summary>
        /// Not readonly, so it can be replaced by a whole new list rather than edited in place.
        /// </summary>
        private List<DouyinOrder> _dyOrderAll = new();

        // 卖家订单与发货
        private readonly ObservableCollection<SellerOrderItem> _sellerOrders = new();
        private readonly ObservableCollection<SellerOrderItem> _motionShippingOrders = new();
        private readonly ObservableCollection<SellerShippingGroup> _motionShippingGroups = new();
        private readonly ObservableCollection<ExpressCompany> _expressCompanies = new();
        private List<SellerOrderMergeGroup> _sellerOrderGroups = new();

        private ObservableCollection<BuyerAccount> _buyerAccounts = new();
        private ObservableCollection<MotionTaskItem> _motionTasks = new();
        private List<RegionNode> _buyerRegions = new();
        private readonly List<PaymentHistoryEntry> _paymentHistory = new();
        /// <summary>
        /// One browser window per shop key, matched ignoring case.
        /// </summary>
        private readonly Dictionary<string, BrowserWindow> _shopBrowserWindows = new(StringComparer.OrdinalIgnoreCase);
        private string _managedProductSortMode = "DEFAULT";
        private DateTime _lastManagedProductRefreshUtc = DateTime.MinValue;
        /// <summary>
        /// Starting at MinValue makes the first elapsed time huge, so the first save in
        /// SaveProductListSnapshot is never deferred.
        /// </summary>
        private DateTime _lastProductListSaveTime = DateTime.MinValue;

        /// <summary>
        /// Delegates to the main constructor with a fresh AuthService.
        /// </summary>
        public MainWindow() : this(new AuthService())
        {
        }

        public MainWindow(AuthService authService)
        {
            _authService = authService;
            // Sets the user data scope from the live session, or else the stored one, before any
            // service below is created.
            UserDataService.Configure(_authService.CurrentSession ?? _authService.LoadSession());
            _accountService = new AccountService();
            _jstService = new JstService();
            _productParser = new ProductParser();
            _uploadService = new UploadService();
            _couponService = new CouponService();
            _freightService = new KuaishouFreightService();
            _productManageService = new KuaishouProductManageService();
            _logService = LogService.Instance;
            _settingsService = new UploadSettingsService();
            _brandCheckService = new BrandCheckService();
            _updateService = new UpdateService(_authService);
            _motionService = new MotionService(_logService);
            _aiVideoService = new KuaishouAiVideoService();
            _orderService = new KuaishouOrderService();
            _danHaoService = new DanHaoService(null);

            // Must run before any named control such as RootTabControl is touched.
            InitializeComponent();
            RootTabControl.SelectedIndex = 0;
            TopNavList.SelectedIndex = 0;
            LogPageListView.ItemsSource = _logService.Logs;
            RegisterMotionSettingsEvents();
            InitializeBuyerAddressSelectors();
            InitializeAccountHeader();
            // InitializeData is async void: the constructor continues once it reaches its first
            // await and does not wait for it to finish.
            InitializeData();
            DyManageView.Initialize(() => _dyShops.ToList());

            // Kept in a local so the very same delegate instance can be removed in the Closed
            // handler, since removal needs an equal delegate.
            Action<string> parserLog = msg => _logService.Info(msg);
            ProductParser.DebugLog += parserLog;
            _uploadService.ProgressChanged += OnUploadProgress;
            _uploadService.LogMessage += OnLogMessage;
            _uploadService.ProductProgressChanged += OnProductProgressChanged;
            _uploadService.ProductProgressTextChanged += OnProductProgressTextChanged;
            _brandCheckService.LogMessage += OnLogMessage;
            _brandCheckService.ProductChecked += OnBrandProductChecked;
            _logService.LogAdded += OnLogAdded;
            // Both sources outlive this window (a log-out opens a new one), so the handlers leave with it.
            Closed += (_, _) => { ProductParser.DebugLog -= parserLog; _logService.LogAdded -= OnLogAdded; };
            ProductGrid.PreviewMouseLeftButtonDown += ProductGrid_PreviewMouseLeftButtonDown;
            SourceInitialized += (_, _) =>
            {
                // 初始窗口尺寸 = 工作区的 92%
                var wa = SystemParameters.WorkArea;
                // Caps the window at 1440×860 or 92% of the work area, whichever is smaller: a
                // 1920×1040 area gives 1440×860, while 1366×728 gives about 1257×670.
                Width  = Math.Min(1440, wa.Width  * 0.92);
                Height = Math.Min( 860, wa.Height * 0.92);
            };
            // The logout path detaches this handler, and the update path calls it directly.
            Closing += MainWindow_Closing;
        }

        private void InitializeAccountHeader()
        {
            var session = _authService.CurrentSession ?? _authService.LoadSession();
            // Shows the "未登录" placeholder when there is no session or its username is blank.
            CurrentUserText.Text = string.IsNullOrWhiteSpace(session?.Username)
                ? "未登录"
                : $"账号: {session!.Username}";
            CurrentVersionText.Text = $"v{_updateService.CurrentVersion}";
        }

        public async Task CheckForUpdatesOnStartupAsync()
        {
            // With silent mode on, startup shows nothing on a failed check or when no update
            // exists, and only speaks up when an update is found.
            await CheckForUpdatesAsync(silentWhenNoUpdate: true);
        }

        private async void CheckUpdate_Click(object sender, RoutedEventArgs e)
        {
            // Here a source build gets a message, whereas CheckForUpdatesAsync would just return
            // without one.
            if (_updateService.IsSourceBuild)
            {
                MessageBox.Show("源码运行版不执行在线更新", "检查更新", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            await CheckForUpdatesAsync(silentWhenNoUpdate: false);
        }

        private void Logout_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("确认退出当前账号？", "退出登录", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            // Saves run while the outgoing session's user data is still configured, before the
            // Closing handler is detached and the data cleared.
            SaveMotionSettings();
            SaveProductListSnapshot(force: true);
            // Detached so the Close calls below do not repeat the saves and cancellations of
            // MainWindow_Closing.
            Closing -= MainWindow_Closing;
            _authService.Logout();
            UserDataService.ClearCurrent();

            var authWindow = new AuthWindow(_authService)
            {
                Owner = this
            };
            if (authWindow.ShowDialog() == true)
            {
                var app = Application.Current;
                // Shutdown is set to explicit during the swap so that closing this window cannot
                // end the application; the main-window rule is restored once the new window is
                // main and shown.
                app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                var mainWindow = new MainWindow(_authService);
                app.MainWindow = mainWindow;
                mainWindow.Show();
                Close();
                app.ShutdownMode = ShutdownMode.OnMainWindowClose;
                return;
            }

            // A cancelled or failed login just closes this window, with no second save.
            Close();
        }

        /// <summary>
        /// A failed check or "no update" is reported only when not silent. With ForceUpdate set,
        /// refusing the update or a failed download closes the window.
        /// </summary>
        private async Task CheckForUpdatesAsync(bool silentWhenNoUpdate)
        {
            if (_updateService.IsSourceBuild)
                return;

            var result = await _updateService.CheckAsync();
            if (!result.Success)
            {
                if (!silentWhenNoUpdate)
                    MessageBox.Show(CleanLegacyUiText(result.Message, result.Message), "检查更新", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!result.HasUpdate)
            {
                if (!silentWhenNoUpdate)
                    MessageBox.Show("当前已是最新版本", "检查更新", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var confirm = MessageBox.Show(
                $"发现新版本 {result.LatestVersion}\n\n{result.UpdateLog}\n\n是否立即更新？",
                result.ForceUpdate ? "必须更新" : "检查更新",
                MessageBoxButton.YesNo,
                MessageBoxImage.Information);
            if (confirm != MessageBoxResult.Yes)
            {
                // A refused forced update ends this window.
                if (result.ForceUpdate)
                    Close();
                return;
            }

            // Declared outside the try so a failed download also closes it.
            UpdateProgressWindow? progressWindow = null;
            try
            {
                progressWindow = new UpdateProgressWindow { Owner = this };
                progressWindow.Show();
                // Progress<T> created on the UI thread posts each report back to that thread, so
                // SetProgress can touch the window directly.
                var progress = new Progress<double>(p => progressWindow.SetProgress(p));
                var plan = await _updateService.PrepareIncrementalUpdateAsync(result, progress);
                progressWindow.Close();

                // Zero needed files means every local file already matches, so nothing is applied
                // and the app keeps running.
                if (plan.NeededFiles.Count == 0)
                {
                    MessageBox.Show("本地文件已经是最新，无需覆盖更新。", "检查更新", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                MessageBox.Show($"需要更新 {plan.NeededFiles.Count} 个差异文件，程序将关闭并自动完成覆盖更新。", "准备更新", MessageBoxButton.OK, MessageBoxImage.Information);
                // The update ends the process with Environment.Exit, so Closing never runs: save now.
                MainWindow_Closing(this, new CancelEventArgs());
                _updateService.ApplyIncrementalUpdateAndExit(plan);
            }
            catch (Exception ex)
            {
                progressWindow?.Close();
                MessageBox.Show($"更新失败: {ex.Message}", "检查更新", MessageBoxButton.OK, MessageBoxImage.Warning);
                if (result.ForceUpdate)
                    Close();
            }
        }

        /// <summary>
        /// The order matters. Settings and accounts load before the counts and trees that read
        /// them, and motion data is initialized before RecoverMotionPricesOnStartupAsync scans
        /// _motionTasks. The product list is restored only after the active source list files are
        /// applied.
        /// </summary>
        private async void InitializeData()
        {
            StatusBarText.Text = "正在加载数据...";
            _logService.Info("正在加载数据...");

            _settingsService.LoadSettings();
            LoadMotionSettings();

            await _accountService.LoadShopsAsync();
            await _jstService.LoadAccountsAsync();

            // 读取今日已上传记录
            var record = _settingsService.LoadUploadedRecord();
            RefreshShopTodayCounts(record);

            RefreshShopTree();
            RefreshJstAccountList();
            InitializeMotionData();
            InitializeOrderManagementData();
            await RecoverMotionPricesOnStartupAsync();
            ApplyActiveSourceListFiles();
            // With persistence off, the grid starts empty and the file is not read.
            var savedProducts = _settingsService.Settings.PersistProductList
                ? _settingsService.LoadProductList()
                : new List<Product>();
            MainViewModel.Instance.SetProducts(savedProducts);
            if (savedProducts.Count > 0)
                _logService.Info($"恢复上次商品列表: {savedProducts.Count} 个商品");
            if (_settingsService.Settings.PersistProductList)
                SaveProductListSnapshot(force: true);
            RefreshProductGrid();
            SyncSourceListCount(SourcePlatform.Kuaishou);
            RefreshSourceListUi(SourcePlatform.Kuaishou);

            InitializeDouyinData();
            InitializeDouyinOrderPage();
            StatusBarText.Text = "就绪";
            _logService.Info($"加载完成: {_accountService.Shops.Count} 个店铺, {_jstService.Accounts.Count} 个聚水潭账号");
        }

        private async Task RecoverMotionPricesOnStartupAsync()
        {
            // Two passes follow: retrying the stored recoveries, then only warning about finished
            // tasks whose saved prices give no usable original.
            var pending = _motionService.GetPendingPriceRecoveries();
            if (pending.Count > 0)
            {
                _logService.Info($"检测到 {pending.Count} 条未完成的改价恢复记录，开始启动兜底恢复");
                try
                {
                    var (restored, remaining) = await _motionService.RecoverPendingPricesAsync();
                    // Of 5 pending, 3 restored and 2 remaining gives the warning. 5 restored and 0
                    // remaining gives the info box. 0 and 0 shows nothing.
                    if (remaining > 0)
                    {
                        MessageBox.Show(
                            $"检测到 {pending.Count} 个商品需要恢复原价。\n已恢复：{restored} 个\n仍待恢复：{remaining} 个\n\n请检查店铺登录状态和日志，待恢复记录不会被删除。",
                            "动销价格恢复提醒",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                    }
                    else if (restored > 0)
                    {
                        MessageBox.Show(
                            $"软件启动时已自动恢复 {restored} 个商品的原价和库存。",
                            "动销价格恢复",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                    }
                }
                catch (Exception ex)
                {
                    _logService.Error($"启动恢复改价异常: {ex.Message}");
                    MessageBox.Show("启动恢复改价失败，请查看日志。未完成记录已保留。", "动销价格恢复提醒", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }

            // These tasks are only counted and reported; no price is changed for them.
            var suspicious = _motionTasks.Where(t =>
                    t.SalePrice <= 0.01m
                    && t.OriginalPrice <= 0.01m
                    && (t.Step == MotionTaskStep.Completed || t.Step == MotionTaskStep.Failed))
                .ToList();
            if (suspicious.Count > 0)
            {
                _logService.Warning($"发现 {suspicious.Count} 条历史动销记录的原价也保存为 0.01，无法安全推断真实原价");
                MessageBox.Show(
                    $"发现 {suspicious.Count} 条历史动销记录的原价同样是 0.01。\n" +
                    "程序没有足够的原价快照，未自动批量修改，避免误改商品。\n" +
                    "请在店铺商品管理中核对并恢复这些商品原价。",
                    "历史价格核对提醒",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Running work is cancelled before the saves. Each Douyin and later step has its own try,
        /// so one failure does not skip the rest. It is also called directly with a new
        /// CancelEventArgs before the update exits the process.
        /// </summary>
        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            _batchPaymentCts?.Cancel();
            _orderManagementCts?.Cancel();
            _activePaymentWindow?.Close();
            _brandCheckService.StopPrecheck();
            SaveMotionSettings();
            SaveProductListSnapshot(force: true);
            _settingsService.FlushProductList();

            // 抖商独立数据
            try
            {
                _settingsService.SaveDouyinProductList(MainViewModel.Instance.DouyinProducts.ToList());
                _settingsService.FlushDouyinProductList();
            }
            catch { }

            try { _douyinUploadService.Stop(); } catch { }
            try { _jstService.SaveConfig(); } catch { }
            try { _motionService.DisposePipelines(); } catch { }
        }

        private void SaveProductListSnapshot(bool force = false)
        {
            // Calls from other threads are re-posted to the UI thread, where the product
            // collection and the throttle fields are used.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(() => SaveProductListSnapshot(force));
                return;
            }
            if (!_settingsService.Settings.PersistProductList)
                return;
            // An empty list is never written here, so it cannot overwrite a saved list through
            // this method.
            if (MainViewModel.Instance.Products.Count == 0)
                return;

            var now = DateTime.Now;
            var elapsed = now - _lastProductListSaveTime;
            // Unforced calls inside the interval are deferred. With a 5 s interval and the last
            // save 2 s ago, one forced save is scheduled in 3 s.
            if (!force && elapsed < ProductListSaveInterval)
            {
                // Only one deferred save is queued at a time. Later calls are dropped because the
                // deferred save reads the list as it is when it fires.
                if (_productListSaveQueued)
                    return;
                _productListSaveQueued = true;
                // The continuation runs off the UI thread, so the reset and the save are posted
                // back through the dispatcher.
                Task.Delay(ProductListSaveInterval - elapsed).ContinueWith(_ =>
                    Dispatcher.BeginInvoke(() =>
                    {
                        _productListSaveQueued = false;
                        SaveProductListSnapshot(force: true);
                    }));
                return;
            }

            // Cleared so a later throttled call may queue again, though a save already queued will
            // still fire.
            _productListSaveQueued = false;
            _lastProductListSaveTime = now;
            _settingsService.SaveProductList(MainViewModel.Instance.Products.ToList());
        }

        private void RefreshShopTodayCounts(Dictionary<string, Dictionary<string, string>> record)
        {
            var counts = _settingsService.GetAllShopTodayCount(record);
            foreach (var shop in _accountService.Shops)
            {
                // Shops with no entry in today's counts get 0.
                shop.TodayUploadedCount = counts.ContainsKey(shop.ShopName) ? counts[shop.ShopName] : 0;
            }
        }

        private void RefreshShopTree()
        {
            MarkKuaishouShopJstAccount();
            // Clearing the source first forces a full rebind even when ShopGroups is the same
            // instance.
            ShopTreeView.ItemsSource = null;
            ShopTreeView.ItemsSource = _accountService.ShopGroups;

            var total = _accountService.Shops.Count;
            var online = _accountService.Shops.Count(s => s.IsOnline);
            ShopStatusSummary.Text = $"店铺: {total} 个，{online} 个在线";
            // The order pages list the same plain shop list, which raises no change of its own.
            OrderShopCombo.Items.Refresh();
            MotionShippingShopCombo.Items.Refresh();
        }

        private void MarkKuaishouShopJstAccount()
        {
            // Every shop is cleared first, so one that lost its binding does not keep an old
            // account name.
            foreach (var shop in _accountService.Shops)
                shop.BoundJstAccountName = "";

            foreach (var jst in _jstService.Accounts)
            {
                foreach (var bound in jst.BoundShops.Where(b => b.IsBound && !string.IsNullOrWhiteSpace(b.KuaishouShopName)))
                {
                    // A shop matches by name ignoring case, or by ShopId when the binding has one.
                    // If several accounts bind the same shop, the last account looped over wins.
                    var shop = _accountService.Shops.FirstOrDefault(s =>
                        string.Equals(s.ShopName, bound.KuaishouShopName, StringComparison.OrdinalIgnoreCase) ||
                        (!string.IsNullOrWhiteSpace(bound.ShopId) &&
                         string.Equals(s.ShopId, bound.ShopId, StringComparison.OrdinalIgnoreCase)));
                    if (shop != null)
                        shop.BoundJstAccountName = jst.DisplayName;
                }
            }
        }

        private void RefreshJstAccountList()
        {
            // 按当前所在 Tab（快手 / 抖商）切换账号的店铺显示方式
            bool isDouyin = ReferenceEquals(RootTabControl.SelectedItem, DyTabItem);
            foreach (var account in _jstService.Accounts)
                account.SetShopDisplayChannel(isDouyin);

            // Accounts is a plain list kept as one instance, so the list is rebound to show adds and removals.
            JstAccountList.ItemsSource = null;
            JstAccountList.ItemsSource = _jstService.Accounts;

            var total = _jstService.Accounts.Count;
            var online = _jstService.Accounts.Count(a => a.IsOnline);
            // Counts accounts that cannot add goods, or that have reached a positive SPU cap. A
            // cap of 500 with 500 used counts, while a cap of 0 skips the cap check.
            var warning = _jstService.Accounts.Count(a => !a.CanAddGoods || (a.MaxSpuQty > 0 && a.SpuTotal >= a.MaxSpuQty));
            JstStatusText.Text = warning > 0 ? $"共 {total} 个聚水潭账号，{online} 个在线，{warning} 个配额不足" : $"共 {total} 个聚水潭账号，{online} 个在线";
        }

        private void RefreshProductGrid()
        {
            ProductGrid.ItemsSource = MainViewModel.Instance.Products;
            UpdateSelectionLabel();
        }

        private void UpdateSelectionLabel()
        {
            var total = MainViewModel.Instance.Products.Count;
            var pending = MainViewModel.Instance.SelectedCount;
            SelectionLabel.Text = $"已选 {pending} / {total}";
            KsSummaryTotal.Text = total.ToString("N0");
            KsSummaryPending.Text = pending.ToString("N0");
            // The shop list is copied once so both counts come from the same snapshot.
            var shops = _accountService.Shops.ToList();
            KsSummaryOnline.Text = shops.Count(s => s.IsOnline).ToString();
            KsSummaryShops.Text = shops.Count(s => s.IsSelected).ToString();
            RefreshPriceSummary();
        }

        private void RefreshPriceSummary()
        {
            // Shows up to three groups in order of first appearance, each priced from its first
            // shop. A group "A" at 1.2, +5 and 0.9 shows as "A x1.20 +5 ÷0.9", and the discount
            // part appears only below 1.
            var groups = _accountService.Shops
                .GroupBy(s => s.GroupName)
                .Take(3)
                .Select(g =>
                {
                    var shop = g.First();
                    return $"{g.Key} x{shop.PriceMultiply:F2} +{shop.PriceAdd:F0}" +
                           (shop.PriceDiscount < 1 ? $" ÷{shop.PriceDiscount:0.##}" : "");
                })
                .ToList();
            // The groups are joined with an ideographic space.
            KsPriceSummary.Text = groups.Count == 0 ? "" : string.Join("\u3000", groups);
        }

        private void ProductSelectCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            // While a shift-click batch is running, each box's change is ignored; the label is
            // left to be updated once afterwards.
            if (_inShiftBatch) return;
            UpdateSelectionLabel();
            // Unforced, so rapid toggling leads to at most one deferred save.
            SaveProductListSnapshot();
        }

        private async void SourceListCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores selection changes raised while a switch is already under way.
            if (_switchingSourceList) return;
            var listId = SelectedSourceListId(SourcePlatform.Kuaishou);
            // A blank list id, as when nothing is selected, does nothing.
            if (string.IsNullOrWhiteSpace(listId)) return;
            await SwitchSourceListAsync(SourcePlatform.Kuaishou, listId);
        }

        private async void DySourceListCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_switchingSourceList) return;
            var listId = SelectedSourceListId(SourcePlatform.Douyin);
            if (string.IsNullOrWhiteSpace(listId)) return;
            await SwitchSourceListAsync(SourcePlatform.Douyin, listId);
        }

        private async void SourceListNew_Click(object sender, RoutedEventArgs e)
        {
            await CreateSourceListAsync(SourcePlatform.Kuaishou, null);
        }

        private async void DySourceListNew_Click(object sender, RoutedEventArgs e)
        {
            await CreateSourceListAsync(SourcePlatform.Douyin, null);
        }

        private void SourceListMore_Click(object sender, RoutedEventArgs e)
        {
            ShowSourceListMenu(SourcePlatform.Kuaishou, sender as FrameworkElement);
        }

        private void DySourceListMore_Click(object sender, RoutedEventArgs e)
        {
            ShowSourceListMenu(SourcePlatform.Douyin, sender as FrameworkElement);
        }

        private void ShowSourceListMenu(SourcePlatform platform, FrameworkElement? anchor)
        {
            // When the sender is not a FrameworkElement, no menu opens.
            if (anchor == null) return;

            // A new menu is built on each click, and both items act on the platform passed in.
            var menu = new ContextMenu();
            var renameItem = new MenuItem { Header = "重命名当前列表" };
            renameItem.Click += (_, _) => RenameSourceList(platform);
            menu.Items.Add(renameItem);

            var deleteItem = new MenuItem { Header = "删除当前列表" };
            deleteItem.Click += (_, _) => DeleteSourceList(platform);
            menu.Items.Add(deleteItem);

            menu.PlacementTarget = anchor;
            menu.Placement = PlacementMode.Bottom;
            menu.IsOpen = true;
        }
    }
}
