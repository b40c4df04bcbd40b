/*
 * Event handlers for the Ks and Dy tabs. They open the button menus and manage shops through the
 * context menu, freight template, re-login and delete actions. They also manage JstAccount
 * entries: login, reload, quota check, opening the backend and fetching bound shops. The handlers
 * share `_accountService.Shops` and `_jstService.Accounts`. Each one changes the model objects in
 * place, saves through `SaveShopsConfig` or `SaveConfig`, and then calls the matching Refresh
 * method to redraw. `MarkJstShopBindStatus` links fetched BoundShop entries to local shops and
 * sets `IsBound` and `KuaishouShopName`. `ResolveJstBindingForShop` later reads those fields to
 * find the account that serves a given shop.
 */
using System.Windows;
using System.Windows.Controls;
using KuaishouUploader.Models;
using KuaishouUploader.Views;

namespace KuaishouUploader;

// ============================================================
// 聚水潭账号管理页 - MainWindow Partial Class
// ============================================================

public partial class MainWindow
{
    private void KsShopMore_Click(object sender, RoutedEventArgs e)
    {
        // The menu is anchored to the clicked button, so any other sender is ignored. In each
        // tuple the last value is true only for the delete and clear entries.
        if (sender is not Button button) return;
        ShowButtonMenu(button,
            ("分组管理", ManageGroup_Click, false),
            ("运费模板", SelectFreightTemplate_Click, false),
            ("删除店铺", DeleteShop_Click, true));
    }

    private void DyShopMore_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button) return;
        ShowButtonMenu(button,
            ("分组管理（加价）", DyManageGroup_Click, false),
            ("商品管理", DyOpenGoodsList_Click, false),
            ("打开后台", DyOpenBackend_Click, false),
            ("订单管理", DyOpenOrderList_Click, false),
            ("素材空间清理", DyOpenMaterialClean_Click, false),
            ("删除店铺", DyDeleteShop_Click, true));
    }

    private void KsToolMore_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button) return;
        ShowButtonMenu(button,
            ("清空列表", ClearProducts_Click, true),
            ("预览选中商品", Preview_Click, false),
            ("打乱顺序", Shuffle_Click, false));
    }

    private void KsSelectMenu_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button) return;
        ShowButtonMenu(button,
            ("向上全选", ProductSelectUp_Click, false),
            ("向下全选", ProductSelectDown_Click, false),
            ("全选", SelectAll_Click, false),
            ("反选", InvertSelect_Click, false));
    }

    private void DyToolMore_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button) return;
        ShowButtonMenu(button,
            ("清空列表", DyClearProducts_Click, true),
            ("预览选中商品", DyPreview_Click, false),
            ("打乱顺序", DyShuffle_Click, false));
    }

    private void DySelectMenu_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button) return;
        ShowButtonMenu(button,
            ("向上全选", DySelectUp_Click, false),
            ("向下全选", DySelectDown_Click, false),
            ("全选", DySelectAll_Click, false),
            ("反选", DyInvertSelect_Click, false));
    }

    /// <summary>
    /// Accounts are scanned in list order. The result is the first account that has a bound entry
    /// with a non-blank ShopId whose KuaishouShopName or ShopName equals the shop's name, ignoring
    /// case, and whose cookie file exists. With no such account the result is null.
    /// </summary>
    private (JstAccount Account, BoundShop BoundShop)? ResolveJstBindingForShop(Shop shop)
    {
        foreach (var account in _jstService.Accounts)
        {
            // The ShopId rule is part of the entry match, so a blank-id entry does not hide a later valid one.
            var boundShop = account.BoundShops.FirstOrDefault(b =>
                b.IsBound && !string.IsNullOrWhiteSpace(b.ShopId)
                && (string.Equals(b.KuaishouShopName, shop.ShopName, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(b.ShopName, shop.ShopName, StringComparison.OrdinalIgnoreCase)));
            // A matching account whose cookie file is missing is skipped rather than returned, so
            // a later account with the same binding can still be chosen. For example, if account A
            // matches but its cookie file was deleted, account B is tried next.
            if (boundShop != null
                && File.Exists(account.CookieFilePath))
            {
                return (account, boundShop);
            }
        }

        return null;
    }

    /// <summary>
    /// Uses Alias when it has non-whitespace text and falls back to the cookie file path otherwise.
    /// For example, Alias "  " with path "a.json" gives "a.json".
    /// </summary>
    private static string AccountKeyOf(JstAccount account)
        => string.IsNullOrWhiteSpace(account.Alias) ? account.CookieFilePath : account.Alias;

    /// <summary>
    /// Uses the shop name and falls back to ShopId when the name is blank. The result keys the
    /// shop's browser window and is also passed to BrowserWindow as its last argument.
    /// </summary>
    private static string ShopProfileKey(Shop shop)
        => string.IsNullOrWhiteSpace(shop.ShopName) ? shop.ShopId : shop.ShopName;

    private async void SelectFreightTemplate_Click(object sender, RoutedEventArgs e)
    {
        // Acts on the shop flagged IsSelected in `_accountService.Shops`, not on the button's own
        // context.
        var shop = GetSelectedShop();
        if (shop == null) { MessageBox.Show("请先选择一个店铺", "提示"); return; }
        await ConfigureFreightTemplateAsync(shop);
    }

    /// <summary>
    /// Fetches the shop's templates, shows a picker dialog, then saves, clears or leaves the
    /// setting. Any exception from the fetch or the dialog is caught below, shown in a message box
    /// and written to the status bar.
    /// </summary>
    private async Task ConfigureFreightTemplateAsync(Shop shop)
    {
        try
        {
            StatusBarText.Text = $"正在读取 {shop.ShopName} 运费模板...";
            var templates = await _freightService.FetchTemplatesAsync(shop);
            // With no templates there is nothing to pick, so the dialog is never shown and the
            // shop's current setting is kept.
            if (templates.Count == 0)
            {
                MessageBox.Show("未读取到可用运费模板", "提示");
                StatusBarText.Text = "未读取到可用运费模板";
                return;
            }

            var combo = new ComboBox
            {
                ItemsSource = templates,
                DisplayMemberPath = nameof(KuaishouFreightTemplate.DisplayName),
                MinWidth = 460,
                Margin = new Thickness(0, 8, 0, 0)
            };
            // Preselection order is the saved template id, then the first template flagged Used,
            // then the first in the list. `First()` cannot throw here because the empty list
            // returned above.
            combo.SelectedItem = templates.FirstOrDefault(t => t.Id == shop.FreightTemplateId)
                                 ?? templates.FirstOrDefault(t => t.Used)
                                 ?? templates.First();

            var panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = $"店铺：{shop.ShopName}", FontWeight = FontWeights.SemiBold });
            if (!string.IsNullOrWhiteSpace(shop.FreightTemplateName))
                panel.Children.Add(new TextBlock { Text = $"当前模板：{shop.FreightTemplateName} ({shop.FreightTemplateId})", Foreground = System.Windows.Media.Brushes.Gray, Margin = new Thickness(0, 4, 0, 0) });
            panel.Children.Add(new TextBlock { Text = "选择后该快手店铺发布商品时会使用该模板；清空后发布时自动选择默认模板。", Foreground = System.Windows.Media.Brushes.Gray, Margin = new Thickness(0, 4, 0, 0) });
            panel.Children.Add(combo);

            var dialog = new ModernWpf.Controls.ContentDialog
            {
                Title = "配置快手运费模板",
                PrimaryButtonText = "保存",
                SecondaryButtonText = "清空选择",
                CloseButtonText = "取消",
                Content = panel
            };

            var result = await dialog.ShowAsync();
            // Primary stores the picked template's id and name. The shop list is saved before the
            // tree is redrawn, so the new name shows in the tree. Closing with Cancel falls
            // through both branches and changes nothing.
            if (result == ModernWpf.Controls.ContentDialogResult.Primary && combo.SelectedItem is KuaishouFreightTemplate t)
            {
                shop.FreightTemplateId = t.Id;
                shop.FreightTemplateName = t.Name;
                _accountService.SaveShopsConfig();
                RefreshShopTree();
                StatusBarText.Text = $"已设置 {shop.ShopName} 运费模板：{t.Name}";
            }
            else if (result == ModernWpf.Controls.ContentDialogResult.Secondary)
            {
                // Empty id and name mean no template is fixed for this shop; the dialog text says
                // publishing then picks the default.
                shop.FreightTemplateId = "";
                shop.FreightTemplateName = "";
                _accountService.SaveShopsConfig();
                RefreshShopTree();
                StatusBarText.Text = $"已清空 {shop.ShopName} 运费模板，发布时自动选择";
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"读取运费模板失败：{ex.Message}", "错误");
            StatusBarText.Text = "读取运费模板失败";
        }
    }

    #region 店铺右键菜单

    /// <summary>
    /// A new menu is built on every right-click, so its group list always reflects the current
    /// `ShopGroups`. The shop comes from the Tag of a Button or any other FrameworkElement; without
    /// a Shop tag nothing happens and the event is not marked handled.
    /// </summary>
    private void Shop_RightClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        Shop? shop = null;
        if (sender is Button btn && btn.Tag is Shop s1) shop = s1;
        else if (sender is FrameworkElement fe && fe.Tag is Shop s2) shop = s2;

        if (shop != null)
        {
            var menu = new ContextMenu();

            var reloginItem = new MenuItem { Header = "重新登录" };
            reloginItem.Click += (s, args) => ReloginShop(shop);
            menu.Items.Add(reloginItem);

            var openBackendItem = new MenuItem { Header = "打开后台" };
            openBackendItem.Click += (s, args) =>
            {
                var backendUrl = "https://s.kwaixiaodian.com/zone/goods/list";
                var key = ShopProfileKey(shop);
                // The "ks:" prefix keeps shop window keys apart from the "jst:" keys used for
                // account backends in `OpenJstBackend_Click`.
                GetOrCreateShopBrowser("ks:" + key, () =>
                    new BrowserWindow(
                        shop.CookieFilePath,
                        backendUrl,
                        shop.ShopName,
                        false,
                        "",
                        false,
                        key
                    )).Show();
                StatusBarText.Text = "已打开店铺后台: " + shop.ShopName;
            };
            menu.Items.Add(openBackendItem);

            var groupItem = new MenuItem { Header = "移动到分组" };
            // There is one checkable item per group, and only the shop's current group starts
            // checked. Each lambda captures its own group because foreach gives every iteration a
            // fresh variable.
            foreach (var group in _accountService.ShopGroups)
            {
                var item = new MenuItem { Header = group.GroupName, IsCheckable = true, IsChecked = group.GroupName == shop.GroupName };
                item.Click += (s, args) =>
                {
                    _accountService.MoveShopToGroup(shop, group.GroupName);
                    RefreshShopTree();
                    // After a group move the price summary is redrawn as well as the tree.
                    RefreshPriceSummary();
                    StatusBarText.Text = $"已将 {shop.ShopName} 移到分组 {group.GroupName}";
                };
                groupItem.Items.Add(item);
            }
            menu.Items.Add(groupItem);

            var freightItem = new MenuItem { Header = "配置运费模板" };
            freightItem.Click += async (s, args) => await ConfigureFreightTemplateAsync(shop);
            menu.Items.Add(freightItem);

            var deleteItem = new MenuItem { Header = "删除店铺" };
            deleteItem.Click += (s, args) =>
            {
                // Same confirmation as `DeleteShop_Click`, but it acts on the right-clicked shop
                // instead of the selected one.
                if (MessageBox.Show($"确认删除店铺 {shop.ShopName}?\n\n这将同时删除该店铺的登录信息。", "确认删除",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                {
                    _accountService.RemoveShop(shop);
                    RefreshShopTree();
                    StatusBarText.Text = $"已删除店铺: {shop.ShopName}";
                }
            };
            menu.Items.Add(deleteItem);

            menu.IsOpen = true;
            e.Handled = true;
        }
    }

    /// <summary>
    /// Opens the Kuaishou login dialog and moves this shop onto the new cookie file. Cancelling or
    /// getting no ResultShop leaves the shop untouched.
    /// </summary>
    private async void ReloginShop(Shop shop)
    {
        var loginWindow = new LoginWindow { Owner = this };
        if (loginWindow.ShowDialog() == true && loginWindow.ResultShop != null)
        {
            var newCookiePath = loginWindow.ResultShop.CookieFilePath;

            // The old cookie file is deleted only when its path differs from the new one, ignoring
            // case. If the paths were the same, deleting would remove the login that was just
            // written. Errors while deleting are swallowed so the re-login still completes.
            if (!string.IsNullOrEmpty(shop.CookieFilePath) &&
                !string.Equals(shop.CookieFilePath, newCookiePath, StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    if (File.Exists(shop.CookieFilePath)) File.Delete(shop.CookieFilePath);
                }
                catch { }
            }

            shop.CookieFilePath = newCookiePath;

            StatusBarText.Text = $"已重新登录，正在验证登录状态: {shop.ShopName}";
            try
            {
                // If verification throws, the shop is marked online anyway, so only a clean false
                // result marks it offline after a fresh login.
                shop.IsOnline = await _accountService.VerifyShopAsync(shop);
            }
            catch
            {
                shop.IsOnline = true;
            }

            // The new cookie path and online state are saved in both the verified and the
            // exception case.
            _accountService.SaveShopsConfig();
            RefreshShopTree();
            StatusBarText.Text = shop.IsOnline ? $"已重新登录并在线: {shop.ShopName}" : $"已重新登录: {shop.ShopName}";
        }
        else
        {
            StatusBarText.Text = "已取消重新登录";
        }
    }

    private void DeleteShop_Click(object sender, RoutedEventArgs e)
    {
        var shop = GetSelectedShop();
        if (shop == null) { MessageBox.Show("请先选择一个店铺", "提示"); return; }

        if (MessageBox.Show($"确认删除店铺 {shop.ShopName}?\n\n这将同时删除该店铺的登录信息。", "确认删除",
            MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
        {
            _accountService.RemoveShop(shop);
            RefreshShopTree();
            StatusBarText.Text = $"已删除店铺: {shop.ShopName}";
        }
    }

    /// <summary>
    /// Returns the first shop flagged IsSelected, or null when none is selected.
    /// </summary>
    private Shop? GetSelectedShop() => _accountService.Shops.FirstOrDefault(s => s.IsSelected);

    #endregion

    #region 聚水潭账号管理

    /// <summary>
    /// Account login and delete reuse the shop handlers, so both act on Kuaishou shops.
    /// </summary>
    private void LoginAccount_Click(object sender, RoutedEventArgs e) => AddShop_Click(sender, e);
    private async void RefreshAccount_Click(object sender, RoutedEventArgs e)
    {
        StatusBarText.Text = "正在刷新状态...";
        // Reloads the shop list from the account service before the tree is rebuilt.
        await _accountService.LoadShopsAsync();
        // LoadShopsAsync builds new Shop objects, so today's counts are read again as ShopRefresh_Click does.
        RefreshShopTodayCounts(_settingsService.LoadUploadedRecord());
        RefreshShopTree();
        StatusBarText.Text = "状态已刷新";
    }
    private void DeleteAccount_Click(object sender, RoutedEventArgs e) => DeleteShop_Click(sender, e);

    // 聚水潭账号管理
    private void JstLogin_Click(object sender, RoutedEventArgs e)
    {
        // ResultAccount is added only when the dialog returns true and the account is not null.
        var loginWindow = new JstLoginWindow { Owner = this };
        if (loginWindow.ShowDialog() == true && loginWindow.ResultAccount != null)
        {
            _jstService.AddAccount(loginWindow.ResultAccount);
            RefreshJstAccountList();
            StatusBarText.Text = $"已添加聚水潭账号: {loginWindow.ResultAccount.DisplayName}";
        }
    }

    private async void JstRefresh_Click(object sender, RoutedEventArgs e)
    {
        StatusBarText.Text = "正在刷新聚水潭账号...";
        await _jstService.LoadAccountsAsync();
        RefreshJstAccountList();
        // Reloading replaces the accounts and the Douyin shops they hold.
        RefreshDyShopList();
        StatusBarText.Text = "聚水潭账号已刷新";
    }

    /// <summary>
    /// Quota is checked for each account in turn, with the clicked button disabled until the
    /// `finally` re-enables it. An account that throws is counted as failed, gets a failure
    /// StatusText, and does not stop the loop.
    /// </summary>
    private async void JstCheckAllQuota_Click(object sender, RoutedEventArgs e)
    {
        if (_jstService.Accounts.Count == 0)
        {
            MessageBox.Show("请先添加聚水潭账号", "提示");
            return;
        }

        if (sender is Button button)
            button.IsEnabled = false;

        StatusBarText.Text = "正在检测聚水潭配额...";
        var success = 0;
        var failed = 0;
        try
        {
            foreach (var account in _jstService.Accounts)
            {
                try
                {
                    await _jstService.CheckQuotaAsync(account);
                    success++;
                    // The addable count is clamped at zero. For example, SpuTotal 120 with
                    // MaxSpuQty 100 logs 0 rather than -20.
                    _logService.Success($"[聚水潭] {account.DisplayName}: 配额 {account.SpuTotal}/{account.MaxSpuQty}，可新增 {Math.Max(0, account.MaxSpuQty - account.SpuTotal)}");
                }
                catch (Exception ex)
                {
                    failed++;
                    account.StatusText = "配额检测失败";
                    _logService.Error($"[聚水潭] {account.DisplayName}: 配额检测失败 {ex.Message}");
                }
            }

            RefreshJstAccountList();
            StatusBarText.Text = $"配额检测完成: 成功 {success}, 失败 {failed}";
        }
        finally
        {
            if (sender is Button doneButton)
                doneButton.IsEnabled = true;
        }
    }

    private void OpenJstBackend_Click(object sender, RoutedEventArgs e)
    {
        JstAccount? account = null;
        // The account comes from the Tag of a Button or any FrameworkElement; without a JstAccount
        // tag nothing opens.
        if (sender is Button btn && btn.Tag is JstAccount a1) account = a1;
        else if (sender is FrameworkElement fe && fe.Tag is JstAccount a2) account = a2;
        if (account != null)
        {
            var url = "https://sc.scm121.com/manage/goods/goodsManage/index";
            // The key is the account's cookie file, which is unique per account (JstService.AddAccount
            // merges a re-login into the same file), so accounts sharing a display name get their own windows.
            GetOrCreateShopBrowser("jst:" + account.CookieFilePath, () =>
                new BrowserWindow(
                    account.CookieFilePath,
                    url,
                    account.DisplayName,
                    true,
                    "",
                    false,
                    ""
                )).Show();
            StatusBarText.Text = $"已打开聚水潭后台: {account.DisplayName}";
        }
    }

    private async void JstFetchShops_Click(object sender, RoutedEventArgs e)
    {
        // On the Dy tab the same button fetches Dy shops instead, so none of the code below runs
        // there.
        if (RootTabControl.SelectedItem == DyTabItem)
        {
            DyFetchShops_Click(sender, e);
            return;
        }

        if (_jstService.Accounts.Count == 0)
        {
            MessageBox.Show("请先添加聚水潭账号", "提示");
            return;
        }

        StatusBarText.Text = "正在获取全部账号的绑定店铺...";
        var totalShops = 0;
        var failed = new List<string>();
        // Accounts are fetched one at a time; one failing account does not stop the others.
        foreach (var account in _jstService.Accounts)
        {
            List<BoundShop> shops;
            try { shops = await _jstService.FetchBoundShopsAsync(account); }
            catch (Exception ex)
            {
                failed.Add(account.DisplayName);
                _logService.Error($"[聚水潭] {account.DisplayName}: 获取绑定店铺失败 {ex.Message}");
                continue;
            }
            // Marking runs against the account's previous BoundShops before they are replaced, so
            // manual mappings from the earlier list carry over to the new one.
            MarkJstShopBindStatus(shops, account.BoundShops);
            // An empty fetch leaves the account's old list in place and adds nothing to the total.
            if (shops.Count > 0)
            {
                account.BoundShops = shops;
                totalShops += shops.Count;
            }
        }

        // Config is saved once after the loop, even when every account failed.
        _jstService.SaveConfig();
        RefreshJstAccountList();
        RefreshShopTree();
        StatusBarText.Text = $"已获取 {totalShops} 个绑定店铺" + (failed.Count > 0 ? $"，获取失败: {string.Join("、", failed)}" : "");
    }

    // 获取单个账号的店铺授权
    private async void JstFetchShopsForAccount_Click(object sender, RoutedEventArgs e)
    {
        // Only a Button tagged with a JstAccount is handled, because the button is disabled during
        // the fetch and re-enabled afterwards.
        if (sender is Button btn && btn.Tag is JstAccount account)
        {
            if (RootTabControl.SelectedItem == DyTabItem)
            {
                await DyFetchShopsForSingleAccountAsync(account, btn);
                return;
            }

            StatusBarText.Text = $"正在获取 {account.DisplayName} 的绑定店铺...";
            btn.IsEnabled = false;

            List<BoundShop> shops;
            // On failure the button is re-enabled and the method returns before any marking, so
            // the account's list is unchanged.
            try { shops = await _jstService.FetchBoundShopsAsync(account); }
            catch (Exception ex)
            {
                StatusBarText.Text = $"{account.DisplayName} 获取绑定店铺失败: {ex.Message}";
                _logService.Error($"[聚水潭] {account.DisplayName}: 获取绑定店铺失败 {ex.Message}");
                btn.IsEnabled = true;
                return;
            }
            MarkJstShopBindStatus(shops, account.BoundShops);
            // An empty result keeps the old list and does not save the config.
            if (shops.Count > 0)
            {
                account.BoundShops = shops;
                _jstService.SaveConfig();
                RefreshJstAccountList();
                RefreshShopTree();
                StatusBarText.Text = $"已获取 {shops.Count} 个绑定店铺";
            }
            else
            {
                StatusBarText.Text = "未获取到绑定店铺，请确认账号有授权快手店铺";
            }

            btn.IsEnabled = true;
        }
    }

    /// <summary>
    /// For each fetched entry, a local shop is matched first by trimmed name, ignoring case, or by
    /// a non-blank ShopId. Failing that, an earlier entry with the same name or id and a non-blank
    /// KuaishouShopName is used, provided that shop still exists by name. Otherwise the entry is
    /// marked unbound. A match sets IsBound, KuaishouShopName and GroupName from the local shop.
    /// </summary>
    private void MarkJstShopBindStatus(List<BoundShop> shops, IEnumerable<BoundShop>? previous = null)
    {
        var previousManualMappings = (previous ?? Enumerable.Empty<BoundShop>()).ToList();
        foreach (var boundShop in shops)
        {
            // Trimming and case-folding make " Shop A" match "shop a". The id test is skipped when
            // the local ShopId is blank, so two blank ids never match.
            var kuaishouShop = _accountService.Shops.FirstOrDefault(shop =>
                string.Equals(shop.ShopName?.Trim(), boundShop.ShopName?.Trim(), StringComparison.OrdinalIgnoreCase)
                || (!string.IsNullOrWhiteSpace(shop.ShopId) && string.Equals(shop.ShopId.Trim(), boundShop.ShopId?.Trim(), StringComparison.OrdinalIgnoreCase)));
            if (kuaishouShop != null)
            {
                boundShop.IsBound = true;
                boundShop.KuaishouShopName = kuaishouShop.ShopName;
                boundShop.GroupName = kuaishouShop.GroupName;
                continue;
            }

            var manual = previousManualMappings.FirstOrDefault(p =>
                !string.IsNullOrWhiteSpace(p.KuaishouShopName)
                && (string.Equals(p.ShopName?.Trim(), boundShop.ShopName?.Trim(), StringComparison.OrdinalIgnoreCase)
                    || (!string.IsNullOrWhiteSpace(p.ShopId) && string.Equals(p.ShopId.Trim(), boundShop.ShopId?.Trim(), StringComparison.OrdinalIgnoreCase))));
            // A manual mapping counts only while its target shop is still in
            // `_accountService.Shops`. If that shop was deleted, the entry falls through to
            // unbound.
            var manualTarget = manual == null ? null : _accountService.Shops.FirstOrDefault(shop =>
                string.Equals(shop.ShopName?.Trim(), manual.KuaishouShopName.Trim(), StringComparison.OrdinalIgnoreCase));
            if (manualTarget != null)
            {
                boundShop.IsBound = true;
                boundShop.KuaishouShopName = manualTarget.ShopName;
                boundShop.GroupName = manualTarget.GroupName;
                continue;
            }

            // Unbound entries get an empty KuaishouShopName, which `ResolveJstBindingForShop` will
            // no longer match.
            boundShop.IsBound = false;
            boundShop.KuaishouShopName = "";
        }
    }

    #endregion
}
