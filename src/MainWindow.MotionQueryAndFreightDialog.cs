/*
 * Fills two parts of the main window. One handler pulls product lists from every selected shop,
 * one shop after another, and shows them grouped by shop with a combined progress bar. The other
 * builds a dialog in code for choosing a shop's normal freight template and its optional
 * restricted-region template. On save it writes both choices back onto the shop object and
 * persists the configuration. The product handler shares tracking and refresh helpers with the
 * rest of the window. The dialog relies on the caller to act on its boolean result.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using KuaishouUploader.Models;
using KuaishouUploader.Services;
using KuaishouUploader.Views;
using Microsoft.Win32;
using ModernWpf.Controls;
using MessageBox = System.Windows.MessageBox;

namespace KuaishouUploader;

public partial class MainWindow : Window
{
    private async void QueryMotionProductsBtn_Click(object sender, RoutedEventArgs e)
    {
        var shops = _accountService.GetSelectedShops();
        if (shops.Count == 0)
        {
            MessageBox.Show("请先在左侧选择店铺", "拉取商品", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // If the text is not a whole number, the fetch limit falls back to 100 per shop. A parsed
        // zero or negative value is passed on unchanged.
        if (!int.TryParse(MotionProductMaxFetchBox.Text, out var maxFetchCount))
        {
            maxFetchCount = 100;
        }

        // With no selected item, or an item without a Tag, the filter defaults to "ON_SALE".
        var statusFilter = ((ComboBoxItem)MotionProductStatusBox.SelectedItem)?.Tag?.ToString() ?? "ON_SALE";
        MotionStatusText.Text = $"正在拉取 {shops.Count} 个店铺的商品...";
        MotionProgressBar.Value = 0;
        QueryMotionProductsBtn.IsEnabled = false;
        var groups = new List<MotionSalesShopGroup>();
        var completed = 0;
        var totalProducts = 0;

        try
        {
            foreach (var shop in shops)
            {
                var options = new KuaishouProductQueryOptions
                {
                    StatusFilter = statusFilter,
                    Keyword = MotionProductSearchBox.Text.Trim(),
                    MaxFetchCount = maxFetchCount,
                    IncludeImages = false
                };
                // The lambda reads the outer `completed` variable, so progress reports use the
                // number of shops finished so far. For example, with 4 shops, 1 finished and the
                // current shop at 50 of 100 items, the bar shows 25 + 50/4 = 37.5.
                var progress = new Progress<KuaishouProductQueryProgress>(p =>
                {
                    MotionStatusText.Text = $"[{p.ShopName}] 已加载 {p.Loaded}/{p.Total} 个商品";
                    var shopPercent = p.Total > 0 ? p.Loaded * 100d / p.Total : 0d;
                    var overallPercent = shops.Count > 0 ? completed * 100d / shops.Count + shopPercent / shops.Count : 0d;
                    MotionProgressBar.Value = Math.Min(overallPercent, 100d);
                });

                // Shops are queried strictly in order, each awaited before the next starts. Any
                // exception ends the whole loop.
                var (products, _, _) = await _productManageService.QueryProductsAsync(shop, options, progress, CancellationToken.None);
                // A shop that returns no products adds no group, but it still counts toward
                // `completed` and the progress bar.
                if (products.Count > 0)
                {
                    foreach (var product in products)
                    {
                        // Each product is registered for selection tracking before its state is
                        // refreshed, so the selected count updated after the loop includes it.
                        TrackMotionProductSelection(product);
                        RefreshMotionProductState(product);
                    }

                    groups.Add(new MotionSalesShopGroup
                    {
                        ShopName = shop.ShopName,
                        Summary = $"{products.Count} 个商品",
                        Products = products
                    });
                    totalProducts += products.Count;
                }

                completed++;
                MotionProgressBar.Value = completed * 100d / shops.Count;
            }

            // The list is bound only after every shop succeeds. If one shop fails, groups already
            // fetched from earlier shops are not shown.
            MotionProductListView.ItemsSource = groups;
            MotionStatusText.Text = $"拉取完成: 共 {totalProducts} 个商品，来自 {groups.Count} 个店铺";
            _logService.Info($"动销模块拉取商品: {totalProducts} 个，店铺 {groups.Count} 个");
            UpdateMotionSelectedCount();
        }
        catch (Exception ex)
        {
            MotionStatusText.Text = "拉取失败: " + ex.Message;
            _logService.Error("动销拉取商品失败: " + ex.Message);
        }
        finally
        {
            // The button is re-enabled on both success and failure, so another pull can start.
            QueryMotionProductsBtn.IsEnabled = true;
        }
    }

    /// <summary>
    /// Returns false only when the user clicks the "auto create template" button. Save, cancel,
    /// closing the dialog and a save with no template chosen all return true. The shop's freight
    /// fields and the saved config change only on a save that resolves a template.
    /// </summary>
    private async Task<bool> ShowFreightTemplateDialogAsync(DouyinShop shop, string? fetchError, List<DyTemplateOption> templates)
    {
        var dialog = new ContentDialog
        {
            Title = $"配置运费模板 - {shop.DisplayText}",
            PrimaryButtonText = "保存",
            SecondaryButtonText = "自动创建模板",
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Primary
        };

        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = $"店铺：{shop.ShopName}",
            FontWeight = FontWeights.Bold
        });
        panel.Children.Add(new TextBlock
        {
            Text = "上货时会把这里选的模板写进建品参数（costTemplateId）。\n"
                + "⚠ 不配置不允许上货：脚本留空会按「全国包邮」发布，新疆/西藏发货会亏运费。",
            Foreground = Brushes.Gray,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 10)
        });
        // When the template list could not be fetched, the dialog explains the error. The user can
        // still type an ID by hand in the text box.
        if (fetchError != null)
        {
            panel.Children.Add(new TextBlock
            {
                Text = $"没能自动拉取模板列表：{fetchError}\n可以在抖店后台「物流 · 运费模板」里看到模板 ID，直接填到下面。",
                Foreground = Brushes.OrangeRed,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 8)
            });
        }

        ComboBox? normalCombo = null;
        if (templates.Count > 0)
        {
            panel.Children.Add(new TextBlock { Text = "运费模板:" });
            normalCombo = new ComboBox
            {
                DisplayMemberPath = nameof(DyTemplateOption.DisplayText),
                ItemsSource = templates,
                Margin = new Thickness(0, 4, 0, 0)
            };
            // The preselected template is the shop's saved one if it is listed. Otherwise it is
            // the first non-system template, and otherwise the first template of any kind.
            var current = templates.FirstOrDefault(t => t.Id == shop.FreightTemplateId)
                          ?? templates.FirstOrDefault(t => !t.IsSystem)
                          ?? templates.FirstOrDefault();
            normalCombo.SelectedItem = current;
            panel.Children.Add(normalCombo);
        }

        ComboBox? limitCombo = null;
        if (templates.Count > 0)
        {
            panel.Children.Add(new TextBlock
            {
                Text = "不能发海南的商品用（可选）:",
                Margin = new Thickness(0, 10, 0, 0)
            });
            limitCombo = new ComboBox
            {
                DisplayMemberPath = nameof(DyTemplateOption.DisplayText),
                ItemsSource = templates,
                Margin = new Thickness(0, 4, 0, 0)
            };
            var currentLimit = templates.FirstOrDefault(t => t.Id == shop.FreightLimitTemplateId);
            // A saved limit template that is missing from the fetched list is added as an extra
            // entry so it still shows as selected. The list is copied, so the shared `templates`
            // list keeps its original items.
            if (currentLimit == null && !string.IsNullOrWhiteSpace(shop.FreightLimitTemplateId))
            {
                currentLimit = new DyTemplateOption
                {
                    Id = shop.FreightLimitTemplateId,
                    Name = shop.FreightLimitTemplateName
                };
                limitCombo.ItemsSource = new List<DyTemplateOption>(templates) { currentLimit };
            }
            limitCombo.SelectedItem = currentLimit;
            panel.Children.Add(limitCombo);
            panel.Children.Add(new TextBlock
            {
                Text = "上货时商品**类目**命中「香水香薰/清洁养护/玻璃水机油/漆料胶粘/电池易燃」等不能发海南"
                     + "类目的，自动改绑这个模板；该模板需要自带「限售地区」规则。不选 = 全店都用上面的普通模板。",
                Foreground = Brushes.Gray,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 0)
            });
        }

        // Without fetched templates neither dropdown exists, and the text box is the only way to
        // set a template.
        panel.Children.Add(new TextBlock
        {
            Text = templates.Count > 0
                ? "或手动指定模板 ID（填了就以这里为准；留空＝用上面选中的模板）:"
                : "运费模板 ID（例如 917175650）:",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 10, 0, 0)
        });
        // The saved ID is pre-filled only when the list can't show it: this box wins over the
        // dropdown, so a pre-filled listed ID would silently undo a new choice there.
        var input = new TextBox
        {
            Text = templates.Any(t => t.Id == shop.FreightTemplateId) ? "" : shop.FreightTemplateId,
            Margin = new Thickness(0, 4, 0, 0)
        };
        panel.Children.Add(input);

        panel.Children.Add(new TextBlock
        {
            Text = "模板规则（哪些省份加价、续件多少钱）请到抖店后台「物流 · 运费模板」里改；"
                 + "这里只负责上货时绑哪一个。\n"
                 + "后台还没有合适的模板 → 点下面「自动创建模板」，按「全国包邮 + 新疆西藏首件 20 续件 10」建一个并自动绑定。",
            Foreground = Brushes.Gray,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 10, 0, 0)
        });

        dialog.Content = panel;
        var result = await dialog.ShowAsync();
        // The secondary button skips all validation and saving and only reports the auto-create
        // request to the caller.
        if (result == ContentDialogResult.Secondary)
        {
            return false;
        }

        if (result != ContentDialogResult.Primary)
        {
            return true;
        }

        // A typed ID wins over the dropdown. If it matches a listed template, that template's name
        // is used; otherwise the name is left empty and later replaced by the ID.
        var manualId = input.Text?.Trim() ?? "";
        DyTemplateOption? normal;
        if (manualId.Length > 0)
        {
            normal = templates.FirstOrDefault(t => t.Id == manualId)
                     ?? new DyTemplateOption { Id = manualId, Name = "" };
        }
        else
        {
            normal = normalCombo?.SelectedItem as DyTemplateOption;
        }

        // Reached when no ID was typed and there is no dropdown, or nothing is selected in it. The
        // warning returns without saving.
        if (normal == null)
        {
            MessageBox.Show("请选择或填写一个运费模板 ID。", "配置运费模板",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return true;
        }

        shop.FreightTemplateId = normal.Id;
        // With an empty name the ID is stored as the name. For example, a typed "917175650" that
        // is not in the list is saved with that same text as its name.
        shop.FreightTemplateName = string.IsNullOrWhiteSpace(normal.Name) ? normal.Id : normal.Name;

        // Choosing a system template, or nothing at all, clears the limit template. When the limit
        // dropdown does not exist, the existing limit fields are left unchanged.
        var limit = limitCombo?.SelectedItem as DyTemplateOption;
        if (limit != null && !limit.IsSystem)
        {
            shop.FreightLimitTemplateId = limit.Id;
            shop.FreightLimitTemplateName = string.IsNullOrWhiteSpace(limit.Name) ? limit.Id : limit.Name;
        }
        else if (limitCombo != null && limit != null && limit.IsSystem)
        {
            shop.FreightLimitTemplateId = "";
            shop.FreightLimitTemplateName = "";
        }
        else if (limitCombo != null && limit == null)
        {
            // ComboBox没选项，手动清掉
            shop.FreightLimitTemplateId = "";
            shop.FreightLimitTemplateName = "";
        }

        // The configuration is saved before the shop list and status bar are refreshed, so the
        // display reflects the values that were stored.
        _jstService.SaveConfig();
        RefreshDyShopList();
        // The limit part of the status message appears only when the shop now has a limit
        // template.
        var limitText = shop.HasFreightLimitTemplate ? $"，限售模板 {shop.FreightLimitTemplateText}" : "";
        DyStatusBarText.Text = $"已配置 {shop.ShopName} 运费模板: {shop.FreightTemplateText}{limitText}";
        _logService.Info($"[抖店] {shop.ShopName} 运费模板更新: {shop.FreightTemplateText}{limitText}");
        return true;
    }
}
