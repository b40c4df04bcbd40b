/*
 * Handles the shop side of the upload screen: per-shop pricing and freight-template dialogs, shop
 * deletion, today's upload counts and the product grid's selection helpers. Both dialogs edit a
 * DouyinShop in place, then call `_jstService.SaveConfig()` and `RefreshDyShopList()`, so the
 * saved config and the shop list stay in step. Freight setup runs in a loop: it fetches templates
 * (with a JST fallback), shows the picker, and runs the create flow if asked, then fetches again.
 * The selection handlers share `_lastClickedDyProductRow`, `_inDyShiftBatch` and
 * `_suppressDySnapshot` to batch checkbox changes into a single label refresh and snapshot save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using KuaishouUploader.Models;
using KuaishouUploader.Services;
using KuaishouUploader.ViewModels;
using ContentDialog = ModernWpf.Controls.ContentDialog;
using ContentDialogButton = ModernWpf.Controls.ContentDialogButton;
using ContentDialogResult = ModernWpf.Controls.ContentDialogResult;
using MessageBox = System.Windows.MessageBox;
using NumberBox = ModernWpf.Controls.NumberBox;
using NumberBoxSpinButtonPlacementMode = ModernWpf.Controls.NumberBoxSpinButtonPlacementMode;

namespace KuaishouUploader;

public partial class MainWindow : Window
{
    //================================
    // 店铺加价设置
    //================================
    private async Task OpenDyShopPriceDialog(DouyinShop shop)
    {
        // Builds a modal editor for one shop's pricing fields; nothing is written to the shop
        // unless the user presses the primary (save) button.
        var dialog = new ContentDialog
        {
            Title = "设置加价 - " + shop.DisplayText,
            PrimaryButtonText = "保存",
            CloseButtonText = "取消"
        };
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = "店铺：" + shop.ShopName, FontWeight = FontWeights.Bold });
        // The help text gives the user the pricing rule: with x1.2 and +5, a 100 cost gives 125
        // after discount, and a 0.5 discount lists it at 250.
        panel.Children.Add(new TextBlock
        {
            Text = "折后价 = 原价 x 倍数 + 加价金额\n挂牌价 = 折后价 ÷ 折扣（折扣 1 = 不打折，0.5 = 五折）\n勾选「运费计入成本」后：折后价 =（原价+货源运费）x 倍数 + 加价（运费 1:1 进成本价，上架即包邮）",
            Foreground = Brushes.Gray,
            Margin = new Thickness(0, 6, 0, 8),
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(new TextBlock { Text = "价格倍数:" });
        var multiplyBox = new NumberBox
        {
            Minimum = 0.1,
            Maximum = 10,
            Value = (double)shop.PriceMultiply,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline
        };
        panel.Children.Add(multiplyBox);
        panel.Children.Add(new TextBlock { Text = "加价金额 (元):", Margin = new Thickness(0, 10, 0, 0) });
        var addBox = new NumberBox
        {
            Minimum = -10000,
            Maximum = 10000,
            Value = (double)shop.PriceAdd,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline
        };
        panel.Children.Add(addBox);
        panel.Children.Add(new TextBlock { Text = "运费计入成本（勾选后 折后价=（原价+货源运费）x倍数+加价，包邮货只按原价算）:", Margin = new Thickness(0, 10, 0, 0) });
        var freightEnabledBox = new CheckBox
        {
            IsChecked = shop.PriceFreightEnabled,
            Content = "启用（默认勾选=新店铺推荐）"
        };
        panel.Children.Add(freightEnabledBox);
        panel.Children.Add(new TextBlock { Text = "折扣 (0.5=五折, 1=不打折):", Margin = new Thickness(0, 10, 0, 0) });
        // A stored discount of 0 or less, or above 1, is shown as 1 (no discount), so the box
        // never opens outside its 0.01–1 range.
        var discountBox = new NumberBox
        {
            Minimum = 0.01,
            Maximum = 1,
            Value = (double)(shop.PriceDiscount <= 0m || shop.PriceDiscount > 1m ? 1.0m : shop.PriceDiscount),
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline,
            SmallChange = 0.05
        };
        panel.Children.Add(discountBox);
        panel.Children.Add(new TextBlock { Text = "生产许可证自动取证（公示库按类目匹配，启用后厨房塑料/收纳等类目自动填证号+发证日期）:", Margin = new Thickness(0, 10, 0, 0) });
        var licenseLookupBox = new CheckBox
        {
            IsChecked = shop.LicenseLookupEnabled,
            Content = "启用"
        };
        panel.Children.Add(licenseLookupBox);
        dialog.Content = panel;

        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

        // A cleared box reads NaN, which no decimal can hold: that field keeps the shop's old value.
        if (!double.IsNaN(multiplyBox.Value)) shop.PriceMultiply = (decimal)multiplyBox.Value;
        if (!double.IsNaN(addBox.Value)) shop.PriceAdd = (decimal)addBox.Value;
        shop.PriceFreightEnabled = freightEnabledBox.IsChecked == true;
        // The discount is kept to two decimals, e.g. 0.333 is stored as 0.33.
        if (!double.IsNaN(discountBox.Value)) shop.PriceDiscount = Math.Round((decimal)discountBox.Value, 2);
        shop.LicenseLookupEnabled = licenseLookupBox.IsChecked == true;
        // Saving before refreshing lets the refreshed list read the new values.
        _jstService.SaveConfig();
        RefreshDyShopList();
        // The discount text is added only for a real discount (below 1), so a full-price shop's
        // status shows just the multiplier and add-on.
        var discountText = shop.PriceDiscount < 1.0m ? " · " + DouyinShopGroupService.ZheText(shop.PriceDiscount) : "";
        DyStatusBarText.Text = $"已设置 {shop.ShopName} 加价: x{shop.PriceMultiply:F2} +{shop.PriceAdd:F0}{discountText}";
        _logService.Info($"[抖店] {shop.ShopName} 加价更新: x{shop.PriceMultiply:F2} +{shop.PriceAdd:F0}{discountText}");
    }

    //================================
    // 运费模板配置
    //================================
    private async Task OpenDyShopFreightDialog(DouyinShop shop)
    {
        // Without the backend login file there is nothing to fetch or create templates with, so
        // the user is told to log in first.
        if (string.IsNullOrWhiteSpace(shop.CookieFilePath) || !File.Exists(shop.CookieFilePath))
        {
            MessageBox.Show("店铺「" + shop.DisplayText + "」还没有抖店后台登录态。\n请先右键店铺选「重新登录抖店」，登录成功后再配置运费模板。",
                "配置运费模板", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Each pass re-reads the template list, so a template made in the create flow shows up in
        // the next picker. The loop ends only when ShowDyFreightDialogOnceAsync returns true.
        while (true)
        {
            var templates = new List<DyTemplateOption>();
            string? fetchError = null;
            try
            {
                DyStatusBarText.Text = "正在从抖店后台读取「" + shop.ShopName + "」的运费模板...";
                var result = await DouyinFreightTemplateService.FetchAsync(shop.CookieFilePath, default);
                if (result.Ok)
                {
                    templates = result.Templates;
                }
                else
                {
                    // 抖店登录态失效时改走聚水潭兜底通道
                    var jstCookiePath = shop.JstCookieFilePath;
                    if (!string.IsNullOrWhiteSpace(jstCookiePath) && File.Exists(jstCookiePath) && !string.IsNullOrWhiteSpace(shop.ShopId))
                    {
                        DyStatusBarText.Text = "抖店登录态失效，改从聚水潭读取运费模板...";
                        var jstResult = await DouyinFreightTemplateService.FetchViaJstAsync(jstCookiePath, shop.ShopId, default);
                        if (jstResult.Ok)
                        {
                            templates = jstResult.Templates;
                            _logService.Info($"[抖店] {shop.ShopName} 运费模板改走聚水潭兜底通道，取得 {templates.Count} 个");
                        }
                        else
                        {
                            // When both channels fail, both error texts are shown, so the user can
                            // tell which login needs renewing.
                            fetchError = result.Error + "\n\n聚水潭兜底通道也失败：" + jstResult.Error;
                        }
                    }
                    else
                    {
                        fetchError = result.Error;
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception is treated like a failed fetch: the picker still opens with an
                // empty list and the error, so a template id can be typed by hand.
                fetchError = ex.Message;
            }

            DyStatusBarText.Text = fetchError != null ? "读取运费模板失败（可手动输入模板 ID）" : $"已读取 {templates.Count} 个运费模板";
            if (await ShowDyFreightDialogOnceAsync(shop, templates, fetchError))
                return;

            await CreateDyFreightTemplateFlow(shop, templates);
        }
    }

    private async Task<bool> CreateDyFreightTemplateFlow(DouyinShop shop, List<DyTemplateOption> existing)
    {
        // Regions are looked up by shop id alone. On failure an empty province list is used and
        // the dialog shows the error instead of the pickers.
        var regions = await DouyinFreightTemplateService.FetchRegionsAsync(shop.ShopId, default);
        var provinces = regions.Ok ? regions.Provinces : new List<DouyinFreightTemplateService.RegionNode>();

        const string baseName = "包邮+新疆西藏加价";
        var templateName = baseName;
        // Names are compared without case. With "包邮+新疆西藏加价" and "…-2" already present, the
        // suggestion becomes "…-3"; the counter stops at 99.
        var existingNames = new HashSet<string>(existing.Select(t => t.Name), StringComparer.OrdinalIgnoreCase);
        for (int n = 2; existingNames.Contains(templateName) && n < 100; n++)
        {
            templateName = $"{baseName}-{n}";
        }

        var dialog = new ContentDialog
        {
            Title = "自动创建运费模板 - " + shop.DisplayText,
            PrimaryButtonText = "创建并绑定",
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Primary
        };
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = "店铺：" + shop.ShopName, FontWeight = FontWeights.Bold });
        panel.Children.Add(new TextBlock
        {
            Text = "将在抖店后台新建模板：\n· 全国默认包邮（首件 0 元，续件 0 元）\n· 新疆、西藏：首件 20 元，每续 1 件 +10 元\n创建成功后自动绑定到本店（上货按它传 costTemplateId）。",
            Foreground = Brushes.Gray,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 10)
        });
        panel.Children.Add(new TextBlock { Text = "模板名称:" });
        var nameBox = new TextBox { Text = templateName, Margin = new Thickness(0, 4, 0, 0) };
        panel.Children.Add(nameBox);
        panel.Children.Add(new TextBlock { Text = "发货地（省 / 市）:", Margin = new Thickness(0, 12, 0, 0) });

        var provCombo = new ComboBox { DisplayMemberPath = "Name", Margin = new Thickness(0, 4, 0, 0) };
        var cityCombo = new ComboBox { DisplayMemberPath = "Name", Margin = new Thickness(0, 6, 0, 0) };

        void FillCities()
        {
            // The city list follows the chosen province; with no province chosen it becomes null.
            cityCombo.ItemsSource = (provCombo.SelectedItem as DouyinFreightTemplateService.RegionNode)?.Children;
        }

        if (provinces.Count > 0)
        {
            provCombo.ItemsSource = provinces;
            // Province "36" and city "360200" are preselected, as the hint text below describes;
            // if either is missing, the first entry is used.
            var defaultProvince = provinces.FirstOrDefault(p => p.Code == "36") ?? provinces[0];
            provCombo.SelectedItem = defaultProvince;
            // Changing province reloads the cities and picks the first one, so an old city from
            // another province never stays selected.
            provCombo.SelectionChanged += (_, _) =>
            {
                FillCities();
                cityCombo.SelectedIndex = 0;
            };
            FillCities();
            cityCombo.SelectedItem = defaultProvince.Children.FirstOrDefault(c => c.Code == "360200")
                                     ?? defaultProvince.Children.FirstOrDefault();
            panel.Children.Add(provCombo);
            panel.Children.Add(cityCombo);
            panel.Children.Add(new TextBlock
            {
                Text = "货源数据里没有发货地字段，这里默认按仓库所在地「江西省 景德镇市」；换仓库就改这两项。",
                Foreground = Brushes.Gray,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 0)
            });
        }
        else
        {
            panel.Children.Add(new TextBlock
            {
                Text = (regions.Ok ? "地区列表为空" : "地区接口不可用：" + regions.Error) + "\n将直接使用默认发货地「江西省 景德镇市」（36 / 360200）。",
                Foreground = Brushes.OrangeRed,
                TextWrapping = TextWrapping.Wrap
            });
        }
        dialog.Content = panel;

        // Cancelling returns false without creating anything; the caller's loop then fetches the
        // list again.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
            return false;

        // Mode 0 with "0" start and step amounts gives free shipping by default. The two remote
        // province codes get 20 for the first item and 10 for each added item, as the dialog text
        // says.
        var opt = new DouyinFreightTemplateService.CreateOptions
        {
            Name = (nameBox.Text ?? "").Trim(),
            Mode = 0,
            DefaultStartNum = 1,
            DefaultStartAmount = "0",
            DefaultStepNum = 1,
            DefaultStepAmount = "0",
            RemoteProvinceCodes = new List<string> { "65", "54" },
            RemoteStartNum = 1,
            RemoteStartAmount = "20",
            RemoteStepNum = 1,
            RemoteStepAmount = "10"
        };
        // When the region lookup failed, the combos were never filled, so the province and city
        // codes stay at whatever CreateOptions holds by default.
        if (provCombo.SelectedItem is DouyinFreightTemplateService.RegionNode province)
            opt.ProvinceCode = province.Code;
        if (cityCombo.SelectedItem is DouyinFreightTemplateService.RegionNode city)
            opt.CityCode = city.Code;

        DyStatusBarText.Text = $"正在为「{shop.ShopName}」创建运费模板 {opt.Name} ...";
        DouyinFreightTemplateService.CreateResult created;
        try
        {
            created = await DouyinFreightTemplateService.CreateAsync(shop.CookieFilePath, opt, default);
        }
        catch (Exception ex)
        {
            // An exception becomes a failed result, so a thrown error and a refused request are
            // reported the same way below.
            created = new DouyinFreightTemplateService.CreateResult { Ok = false, Error = ex.Message };
        }

        if (!created.Ok)
        {
            DyStatusBarText.Text = "创建运费模板失败";
            // The payload preview is logged next to the error, so a refused request can be checked
            // against what was sent.
            _logService.Warning($"[抖店] {shop.ShopName} 自动创建运费模板失败: {created.Error}；payload={created.PayloadPreview}");
            MessageBox.Show("创建运费模板失败：\n" + created.Error + "\n\n也可以到抖店后台「物流 · 运费模板」手动建一个，再回到上一页选它。",
                "自动创建运费模板", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        // The shop is bound even when the id comes back blank; the status text then asks the user
        // to select the template and save it.
        shop.FreightTemplateId = created.TemplateId;
        shop.FreightTemplateName = created.TemplateName;
        _jstService.SaveConfig();
        RefreshDyShopList();
        DyStatusBarText.Text = string.IsNullOrWhiteSpace(created.TemplateId)
            ? "已创建模板「" + created.TemplateName + "」（ID 未取到，请在列表里选中后保存）"
            : "已创建并绑定 " + shop.ShopName + " 运费模板: " + shop.FreightTemplateText;
        _logService.Info($"[抖店] {shop.ShopName} 自动创建运费模板: {created.TemplateName} id={created.TemplateId} 发货地={opt.ProvinceCode}/{opt.CityCode}");
        return true;
    }

    //================================
    // 店铺删除 / 后台
    //================================
    private void DyDeleteShop_Click(object sender, RoutedEventArgs e)
    {
        // The target is the checked shop in the left list; with none checked, nothing is deleted.
        var shop = GetTargetDouyinShop();
        if (shop is null)
        {
            MessageBox.Show("请先在左侧勾选要删除的抖店店铺。", "提示");
            return;
        }
        if (MessageBox.Show("确认删除抖店店铺「" + shop.DisplayText + "」？\n\n会同时删除它的抖店后台登录态文件。", "确认", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
            return;

        // Every account drops every entry with this shop id, so copies listed under several JST
        // accounts go together.
        if (shop.HasJstShopId)
        {
            foreach (var account in _jstService.Accounts)
            {
                account.DouyinShops = account.DouyinShops.Where(d => d.ShopId != shop.ShopId).ToList();
            }
        }
        // A shop logged in before JST listed it has no id; it is removed as itself.
        foreach (var account in _jstService.Accounts)
            account.DouyinShops = account.DouyinShops.Where(d => !ReferenceEquals(d, shop)).ToList();

        try
        {
            // The token file sits beside the storage file: "x.storage.json" pairs with
            // "x.token.json". Other cookie names have no token file to delete.
            if (!string.IsNullOrWhiteSpace(shop.CookieFilePath) && File.Exists(shop.CookieFilePath))
            {
                File.Delete(shop.CookieFilePath);
                const string storageSuffix = ".storage.json";
                var tokenPath = shop.CookieFilePath.EndsWith(storageSuffix, StringComparison.OrdinalIgnoreCase)
                    ? shop.CookieFilePath.Substring(0, shop.CookieFilePath.Length - storageSuffix.Length) + ".token.json"
                    : "";
                if (tokenPath.Length > 0 && File.Exists(tokenPath))
                    File.Delete(tokenPath);
            }
        }
        catch (Exception ex)
        {
            // A file that cannot be deleted is only logged; the shop is still removed from the
            // config below.
            _logService.Warning("[抖店] 删除登录态文件失败: " + ex.Message);
        }

        _jstService.SaveConfig();
        RefreshDyShopList();
        DyStatusBarText.Text = "已删除抖店店铺: " + shop.DisplayText;
    }

    private void DyOpenBackend_Click(object sender, RoutedEventArgs e)
    {
        // A shop tied to the clicked element comes first; otherwise the checked shop is used.
        OpenDyBackend(ResolveDyShop(sender) ?? GetTargetDouyinShop(), DyHomeUrl, "抖店后台");
    }

    //================================
    // 统计 / 列表
    //================================
    private void RefreshDyTodayCounts()
    {
        try
        {
            // The upload record is loaded once and shared by every shop's count, instead of being
            // read again for each shop.
            var record = _settingsService.LoadUploadedRecord();
            foreach (var shop in _dyShops)
            {
                shop.TodayUploadedCount = _settingsService.GetTodayUploadedCount(shop.ShopName, record);
            }
            // Both labels show the same sum over all shops, not just the selected ones.
            DyUploadStatsLabel.Text = $"今日: {_dyShops.Sum(s => s.TodayUploadedCount)}";
            DyTodayStatsLabel.Text = $"今日上货: {_dyShops.Sum(s => s.TodayUploadedCount)}";
        }
        catch
        {
            // 统计失败不影响主流程
        }
    }

    private void RefreshDyProductGrid()
    {
        // The grid is rebound to the view model's product collection, then the counters are
        // recomputed.
        DyProductGrid.ItemsSource = MainViewModel.Instance.DouyinProducts;
        UpdateDySelectionLabel();
    }

    private void UpdateDySelectionLabel()
    {
        int total = MainViewModel.Instance.DouyinProducts.Count;
        int selected = MainViewModel.Instance.DouyinSelectedCount;
        DySelectionLabel.Text = $"已选 {selected} / {total}";
        DySummaryTotal.Text = total.ToString("N0");
        DySummarySelected.Text = selected.ToString("N0");
        // The shop summary counts the checked shops, while "today" adds up every shop's uploads.
        DySummaryShops.Text = _dyShops.Count(s => s.IsSelected).ToString();
        DySummaryToday.Text = _dyShops.Sum(s => s.TodayUploadedCount).ToString();
        RefreshDyPriceSummary();
    }

    private void RefreshDyPriceSummary()
    {
        ConfigureDyPricePreview();
        // Only the first three groups are summarised, e.g. "A x1.20 +5 ÷0.5". They are joined with
        // an ideographic space.
        var parts = DouyinShopGroupService.Load()
            .Take(3)
            .Select(g => $"{g.GroupName} x{g.PriceMultiply:F2} +{g.PriceAdd:F0}"
                         + (g.PriceDiscount < 1.0m ? $" ÷{g.PriceDiscount:0.##}" : ""))
            .ToList();
        DyPriceSummary.Text = parts.Count == 0 ? "" : string.Join("\u3000", parts);
    }

    private void SaveDouyinProductListSnapshot()
    {
        // An empty list is never saved, so clearing the grid does not overwrite the stored product
        // list.
        if (MainViewModel.Instance.DouyinProducts.Count == 0) return;
        _settingsService.SaveDouyinProductList(MainViewModel.Instance.DouyinProducts.ToList());
    }

    private void RequestDySnapshotSave()
    {
        // With no debounce timer the snapshot is written at once; otherwise each change restarts
        // the timer, so a quick run of clicks ends in one save.
        if (_dySnapshotTimer == null)
        {
            SaveDouyinProductListSnapshot();
            return;
        }
        // 重新计时，合并连续的勾选变更
        _dySnapshotTimer.Stop();
        _dySnapshotTimer.Start();
    }

    //================================
    // 勾选 / Shift 批量选择
    //================================
    private void DyProductSelectCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        // Batch operations set these flags and refresh and save once themselves, so each checkbox
        // change fired inside them is ignored here.
        if (_inDyShiftBatch || _suppressDySnapshot) return;
        UpdateDySelectionLabel();
        RequestDySnapshotSave();
    }

    private void DyProductGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is not FrameworkElement source) return;

        var cell = FindParent<DataGridCell>(source);
        // Only clicks in the first column (the checkbox column) take part in range selection.
        if (cell?.Column?.DisplayIndex != 0) return;

        var row = DataGridRow.GetRowContainingElement(cell);
        if (row == null) return;

        int index = row.GetIndex();
        // A plain click just records the anchor row and lets the checkbox toggle as usual.
        if (!Keyboard.IsKeyDown(Key.LeftShift) && !Keyboard.IsKeyDown(Key.RightShift))
        {
            _lastClickedDyProductRow = index;
            return;
        }

        if (!_lastClickedDyProductRow.HasValue || _inDyShiftBatch) return;

        _inDyShiftBatch = true;
        try
        {
            int from = Math.Min(_lastClickedDyProductRow.Value, index);
            int to = Math.Max(_lastClickedDyProductRow.Value, index);
            var products = MainViewModel.Instance.DouyinProducts;
            // The range takes the opposite of the clicked row's current state. So shift-clicking
            // an unchecked row checks the whole range from the anchor, and a checked one clears
            // it.
            bool target = true;
            if (index < products.Count)
                target = !products[index].IsSelected;
            // The bound `i < products.Count` keeps the loop inside the collection if the list has
            // shrunk since the anchor was recorded.
            for (int i = from; i <= to && i < products.Count; i++)
            {
                products[i].IsSelected = target;
            }
            UpdateDySelectionLabel();
            SaveDouyinProductListSnapshot();
        }
        finally
        {
            _inDyShiftBatch = false;
        }
        // Marking the press handled stops the grid from processing it further, so the clicked
        // checkbox keeps the state the range loop just gave it.
        e.Handled = true;
    }

    /// <summary>
    /// The anchor is chosen in this order: the grid's selected row, then the last clicked checkbox
    /// row if it is still in range, then the first checked product. It is -1 when none of these
    /// exist.
    /// </summary>
    private int GetDyAnchorIndex()
    {
        var products = MainViewModel.Instance.DouyinProducts;
        if (DyProductGrid.SelectedItem is Product selectedItem)
        {
            int idx = products.IndexOf(selectedItem);
            if (idx >= 0) return idx;
        }

        if (_lastClickedDyProductRow is int last && last >= 0 && last < products.Count)
            return last;

        for (int i = 0; i < products.Count; i++)
        {
            if (products[i].IsSelected) return i;
        }
        return -1;
    }

    private void DySelectUp_Click(object sender, RoutedEventArgs e)
    {
        int anchor = GetDyAnchorIndex();
        if (anchor < 0)
        {
            MessageBox.Show("请先点击（或勾选）一行商品，再执行向上全选。", "抖店上货", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var products = MainViewModel.Instance.DouyinProducts;
        // Suppressing snapshots means the checkbox handler skips its per-row refresh and save;
        // both run once after the loop.
        _suppressDySnapshot = true;
        try
        {
            // All rows from the top through the anchor are checked; rows below it keep their
            // state.
            for (int i = 0; i <= anchor && i < products.Count; i++)
            {
                products[i].IsSelected = true;
            }
        }
        finally
        {
            _suppressDySnapshot = false;
        }
        UpdateDySelectionLabel();
        SaveDouyinProductListSnapshot();
    }
}
