/*
 * Main-window handlers for the product grid's range selection and the shop sidebar: searching
 * shops, adding a shop through a login dialog, bulk select and invert, opening source links and
 * shop back-ends, and managing shop groups and their pricing. Group and shop changes go through
 * `_accountService`, and most of them are followed by `RefreshShopTree` so the sidebar shows the
 * service's current state. Dialogs are built in code as ModernWpf `ContentDialog`s or WPF message
 * boxes and context menus. Embedded browser windows are cached in `_shopBrowserWindows` by key, so
 * a repeat click brings an open window to the front. The grid handler shares
 * `_lastClickedProductRow` and `_inShiftBatch` with the rest of the window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ModernWpf.Controls;
using KuaishouUploader.Models;
using KuaishouUploader.Services;
using KuaishouUploader.ViewModels;
using KuaishouUploader.Views;
using DataGrid = System.Windows.Controls.DataGrid;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;

namespace KuaishouUploader;

public partial class MainWindow : Window
{
    // 商品上架左列表多选（滑选 + Shift+范围选，Ctrl+单击仍走框架默认逐行累积）
    private void ProductGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Only clicks that land inside a cell of the first column (`DisplayIndex` 0) are handled
        // here; a null cell or column also fails the check and returns.
        if (e.OriginalSource is not FrameworkElement srcEl) return;
        var cell = FindParent<DataGridCell>(srcEl);
        if (cell?.Column?.DisplayIndex != 0) return; // 只处理选择列
        var row = DataGridRow.GetRowContainingElement(cell);
        if (row is null) return;
        var idx = row.GetIndex();

        bool shiftDown = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);

        // A plain click records its row as the anchor for a later Shift-click. A Shift-click does
        // not move the anchor, so several Shift-clicks in a row all extend from the same starting
        // row.
        if (!shiftDown)
        {
            _lastClickedProductRow = idx;
            return; // 普通单击走框架默认清空再勾选（滑选用）
        }

        // Shift：锚点到当前行连续批量勾选（优先于框架）
        if (_lastClickedProductRow is not null && !_inShiftBatch)
        {
            // While this flag is set, another Shift-click skips the batch. With no anchor yet, a
            // Shift-click falls through to the grid's default handling.
            _inShiftBatch = true;
            try
            {
                int a = Math.Min(_lastClickedProductRow.Value, idx);
                int b = Math.Max(_lastClickedProductRow.Value, idx);
                var col = MainViewModel.Instance.Products;
                // The whole range takes the opposite of the clicked row's current state. For
                // example, with the anchor at row 2 and a Shift-click on an unchecked row 5, rows
                // 2 to 5 all become checked.
                bool wanted = a >= col.Count || !col[idx].IsSelected;
                for (int k = a; k <= b; k++)
                    if (k < col.Count) col[k].IsSelected = wanted;
                UpdateSelectionLabel();
            }
            finally
            {
                _inShiftBatch = false;
            }
            e.Handled = true; // 阻止框架再处理 Shift 单击
        }
    }

    private void ShopSearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Matching is a lower-cased substring test on the shop name, so "ab" finds "xABy".
        string keyword = ShopSearchBox.Text.ToLower();
        if (string.IsNullOrEmpty(keyword))
        {
            // An empty box puts the service's own group collection back as the tree source,
            // replacing any filtered copy.
            ShopTreeView.ItemsSource = _accountService.ShopGroups;
        }
        else
        {
            // Each copy keeps only GroupName and the matching shops, and groups with no match are
            // dropped. The Shop objects are the same instances; the copies carry no markup, so the
            // group menu looks the real group up by name.
            var filtered = _accountService.ShopGroups
                .Select(g => new ShopGroup
                {
                    GroupName = g.GroupName,
                    Shops = g.Shops.Where(s => s.ShopName.ToLower().Contains(keyword)).ToList()
                })
                .Where(g => g.Shops.Count > 0)
                .ToList();
            ShopTreeView.ItemsSource = filtered;
        }
    }
    private async void AddShop_Click(object sender, RoutedEventArgs e)
    {
        var loginWindow = new LoginWindow
        {
            Owner = this,
        };

        // A shop is added only when the dialog returns true and produced a shop; closing or
        // cancelling only updates the status text.
        if (loginWindow.ShowDialog() == true && loginWindow.ResultShop is not null)
        {
            _accountService.AddShop(loginWindow.ResultShop);
            RefreshShopTree();
            StatusBarText.Text = $"已添加店铺: {loginWindow.ResultShop.ShopName}，正在验证登录状态...";

            // Finds the stored shop by name first and by cookie file path second. If neither
            // matches, no verification runs and the status bar keeps the "verifying" text.
            var addedShop = _accountService.Shops.FirstOrDefault(s => s.ShopName == loginWindow.ResultShop.ShopName)
                ?? _accountService.Shops.FirstOrDefault(s => s.CookieFilePath == loginWindow.ResultShop.CookieFilePath);
            if (addedShop is not null)
            {
                // Any exception from verification is swallowed, so `IsOnline` keeps its previous
                // value. The config is still saved, and the tree is refreshed again so the result
                // shows.
                try { addedShop.IsOnline = await _accountService.VerifyShopAsync(addedShop); }
                catch { }
                _accountService.SaveShopsConfig();
                RefreshShopTree();
                StatusBarText.Text = addedShop.IsOnline
                    ? $"店铺已添加并在线: {addedShop.ShopName}"
                    : $"店铺已添加，但登录状态验证未通过: {addedShop.ShopName}";
            }
        }
        else
        {
            StatusBarText.Text = "已取消添加店铺";
        }
    }

    private void ShopSelectAll_Click(object sender, RoutedEventArgs e)
    {
        foreach (var shop in _accountService.Shops)
            shop.IsSelected = true;
        // The selection flags are saved straight away, so they are written to the config each
        // time.
        _accountService.SaveShopsConfig();
    }

    private void ShopInvert_Click(object sender, RoutedEventArgs e)
    {
        foreach (var shop in _accountService.Shops)
            shop.IsSelected = !shop.IsSelected;
        _accountService.SaveShopsConfig();
    }

    // ============ 内嵌浏览器窗口复用（避免每次点击都弹新窗） ============
    private BrowserWindow GetOrCreateShopBrowser(string key, Func<BrowserWindow> factory)
    {
        // A cached window is reused only while it is visible, and it is brought to the front. A
        // hidden window, or one whose check throws, is dropped from the cache and replaced by a
        // new one.
        if (_shopBrowserWindows.TryGetValue(key, out var existing))
        {
            try
            {
                if (existing.IsVisible)
                {
                    existing.Activate();
                    return existing;
                }
            }
            catch { }
            _shopBrowserWindows.Remove(key);
        }
        var win = factory();
        _shopBrowserWindows[key] = win;
        // Closing a window removes its key, so the next request for that key creates a fresh
        // window.
        win.Closed += (_, _) => _shopBrowserWindows.Remove(key);
        return win;
    }

    private void OpenSource_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.DataContext is not Product p) return;
        // A null source URL becomes empty, and an empty or blank URL is only logged as a warning.
        string url = (p.SourceUrlText ?? "").Trim();
        _logService.Info($"[货源链接] 点击 {p.SourceId} → {url}");

        if (string.IsNullOrWhiteSpace(url))
        {
            _logService.Warning($"货源 {p.SourceId} 无法拼出链接（无 productUrl 且 ID 非纯数字）");
            return;
        }
        try
        {
            // `UseShellExecute` hands the URL to the system's default handler, usually the
            // browser.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            StatusBarText.Text = $"已打开货源链接: {p.SourceId}";
        }
        catch (Exception ex)
        {
            _logService.Warning($"打开货源链接失败 {p.SourceId}: {ex.Message}");
        }
    }

    private void OpenShopBackend_Click(object sender, RoutedEventArgs e)
    {
        Shop? shop = null;
        // The shop is read from the sender's `Tag`, and a sender without a `Shop` tag does
        // nothing.
        if (sender is Button b && b.Tag is Shop s1) shop = s1;
        else if (sender is FrameworkElement fe && fe.Tag is Shop s2) shop = s2;
        if (shop is not null)
        {
            string url = "https://s.kwaixiaodian.com/zone/goods/list";
            string profileKey = ShopProfileKey(shop);
            // The cache key is the shop's profile key with a "ks:" prefix, so each profile has at
            // most one cached back-end window.
            var win = GetOrCreateShopBrowser(
                $"ks:{profileKey}",
                () => new BrowserWindow(shop.CookieFilePath, url, shop.ShopName, false, "", false, profileKey));
            win.Show();
            StatusBarText.Text = $"已打开店铺后台: {shop.ShopName}";
        }
    }

    private async void ShopRefresh_Click(object sender, RoutedEventArgs e)
    {
        StatusBarText.Text = "正在刷新店铺状态...";
        // Shops are reloaded first. Today's counts are then worked out from the uploaded record,
        // and only after that is the tree rebuilt, so it shows both.
        await _accountService.LoadShopsAsync();
        var record = _settingsService.LoadUploadedRecord();
        RefreshShopTodayCounts(record);
        RefreshShopTree();
        StatusBarText.Text = "店铺状态已刷新";
    }

    private async void ManageGroup_Click(object sender, RoutedEventArgs e)
    {
        // Three columns: the group list in a 200-wide column, a 10-wide gap, and the editing
        // controls taking the rest.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(200) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var leftPanel = new StackPanel();
        leftPanel.Children.Add(new TextBlock
        {
            Text = "分组列表",
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 0, 0, 8)
        });

        // The list holds the service's `ShopGroup` objects directly and shows their `GroupName`.
        // The first group is preselected when any exist.
        var groupListBox = new ListBox { MinHeight = 200, DisplayMemberPath = "GroupName" };
        foreach (var group in _accountService.ShopGroups)
            groupListBox.Items.Add(group);
        if (groupListBox.Items.Count > 0)
            groupListBox.SelectedIndex = 0;

        leftPanel.Children.Add(groupListBox);

        var removeButton = new Button
        {
            Content = "删除选中分组",
            Background = Brushes.Transparent,
            Foreground = Brushes.Red,
            Margin = new Thickness(0, 8, 0, 0),
            Padding = new Thickness(8, 4, 8, 4)
        };
        // After a delete, the list is rebuilt from the service. This clears the selection, so the
        // user must pick a group again.
        removeButton.Click += (s, args) =>
        {
            if (groupListBox.SelectedItem is ShopGroup group)
            {
                var hint = group.Shops.Count > 0
                    ? $"确认删除分组「{group.GroupName}」？该分组内 {group.Shops.Count} 个店铺将移动到默认分组。"
                    : $"确认删除空分组「{group.GroupName}」？";
                // 二次确认：鼠标正好落在删除按钮上时，误触最可能在这一下
                if (MessageBox.Show(hint, "确认删除", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    return;
                _accountService.RemoveGroup(group.GroupName);
                RefreshShopTree();
                groupListBox.Items.Clear();
                foreach (var g in _accountService.ShopGroups)
                    groupListBox.Items.Add(g);
                StatusBarText.Text = $"已删除分组 {group.GroupName}";
            }
        };
        leftPanel.Children.Add(removeButton);

        var rightPanel = new StackPanel();
        rightPanel.Children.Add(new TextBlock
        {
            Text = "新建或重命名分组",
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 0, 0, 8)
        });

        rightPanel.Children.Add(new TextBlock { Text = "分组名称:" });
        var nameBox = new TextBox { Margin = new Thickness(0, 4, 0, 10) };
        rightPanel.Children.Add(nameBox);

        rightPanel.Children.Add(new TextBlock { Text = "操作:" });
        var buttonPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };

        var addButton = new Button
        {
            Content = "新建",
            Padding = new Thickness(16, 5, 16, 5),
            Background = Brushes.Green,
            Foreground = Brushes.White
        };
        var renameButton = new Button
        {
            Content = "重命名",
            Padding = new Thickness(16, 5, 16, 5),
            Margin = new Thickness(8, 0, 0, 0)
        };
        buttonPanel.Children.Add(addButton);
        buttonPanel.Children.Add(renameButton);
        rightPanel.Children.Add(buttonPanel);

        var messageText = new TextBlock
        {
            Foreground = Brushes.Gray,
            FontSize = 11,
            Margin = new Thickness(0, 10, 0, 0),
            TextWrapping = TextWrapping.Wrap
        };
        rightPanel.Children.Add(messageText);

        addButton.Click += (s, args) =>
        {
            string name = nameBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                messageText.Text = "请输入分组名称";
                return;
            }
            // Names are compared exactly and case-sensitively after trimming, so "A" and "a" count
            // as different groups.
            if (_accountService.ShopGroups.Any(g => g.GroupName == name))
            {
                messageText.Text = "分组名已存在";
                return;
            }
            _accountService.AddGroup(name);
            RefreshShopTree();
            groupListBox.Items.Clear();
            foreach (var g in _accountService.ShopGroups)
                groupListBox.Items.Add(g);
            // On success the name box is cleared, ready for the next name.
            nameBox.Clear();
            messageText.Text = $"已创建分组 {name}";
        };

        renameButton.Click += (s, args) =>
        {
            string name = nameBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                messageText.Text = "请输入新分组名称";
                return;
            }
            if (groupListBox.SelectedItem is ShopGroup sg)
            {
                // The selected group itself is left out of the duplicate check, so saving its
                // current name again passes.
                if (_accountService.ShopGroups.Any(g => g.GroupName == name && g != sg))
                {
                    messageText.Text = "分组名已存在";
                    return;
                }
                string oldName = sg.GroupName;
                _accountService.RenameGroup(oldName, name);
                RefreshShopTree();
                groupListBox.Items.Clear();
                foreach (var g in _accountService.ShopGroups)
                    groupListBox.Items.Add(g);
                messageText.Text = $"已将 {oldName} 重命名为 {name}";
            }
            else
            {
                messageText.Text = "请先在左侧选择一个分组";
            }
        };

        Grid.SetColumn(leftPanel, 0);
        Grid.SetColumn(rightPanel, 2);
        grid.Children.Add(leftPanel);
        grid.Children.Add(rightPanel);

        // Everything is done inside the panels above; the dialog's only button closes it, and its
        // result is ignored.
        var dialog = new ContentDialog
        {
            Title = "管理分组",
            PrimaryButtonText = "关闭",
            Content = grid
        };
        await dialog.ShowAsync();
    }

    private void ShopGroup_RightClick(object sender, MouseButtonEventArgs e)
    {
        // Opens a menu for the group named in the sender's `Tag`. If no group of that name exists,
        // it falls back to the shown object.
        if (sender is FrameworkElement fe && fe.Tag is ShopGroup shown)
        {
            // A filtered tree shows copies without the markup: act on the real group of that name.
            var group = _accountService.ShopGroups.FirstOrDefault(g => g.GroupName == shown.GroupName) ?? shown;
            var menu = new ContextMenu();

            var renameMenuItem = new MenuItem { Header = "重命名分组" };
            renameMenuItem.Click += async (s, args) =>
            {
                await OpenRenameGroupDialog(group);
            };
            menu.Items.Add(renameMenuItem);

            var priceMenuItem = new MenuItem { Header = "设置分组加价" };
            priceMenuItem.Click += async (s, args) =>
            {
                await OpenGroupPriceDialog(group);
            };
            menu.Items.Add(priceMenuItem);

            var deleteMenuItem = new MenuItem { Header = "删除分组" };
            deleteMenuItem.Click += (s, args) =>
            {
                DeleteGroup(group);
            };
            menu.Items.Add(deleteMenuItem);

            menu.IsOpen = true;
            // Marks the click as handled so it does not bubble further.
            e.Handled = true;
        }
    }

    private async Task OpenRenameGroupDialog(ShopGroup group)
    {
        var dialog = new ContentDialog
        {
            Title = $"重命名分组 - {group.GroupName}",
            PrimaryButtonText = "保存",
            CloseButtonText = "取消"
        };

        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = "新分组名:" });
        var nameBox = new TextBox { Text = group.GroupName };
        panel.Children.Add(nameBox);
        dialog.Content = panel;

        // `ShowAsync` finishes when the dialog closes, and only the primary button (Save) applies
        // the new name.
        var result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary)
        {
            string newName = nameBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(newName))
            {
                MessageBox.Show("分组名称不能为空", "提示");
                return;
            }
            // The same duplicate rule as the manage dialog: any other group with the new name
            // blocks the rename.
            if (_accountService.ShopGroups.Any(g => g.GroupName == newName && g != group))
            {
                MessageBox.Show("分组名已存在", "提示");
                return;
            }
            _accountService.RenameGroup(group.GroupName, newName);
            RefreshShopTree();
            StatusBarText.Text = $"已将分组重命名为 {newName}";
        }
    }

    private void DeleteGroup(ShopGroup group)
    {
        string hint = group.GroupName == AccountService.DefaultGroupName
            ? $"确认删除分组「{group.GroupName}」？\n（默认分组只有在没有店铺时才能删除）"
            : $"确认删除分组「{group.GroupName}」？该分组下的 {group.Shops.Count} 个店铺会移动到默认分组。";
        // 二次确认：鼠标正好落在删除按钮上时，误触最可能在这一下
        if (MessageBox.Show(hint, "确认删除", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        // A non-null return is the reason the service refused the delete. In that case it is shown
        // and the tree is left as it is.
        var err = _accountService.RemoveGroupWithReason(group.GroupName);
        if (err is not null)
        {
            MessageBox.Show($"删除失败：{err}", "删除分组", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        RefreshShopTree();
        StatusBarText.Text = $"已删除分组 {group.GroupName}";
    }

    /// <summary>
    /// Edits one group's multiplier, fixed add-on and discount. These values are saved through the
    /// service, and the tree and price summary are refreshed afterwards.
    /// </summary>
    private async Task OpenGroupPriceDialog(ShopGroup group)
    {
        var dialog = new ContentDialog
        {
            Title = $"设置分组加价 - {group.GroupName}",
            PrimaryButtonText = "保存",
            CloseButtonText = "取消"
        };

        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = $"分组：{group.GroupName} ({group.Shops.Count} 个店铺)",
            FontWeight = FontWeights.Bold
        });
        panel.Children.Add(new TextBlock
        {
            Text = "折后价 = 原价 x 倍数 + 加价金额\n挂牌价 = 折后价 ÷ 折扣（折扣 1 = 不打折，0.5 = 五折）",
            Foreground = Brushes.Gray,
            Margin = new Thickness(0, 6, 0, 8),
            TextWrapping = TextWrapping.Wrap
        });

        panel.Children.Add(new TextBlock { Text = "价格倍数:" });
        // The box accepts 0.1 to 10 and starts from the group's saved multiplier.
        var multiplyBox = new NumberBox
        {
            Minimum = 0.1,
            Maximum = 10,
            Value = (double)group.PriceMultiply,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline
        };
        panel.Children.Add(multiplyBox);

        panel.Children.Add(new TextBlock
        {
            Text = "加价金额 (元):",
            Margin = new Thickness(0, 10, 0, 0)
        });
        var addBox = new NumberBox
        {
            Minimum = -10000,
            Maximum = 10000,
            Value = (double)group.PriceAdd,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline
        };
        panel.Children.Add(addBox);

        panel.Children.Add(new TextBlock
        {
            Text = "折扣 (0.5=五折, 1=不打折):",
            Margin = new Thickness(0, 10, 0, 0)
        });
        // A saved discount of 0 or less, or above 1, is shown as 1 (no discount). The box allows
        // 0.01 to 1 in steps of 0.05.
        var discountBox = new NumberBox
        {
            Minimum = 0.01,
            Maximum = 1,
            Value = (double)(group.PriceDiscount <= 0 || group.PriceDiscount > 1 ? 1.0m : group.PriceDiscount),
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline,
            SmallChange = 0.05
        };
        panel.Children.Add(discountBox);

        dialog.Content = panel;

        var result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary)
        {
            // The discount is rounded to two places before saving. For example, 0.855 becomes
            // 0.86, since Math.Round uses banker's rounding and the nearer value wins here.
            // An emptied box holds NaN, which no decimal can take: it keeps the group's saved value.
            decimal discount = Math.Round(double.IsNaN(discountBox.Value) ? group.PriceDiscount : (decimal)discountBox.Value, 2);
            decimal multiply = double.IsNaN(multiplyBox.Value) ? group.PriceMultiply : (decimal)multiplyBox.Value;
            decimal add = double.IsNaN(addBox.Value) ? group.PriceAdd : (decimal)addBox.Value;
            // The service is keyed by group name, so this must run before anything could rename
            // the group.
            _accountService.UpdateGroupPrice(group.GroupName,
                multiply,
                add,
                discount);
            RefreshShopTree();
            // A discount below 1 is shown as tenths: 0.85 becomes "8.5折", and 1 adds nothing. With
            // a multiplier of 1.2 and an add-on of 5, the text reads "x1.20 +5".
            string discountText = discount < 1.0m ? $" · {discount * 10m:0.#}折" : "";
            StatusBarText.Text = $"已设置分组 {group.GroupName} 加价: x{multiply:F2} +{add:F0}{discountText}";
            RefreshPriceSummary();
        }
    }

    /// <summary>
    /// Opens a menu right under `btn`, with one item per tuple in the order given. Each item's
    /// `Click` goes to its handler, and `danger` items are drawn in the red brush.
    /// </summary>
    private static void ShowButtonMenu(Button btn, params (string Text, RoutedEventHandler Handler, bool danger)[] items)
    {
        // New brushes are parsed from hex strings on every call; the menu uses white for its
        // background and a light border.
        var normal = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1F2329"));
        var danger = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E8516F"));

        var ctx = new ContextMenu
        {
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E6E9EE")),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(4),
            FontSize = 13,
            Foreground = normal
        };
        foreach (var item in items)
        {
            var mi = new MenuItem
            {
                Header = item.Text,
                Foreground = item.danger ? danger : normal,
                Padding = new Thickness(10, 5, 16, 5)
            };
            mi.Click += item.Handler;
            ctx.Items.Add(mi);
        }
        // Placement is relative to the button, and setting `IsOpen` shows the menu at once, with
        // no right-click needed.
        ctx.PlacementTarget = btn;
        ctx.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        ctx.IsOpen = true;
    }
}
