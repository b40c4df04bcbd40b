using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using KuaishouUploader.Models;
using KuaishouUploader.Services;
using KuaishouUploader.ViewModels;
using KuaishouUploader.Views;

namespace KuaishouUploader;

// The Douyin shop panel: shops are stored under the JST accounts (JstAccount.DouyinShops, saved
// by JstService.SaveConfig); _dyShops is the flat list that the panel, the order page and the
// product manage view read.
public partial class MainWindow
{
    private void InitializeDouyinData()
    {
        // Douyin products have their own list file; closing the window always saves it.
        var products = _settingsService.LoadDouyinProductList();
        MainViewModel.Instance.SetDouyinProducts(products);
        if (products.Count > 0)
            _logService.Info($"[抖店] 恢复上次商品列表: {products.Count} 个商品");
        RefreshDyProductGrid();
        SyncSourceListCount(SourcePlatform.Douyin);
        RefreshSourceListUi(SourcePlatform.Douyin);

        // Checkbox changes restart this timer, so a burst of clicks is saved once.
        _dySnapshotTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
        _dySnapshotTimer.Tick += (_, _) =>
        {
            _dySnapshotTimer.Stop();
            SaveDouyinProductListSnapshot();
        };

        _douyinUploadService.ProgressChanged += OnDyUploadProgress;
        _douyinUploadService.ProductProgressChanged += OnDyProductProgressChanged;
        _douyinUploadService.ProductProgressTextChanged += OnDyProductProgressTextChanged;
        _douyinUploadService.LogMessage += OnLogMessage;
        // The 预估售价 column reads DyPricePreview; ConfigureDyPricePreview sets it from the shops.
        // The event is static and a logout opens a new window, so it is hooked once.
        DyPricePreview.Changed -= MainViewModel.Instance.RefreshDouyinPricePreview;
        DyPricePreview.Changed += MainViewModel.Instance.RefreshDouyinPricePreview;

        RefreshDyShopList();
        // The page switch starts from the saved per-shop setting: on when the ticked shops (or,
        // with none ticked, any shop) have it on.
        var ticked = _dyShops.Where(s => s.IsSelected).ToList();
        DyLicenseLookupBox.IsChecked = (ticked.Count > 0 ? ticked : _dyShops.ToList()).Any(s => s.LicenseLookupEnabled);
    }

    private void RefreshDyShopList()
    {
        // Clearing the list also clears the order page's shop choice; it is put back below.
        var orderShop = DyOrderShopCombo.SelectedItem as DouyinShop;
        _dyShops.Clear();
        var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var account in _jstService.Accounts)
        {
            foreach (var shop in account.DouyinShops)
            {
                // Two JST accounts may both be authorised for one shop; it is listed once.
                if (!string.IsNullOrWhiteSpace(shop.ShopId) && !seenIds.Add(shop.ShopId)) continue;
                if (_dyShops.Contains(shop)) continue;
                // Upload and the freight fallback sign in to JST through the account holding the
                // shop.
                shop.JstCookieFilePath = account.CookieFilePath;
                shop.JstAccountAlias = string.IsNullOrWhiteSpace(account.Alias) ? account.DisplayName : account.Alias;
                // "Logged in" means the shop's back-office login file is there.
                shop.IsOnline = !string.IsNullOrWhiteSpace(shop.CookieFilePath) && File.Exists(shop.CookieFilePath);
                _dyShops.Add(shop);
            }
        }

        RefreshDyShopGroupViews();
        RefreshDyTodayCounts();
        DyShopCountLabel.Text = $"{_dyShops.Count} 个，已登录 {_dyShops.Count(s => s.IsOnline)} 个";
        DyShopEmptyHint.Visibility = _dyShops.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        UpdateDySelectionLabel();
        if (orderShop != null && _dyShops.Contains(orderShop)) DyOrderShopCombo.SelectedItem = orderShop;
        SyncDyOrderShopCombo();
        RefreshJstAccountList();
        // The product tab keeps its own copy of the list (its Initialize ran before the shops loaded).
        DyManageView.RefreshShopList();
    }

    /// <summary>
    /// The 预估售价 column previews the markup of the shop the upload prices first (the first
    /// ticked shop, else the first shop), the way DouyinUploadService prices it.
    /// </summary>
    private void ConfigureDyPricePreview()
    {
        var shop = _dyShops.FirstOrDefault(s => s.IsSelected) ?? _dyShops.FirstOrDefault();
        decimal multiply = shop?.PriceMultiply ?? 1m, add = shop?.PriceAdd ?? 0m, discount = shop?.PriceDiscount ?? 1m;
        if (shop != null && multiply <= 0 && DouyinShopGroupService.TryGetSaved(shop.GroupName) is { } group)
            (multiply, add, discount) = (group.PriceMultiply, group.PriceAdd, group.PriceDiscount);
        DyPricePreview.Configure(multiply, add, discount, _settingsService.Settings.PriceTail99, shop?.ShopName ?? "");
    }

    private void RefreshDyShopGroupViews()
    {
        var keyword = (DyShopSearchBox.Text ?? "").Trim();
        var shops = keyword.Length == 0
            ? _dyShops.ToList()
            : _dyShops.Where(s => (s.ShopName ?? "").Contains(keyword, StringComparison.OrdinalIgnoreCase)
                                  || (s.DisplayText ?? "").Contains(keyword, StringComparison.OrdinalIgnoreCase)).ToList();

        // Saved groups come first in their saved order, so an empty group can still be
        // right-clicked; groups that only shops name follow. A search hides groups without hits.
        var names = new List<string>();
        if (keyword.Length == 0)
        {
            foreach (var group in DouyinShopGroupService.Load())
                if (!names.Any(n => SameDyGroup(n, group.GroupName))) names.Add(group.GroupName);
        }
        foreach (var shop in shops)
        {
            var name = DyGroupKey(shop);
            if (!names.Any(n => SameDyGroup(n, name))) names.Add(name);
        }

        _dyShopGroups.Clear();
        foreach (var name in names)
        {
            var saved = DouyinShopGroupService.TryGetSaved(name);
            var view = new DyShopGroupView
            {
                GroupName = name,
                PriceText = saved?.PriceText ?? "未设加价",
                HasSavedPrice = saved != null,
                IsExpanded = !_dyGroupExpanded.TryGetValue(name, out var expanded) || expanded,
            };
            foreach (var shop in shops.Where(s => SameDyGroup(DyGroupKey(s), name)))
                view.Shops.Add(shop);
            if (keyword.Length > 0 && view.Shops.Count == 0) continue;
            // Remembered so that a refresh keeps folded groups folded.
            view.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(DyShopGroupView.IsExpanded))
                    _dyGroupExpanded[view.GroupName] = view.IsExpanded;
            };
            _dyShopGroups.Add(view);
        }
        DyShopGroupList.ItemsSource = _dyShopGroups;
    }

    /// <summary>A shop without a group belongs to the default group.</summary>
    private static string DyGroupKey(DouyinShop shop) =>
        string.IsNullOrWhiteSpace(shop.GroupName) ? DouyinShopGroupService.DefaultGroupName : shop.GroupName.Trim();

    /// <summary>Shop names match trimmed and ignoring case; a blank name matches nothing.</summary>
    private static bool SameShopName(string? a, string? b) =>
        !string.IsNullOrWhiteSpace(a) && !string.IsNullOrWhiteSpace(b)
        && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    private List<DouyinShop> GetSelectedDouyinShops() => _dyShops.Where(s => s.IsSelected).ToList();

    /// <summary>
    /// The shop a row menu acts on, else the first ticked shop; null when neither.
    /// </summary>
    private DouyinShop? GetTargetDouyinShop() => _dyMenuShop ?? _dyShops.FirstOrDefault(s => s.IsSelected);

    /// <summary>Set while a shop row's menu item runs a handler that reads GetTargetDouyinShop.</summary>
    private DouyinShop? _dyMenuShop;

    /// <summary>The shop carried by the sender (row element or menu item), if any.</summary>
    private static DouyinShop? ResolveDyShop(object sender) => sender switch
    {
        FrameworkElement { Tag: DouyinShop tagged } => tagged,
        FrameworkElement { DataContext: DouyinShop context } => context,
        _ => null
    };

    private JstAccount? FindJstAccountForDouyinShop(DouyinShop shop)
    {
        // The account holding the shop owns it; otherwise the same JST id, then the JST login
        // file the shop was given.
        return _jstService.Accounts.FirstOrDefault(a => a.DouyinShops.Contains(shop))
            ?? _jstService.Accounts.FirstOrDefault(a => !string.IsNullOrWhiteSpace(shop.ShopId)
                                                        && a.DouyinShops.Any(d => string.Equals(d.ShopId, shop.ShopId, StringComparison.OrdinalIgnoreCase)))
            ?? _jstService.Accounts.FirstOrDefault(a => !string.IsNullOrWhiteSpace(shop.JstCookieFilePath)
                                                        && string.Equals(a.CookieFilePath, shop.JstCookieFilePath, StringComparison.OrdinalIgnoreCase));
    }

    private void OpenDyBackend(DouyinShop? shop, string url, string title)
    {
        if (shop == null)
        {
            MessageBox.Show("请先在左侧勾选一个抖店店铺。", title);
            return;
        }
        if (string.IsNullOrWhiteSpace(shop.CookieFilePath) || !File.Exists(shop.CookieFilePath))
        {
            MessageBox.Show("店铺「" + shop.DisplayText + "」还没有抖店后台登录态，请先点「登录抖店」登录该店铺。", title,
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // One window per shop and page; "dy:" keeps these keys apart from Kuaishou and JST ones.
        // Each shop gets its own profile (keyed by name, as the product tab's), so two shops'
        // back offices open side by side never share one session.
        GetOrCreateShopBrowser("dy:" + shop.ShopName + "|" + url, () =>
            new BrowserWindow(shop.CookieFilePath, url, title + " - " + shop.DisplayText, false, "", false, shop.ShopName)).Show();
        DyStatusBarText.Text = "已打开" + title + ": " + shop.DisplayText;
    }

    private void DyOpenGoodsList_Click(object sender, RoutedEventArgs e)
    {
        OpenDyBackend(ResolveDyShop(sender) ?? GetTargetDouyinShop(), DyGoodsListUrl, "抖店商品管理");
    }

    private void DyOpenOrderList_Click(object sender, RoutedEventArgs e)
    {
        OpenDyBackend(ResolveDyShop(sender) ?? GetTargetDouyinShop(), DyOrderUrl, "抖店订单管理");
    }

    private void DyOpenMaterialClean_Click(object sender, RoutedEventArgs e)
    {
        OpenDyMaterialClean(ResolveDyShop(sender) ?? GetTargetDouyinShop());
    }

    private void OpenDyMaterialClean(DouyinShop? shop)
    {
        if (shop == null)
        {
            MessageBox.Show("请先在左侧勾选一个抖店店铺。", "素材空间清理");
            return;
        }
        if (string.IsNullOrWhiteSpace(shop.CookieFilePath) || !File.Exists(shop.CookieFilePath))
        {
            MessageBox.Show("店铺「" + shop.DisplayText + "」还没有抖店后台登录态，请先点「登录抖店」登录该店铺。", "素材空间清理",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        new DouyinMaterialCleanWindow(shop.ShopName, shop.CookieFilePath) { Owner = this }.Show();
    }

    private Task<bool> ShowDyFreightDialogOnceAsync(DouyinShop shop, List<DyTemplateOption> templates, string? fetchError)
    {
        // The picker returns false only for "自动创建模板", which is what the caller's loop expects.
        return ShowFreightTemplateDialogAsync(shop, fetchError, templates);
    }

    // ---------------- shop row menu ----------------

    private void DyShop_RightClick(object sender, MouseButtonEventArgs e)
    {
        if (ResolveDyShop(sender) is not { } shop) return;
        var menu = new ContextMenu();

        void Add(string header, Action action)
        {
            var item = new MenuItem { Header = header, Tag = shop };
            item.Click += (_, _) => action();
            menu.Items.Add(item);
        }

        Add("设置加价…", () => _ = OpenDyShopPriceDialog(shop));
        Add("配置运费模板…", () => _ = OpenDyShopFreightDialog(shop));
        menu.Items.Add(BuildDyShopGroupMenu(shop));
        menu.Items.Add(new Separator());
        Add("重新登录抖店", () => LoginDouyinShop(shop));
        Add("打开后台", () => OpenDyBackend(shop, DyHomeUrl, "抖店后台"));
        Add("商品管理", () => OpenDyBackend(shop, DyGoodsListUrl, "抖店商品管理"));
        Add("订单管理", () => OpenDyBackend(shop, DyOrderUrl, "抖店订单管理"));
        Add("素材空间清理", () => OpenDyMaterialClean(shop));
        menu.Items.Add(new Separator());
        Add("删除店铺", () =>
        {
            // DyDeleteShop_Click acts on GetTargetDouyinShop, which is this row while it runs.
            _dyMenuShop = shop;
            try { DyDeleteShop_Click(this, new RoutedEventArgs()); }
            finally { _dyMenuShop = null; }
        });

        menu.IsOpen = true;
        e.Handled = true;
    }

    // ---------------- login and JST fetch ----------------

    private void DyLoginShop_Click(object sender, RoutedEventArgs e)
    {
        LoginDouyinShop(null);
    }

    /// <summary>
    /// Logs a Douyin shop in. With target null the result is matched to a known shop by id or
    /// name, or added as a new shop under the first JST account.
    /// </summary>
    private void LoginDouyinShop(DouyinShop? target)
    {
        // Douyin shops are stored under a JST account, so one must exist before a new shop can be
        // kept.
        if (target == null && _jstService.Accounts.Count == 0)
        {
            MessageBox.Show("抖店店铺保存在聚水潭账号下，请先在「聚水潭账号」里扫码登录，再登录抖店。", "登录抖店",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var window = new DouyinLoginWindow { Owner = this };
        if (window.ShowDialog() != true || window.ResultShop is not { } result)
        {
            DyStatusBarText.Text = "已取消登录抖店";
            return;
        }

        var shop = target ?? _jstService.Accounts.SelectMany(a => a.DouyinShops).FirstOrDefault(s =>
            (!string.IsNullOrWhiteSpace(result.ShopId) && string.Equals(s.ShopId, result.ShopId, StringComparison.OrdinalIgnoreCase))
            || SameShopName(s.ShopName, result.ShopName));
        if (shop != null)
        {
            // A re-login writes a new login file; one left at another path is removed.
            if (!string.IsNullOrWhiteSpace(shop.CookieFilePath)
                && !string.Equals(shop.CookieFilePath, result.CookieFilePath, StringComparison.OrdinalIgnoreCase))
            {
                try { if (File.Exists(shop.CookieFilePath)) File.Delete(shop.CookieFilePath); } catch { }
            }
            shop.CookieFilePath = result.CookieFilePath;
            if (string.IsNullOrWhiteSpace(shop.ShopId) && !string.IsNullOrWhiteSpace(result.ShopId))
                shop.ShopId = result.ShopId;
            _logService.Info($"[抖店] {shop.ShopName} 已重新登录抖店后台");
        }
        else
        {
            shop = result;
            PrepareNewDouyinShop(shop);
            var account = _jstService.Accounts[0];
            account.DouyinShops = account.DouyinShops.Append(shop).ToList();
            _logService.Info($"[抖店] 已添加抖店店铺 {shop.ShopName}（聚水潭账号 {account.DisplayName}）");
        }

        _jstService.SaveConfig();
        RefreshDyShopList();
        DyManageView.FocusShop(shop);
        DyStatusBarText.Text = "已登录抖店: " + shop.DisplayText
            + (string.IsNullOrWhiteSpace(shop.ShopId) ? "（还没匹配到聚水潭店铺，请在聚水潭账号里点「更新店铺」）" : "");
    }

    /// <summary>
    /// A new shop joins the default group and takes that group's saved markup, or the markup new
    /// groups start with.
    /// </summary>
    private static void PrepareNewDouyinShop(DouyinShop shop)
    {
        if (string.IsNullOrWhiteSpace(shop.GroupName))
            shop.GroupName = DouyinShopGroupService.DefaultGroupName;
        if (DouyinShopGroupService.TryGetSaved(shop.GroupName) != null)
        {
            InheritSavedGroupPrice(shop);
            return;
        }
        if (shop.PriceMultiply <= 0) shop.PriceMultiply = 1.5m;
        if (shop.PriceAdd == 0) shop.PriceAdd = 6m;
        if (shop.PriceDiscount <= 0 || shop.PriceDiscount > 1) shop.PriceDiscount = 1.0m;
    }

    private async void DyFetchShops_Click(object sender, RoutedEventArgs e)
    {
        if (_jstService.Accounts.Count == 0)
        {
            MessageBox.Show("请先添加聚水潭账号", "提示");
            return;
        }

        var button = sender as Button;
        if (button != null) button.IsEnabled = false;
        DyStatusBarText.Text = "正在从聚水潭获取全部账号的抖店店铺...";
        int total = 0, added = 0;
        var failed = new List<string>();
        try
        {
            // Accounts are fetched one at a time; one failing account does not stop the others.
            foreach (var account in _jstService.Accounts.ToList())
            {
                try
                {
                    var fetched = await _jstService.FetchDouyinShopsAsync(account);
                    var (count, newCount) = MergeDouyinShops(account, fetched);
                    total += count;
                    added += newCount;
                }
                catch (Exception ex)
                {
                    failed.Add(account.DisplayName);
                    _logService.Error($"[抖店] {account.DisplayName}: 获取抖店店铺失败 {ex.Message}");
                }
            }
        }
        finally
        {
            if (button != null) button.IsEnabled = true;
        }

        _jstService.SaveConfig();
        RefreshDyShopList();
        DyStatusBarText.Text = $"已从聚水潭获取 {total} 个抖店店铺（新增 {added} 个）" + (failed.Count > 0 ? $"，获取失败: {string.Join("、", failed)}" : "");
    }

    private async Task DyFetchShopsForSingleAccountAsync(JstAccount account, Button btn)
    {
        btn.IsEnabled = false;
        DyStatusBarText.Text = $"正在获取 {account.DisplayName} 的抖店店铺...";
        try
        {
            var fetched = await _jstService.FetchDouyinShopsAsync(account);
            if (fetched.Count == 0)
            {
                DyStatusBarText.Text = "未获取到抖店店铺，请确认该聚水潭账号已授权抖店";
                return;
            }
            var (count, added) = MergeDouyinShops(account, fetched);
            _jstService.SaveConfig();
            RefreshDyShopList();
            DyStatusBarText.Text = $"已获取 {count} 个抖店店铺（新增 {added} 个）";
        }
        catch (Exception ex)
        {
            DyStatusBarText.Text = $"{account.DisplayName} 获取抖店店铺失败: {ex.Message}";
            _logService.Error($"[抖店] {account.DisplayName}: 获取抖店店铺失败 {ex.Message}");
        }
        finally
        {
            btn.IsEnabled = true;
        }
    }

    /// <summary>
    /// Merges the shops JST lists for an account into its DouyinShops. A known shop (same id, else
    /// same name) takes the JST id and name and keeps its login, group, markup and freight
    /// settings. A shop logged in before JST knew it (no id, same name, under another account)
    /// moves to this account. Shops missing from the fetch are kept. Returns (listed, new).
    /// </summary>
    private (int Count, int Added) MergeDouyinShops(JstAccount account, List<DouyinShop> fetched)
    {
        var list = account.DouyinShops.ToList();
        var added = 0;
        foreach (var incoming in fetched)
        {
            var existing = list.FirstOrDefault(s => !string.IsNullOrWhiteSpace(incoming.ShopId)
                                                    && string.Equals(s.ShopId, incoming.ShopId, StringComparison.OrdinalIgnoreCase))
                           ?? list.FirstOrDefault(s => SameShopName(s.ShopName, incoming.ShopName));
            if (existing == null)
            {
                foreach (var other in _jstService.Accounts.Where(a => !ReferenceEquals(a, account)))
                {
                    var orphan = other.DouyinShops.FirstOrDefault(s => string.IsNullOrWhiteSpace(s.ShopId) && SameShopName(s.ShopName, incoming.ShopName));
                    if (orphan == null) continue;
                    other.DouyinShops = other.DouyinShops.Where(s => !ReferenceEquals(s, orphan)).ToList();
                    list.Add(orphan);
                    existing = orphan;
                    break;
                }
            }

            if (existing == null)
            {
                PrepareNewDouyinShop(incoming);
                list.Add(incoming);
                added++;
                continue;
            }
            if (!string.IsNullOrWhiteSpace(incoming.ShopId)) existing.ShopId = incoming.ShopId;
            if (!string.IsNullOrWhiteSpace(incoming.ShopName)) existing.ShopName = incoming.ShopName;
        }
        account.DouyinShops = list;
        return (fetched.Count, added);
    }

    // ---------------- licence images ----------------

    private void DyCertImages_Click(object sender, RoutedEventArgs e)
    {
        List<DouyinCertCredential> current;
        try
        {
            current = _douyinUploadService.LoadCertCredentials();
        }
        catch (Exception ex)
        {
            MessageBox.Show("读取证件图片设置失败：" + ex.Message, "证件图片", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var window = new DouyinCertImagesWindow(current) { Owner = this };
        if (window.ShowDialog() != true) return;

        _douyinUploadService.SaveCertCredentials(window.Credentials);
        DyStatusBarText.Text = $"已保存 {window.Credentials.Count} 张证件图片";
        _logService.Info($"[抖店] 证件图片已更新: {window.Credentials.Count} 张");
    }
}
