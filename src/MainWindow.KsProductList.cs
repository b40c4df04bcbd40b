/*
 * Handles the main window's manual shop binding dialog and the commands of the Kuaishou product
 * source list: importing, clearing, selecting, previewing and shuffling products. Import parses
 * files or a folder on a background task, asks which source list should receive the result, then
 * dedupes and applies templates off the UI thread before merging. Every command that changes the
 * list ends the same way: it pushes the list back through MainViewModel, refreshes the grid, saves
 * a snapshot and, where the count changes, syncs the source list's count. The range selections use
 * the last clicked row index and raise _inShiftBatch while they set IsSelected.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ModernWpf.Controls;
using KuaishouUploader.Models;
using KuaishouUploader.Services;
using KuaishouUploader.ViewModels;

namespace KuaishouUploader;

public partial class MainWindow
{
    /// <summary>聚水潭账号右键「手动配绑店铺」：弹框手工指定账号下某聚水潭店铺对应的快手店铺。</summary>
    private async Task OpenManualBindDialogAsync(JstAccount account, BoundShop boundShop)
    {
        // With no Kuaishou shops there is nothing to pick, so the dialog is never built.
        if (_accountService.Shops.Count == 0)
        {
            MessageBox.Show("请先添加快手店铺", "提示");
            return;
        }
        // Index 0 is always the "no binding" placeholder, and the shop names follow in
        // _accountService.Shops order.
        var combo = new ComboBox { MinWidth = 320, Margin = new Thickness(0, 8, 0, 0) };
        combo.Items.Add("(不配绑)");
        foreach (var s in _accountService.Shops)
            combo.Items.Add(s.ShopName);
        combo.SelectedIndex = 0;
        if (!string.IsNullOrWhiteSpace(boundShop.KuaishouShopName))
        {
            // The current binding is matched by exact shop name. If that name is no longer in the
            // shop list, the selection stays on the placeholder.
            int idx = combo.Items.IndexOf(boundShop.KuaishouShopName);
            if (idx >= 0)
                combo.SelectedIndex = idx;
        }

        var body = new StackPanel();
        body.Children.Add(new TextBlock
        {
            Text = $"聚水潭店铺：{boundShop.ShopName}（{boundShop.ShopId}）",
            FontWeight = FontWeights.SemiBold
        });
        body.Children.Add(new TextBlock
        {
            Text = "快手店铺的授权名可能与后台店名不一致，自动匹配不上时请在此手工指定对应的快手店铺。",
            Foreground = Brushes.Gray,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 360,
            Margin = new Thickness(0, 4, 0, 0)
        });
        body.Children.Add(combo);

        var dialog = new ContentDialog
        {
            Title = "手动配绑店铺",
            Content = body,
            PrimaryButtonText = "保存",
            SecondaryButtonText = "解除配绑",
            CloseButtonText = "取消"
        };
        var result = await dialog.ShowAsync();
        // The Close button and a dismissed dialog both return None, which leaves the binding
        // untouched and skips the refreshes.
        if (result != ContentDialogResult.Primary && result != ContentDialogResult.Secondary)
            return;

        // Two actions unbind: the "unbind" button, and saving while the placeholder is selected.
        // Saving with the placeholder therefore removes an existing binding rather than keeping
        // it.
        if (result == ContentDialogResult.Secondary ||
            (combo.SelectedItem as string ?? "(不配绑)") == "(不配绑)")
        {
            _jstService.UnbindShop(boundShop);
            StatusBarText.Text = "已解除 " + boundShop.ShopName + " 的配绑";
            _logService.Info("手动配绑: 已解除 聚水潭店铺=" + boundShop.ShopName);
        }
        else
        {
            string selected = (string)combo.SelectedItem;
            _jstService.BindShop(account, boundShop, selected);
            StatusBarText.Text = "已将 " + boundShop.ShopName + " 配绑到 " + selected;
            _logService.Info("手动配绑: 聚水潭店铺=" + boundShop.ShopName + " → 快手店铺=" + selected);
        }
        // Both views are refreshed because a binding shows up in the account list and in the shop
        // tree.
        RefreshJstAccountList();
        RefreshShopTree();
    }

    // ---- 商品 ----
    private async void ImportProducts_Click(object sender, RoutedEventArgs e)
    {
        // 点导入 → 先选类型：文件 or 文件夹
        var typeDialog = new ContentDialog
        {
            Title = "选择导入方式",
            Content = "请选择商品货源导入方式。",
            PrimaryButtonText = "选择文件",
            SecondaryButtonText = "选择文件夹",
            CloseButtonText = "取消"
        };
        var typeResult = await typeDialog.ShowAsync();
        // Only Cancel returns None. Primary means pick files and Secondary means pick a folder.
        if (typeResult == ContentDialogResult.None) return;

        StatusBarText.Text = "正在导入商品...";
        // The bar stays indeterminate until the parser reports a positive total.
        UploadProgressBar.IsIndeterminate = true;

        // The Progress is created here on the UI thread, so its callback runs on that thread even
        // though the parser reports from Task.Run. The callback can therefore touch controls
        // directly.
        var progress = new Progress<(int done, int total)>(p =>
        {
            if (p.total > 0)
            {
                UploadProgressBar.IsIndeterminate = false;
                UploadProgressBar.Maximum = p.total;
                UploadProgressBar.Value = p.done;
                ProgressText.Text = $"解析中 {p.done}/{p.total}";
            }
        });

        // The early returns inside this try still pass through finally, so a cancelled import also
        // resets the progress bar and text.
        try
        {
            List<Product> products;
            string importHint = null;
            if (typeResult == ContentDialogResult.Primary)
            {
                // 选择文件
                var dialog = new Microsoft.Win32.OpenFileDialog
                {
                    Title = "选择商品货源文件，可多选",
                    Filter = "商品货源文件 (*.json;*.txt)|*.json;*.txt|所有文件 (*.*)|*.*",
                    Multiselect = true
                };
                if (dialog.ShowDialog() != true)
                {
                    StatusBarText.Text = "已取消导入";
                    return;
                }
                StatusBarText.Text = $"正在导入文件商品（{dialog.FileNames.Length} 个文件）...";
                _logService.Info($"开始导入商品文件: {dialog.FileNames.Length} 个文件");
                // The folder name of the first chosen file becomes the suggested name for a new
                // source list.
                importHint = FolderNameOf(dialog.FileNames.FirstOrDefault());
                products = await Task.Run(() => _productParser.ImportFromFilesAsync(dialog.FileNames.ToList(), progress));
            }
            else
            {
                // 选择文件夹
                var dialog = new System.Windows.Forms.FolderBrowserDialog
                {
                    Description = "选择商品货源文件夹"
                };
                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                {
                    StatusBarText.Text = "已取消导入";
                    return;
                }
                StatusBarText.Text = "正在导入文件夹商品，请选择目录...";
                _logService.Info("开始导入商品文件夹: " + dialog.SelectedPath);
                importHint = FolderNameOf(dialog.SelectedPath);
                products = await Task.Run(() => _productParser.ImportFromDirectoryAsync(dialog.SelectedPath, progress));
            }

            // 选择导入到哪个货源列表：新建(可命名)或已有列表
            var (target, listName) = await AskImportTargetAsync(
                SourcePlatform.Kuaishou, products.Count, importHint);
            // A cancel here comes after parsing, so the parsed products are simply discarded.
            if (target == ImportTarget.Cancel)
            {
                StatusBarText.Text = "已取消导入";
                _logService.Info("已取消导入（未选择货源列表）");
                return;
            }
            // The new list is created and switched to before the existing products are read below.
            // The merge then starts from the new list's contents, not the previous list's.
            if (target == ImportTarget.NewList)
            {
                var created = SourceLibraryService.Create(SourcePlatform.Kuaishou, listName);
                await SwitchSourceListAsync(SourcePlatform.Kuaishou, created.Id);
                _logService.Info($"新建货源列表「{created.Name}」并切换过去，准备导入 {products.Count} 个商品");
            }

            // This is the count before dedupe, used in the status text when items were skipped.
            int originalCount = products.Count;

            bool autoDedup = _settingsService.Settings.AutoDedupOnImport;
            string dedupeMode = _settingsService.Settings.DedupeMode;

            // 带入当前已选的快手店铺，导入时即自动应用店铺模板与货号前缀
            var selectedShopNames = _accountService.GetSelectedShops().Select(s => s.ShopName).ToList();

            // A copy is taken so the background task can append to it without touching the bound
            // collection.
            var existing = MainViewModel.Instance.Products.ToList();
            int skipped = 0;

            // The products variable is reassigned inside the lambda. The later code sees the
            // filtered list because the awaited task has finished by then.
            await Task.Run(() =>
            {
                if (autoDedup)
                {
                    // This filters against the current products using the configured mode, and the
                    // skipped count comes back through the out parameter. Without auto dedupe,
                    // skipped stays 0 and duplicates are removed only within the new batch.
                    products = ProductDedupService.Filter(existing, products, out skipped, dedupeMode);
                }
                else
                {
                    products = ProductDedupService.NormalizeAndDedupe(products);
                }
                if (selectedShopNames.Count > 0)
                {
                    TemplateService.ApplyToProducts(products, selectedShopNames);
                    int prefixed = 0;
                    foreach (var p in products)
                    {
                        // Only products with a non-empty ArticleNo after the template is applied
                        // are counted. For example, 8 of 10 is logged as "8/10".
                        if (!string.IsNullOrEmpty(p.ArticleNo)) prefixed++;
                    }
                    _logService.Info($"已按{selectedShopNames.Count}个店铺应用货号前缀: {prefixed}/{products.Count} 个商品");
                }
                existing.AddRange(products);
            });

            if (skipped > 0)
            {
                _logService.Info($"去重过滤: 跳过 {skipped} 个已上传商品");
                StatusBarText.Text = $"已导入 {originalCount} 个商品，去重跳过 {skipped} 个";
            }

            // The merged list replaces the whole view model collection, then the grid, snapshot
            // and source list count are updated in that order.
            MainViewModel.Instance.SetProducts(existing);
            RefreshProductGrid();
            SaveProductListSnapshot(true);
            SyncSourceListCount(SourcePlatform.Kuaishou);
            RefreshSourceListUi(SourcePlatform.Kuaishou);

            // 自检: 输出前3个商品的解析结果
            for (int i = 0; i < Math.Min(3, products.Count); i++)
            {
                var p = products[i];
                _logService.Info($"商品[{i}]: 标题=' {p.Title} ' 价格={p.Price} 货源ID={p.SourceId} 货号={p.ArticleNo}");
            }

            StatusBarText.Text = $"已导入本次商品 {products.Count} 个，当前共 {existing.Count} 个";
            _logService.Success($"商品导入完成: 本次 {products.Count} 个，当前 {existing.Count} 个商品");
        }
        catch (Exception ex)
        {
            StatusBarText.Text = "导入失败";
            _logService.Error("商品导入失败: " + ex.Message);
            // Any failure in parsing, list creation, dedupe or saving ends up here. Products
            // already merged before the failure are not rolled back.
            MessageBox.Show("导入失败: " + ex.Message, "导入货源", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            UploadProgressBar.IsIndeterminate = false;
            ProgressText.Text = "";
        }
    }

    private void ClearProducts_Click(object sender, RoutedEventArgs e)
    {
        // The in-memory collection and the persisted list are both cleared only after a Yes
        // answer.
        if (MessageBox.Show("确认清空商品列表?", "确认", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
        {
            MainViewModel.Instance.Products.Clear();
            _settingsService.ClearProductList();
            RefreshProductGrid();
            SyncSourceListCount(SourcePlatform.Kuaishou);
            RefreshSourceListUi(SourcePlatform.Kuaishou);
        }
    }

    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        MainViewModel.Instance.SelectAll();
        UpdateSelectionLabel();
        SaveProductListSnapshot(false);
    }

    /// <summary>全选列表中最近一次点击的行及以上的所有行。</summary>
    private void ProductSelectUp_Click(object sender, RoutedEventArgs e)
    {
        var list = MainViewModel.Instance.Products;
        // The click index is nullable and can be stale after the list shrinks. The pattern rejects
        // null, negative or out-of-range values before indexing.
        if (_lastClickedProductRow is not { } row || row < 0 || row >= list.Count)
        {
            MessageBox.Show("请先点击（或勾选）一行商品，再执行向上全选。", "货源列表", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The flag is reset in finally so an exception inside the loop cannot leave it set. The
        // loop covers indices 0 through row inclusive, so row 2 selects rows 0, 1 and 2.
        _inShiftBatch = true;
        try
        {
            for (int i = 0; i <= row; i++)
                list[i].IsSelected = true;
        }
        finally
        {
            _inShiftBatch = false;
        }
        UpdateSelectionLabel();
        SaveProductListSnapshot(false);
    }

    /// <summary>全选列表中最近一次点击的行及以下的所有行。</summary>
    private void ProductSelectDown_Click(object sender, RoutedEventArgs e)
    {
        var list = MainViewModel.Instance.Products;
        if (_lastClickedProductRow is not { } row || row < 0 || row >= list.Count)
        {
            MessageBox.Show("请先点击（或勾选）一行商品，再执行向下全选。", "货源列表", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        _inShiftBatch = true;
        try
        {
            // Row 2 in a list of 5 selects indices 2, 3 and 4. This selects only and never clears
            // rows outside the range.
            for (int i = row; i < list.Count; i++)
                list[i].IsSelected = true;
        }
        finally
        {
            _inShiftBatch = false;
        }
        UpdateSelectionLabel();
        SaveProductListSnapshot(false);
    }

    private void InvertSelect_Click(object sender, RoutedEventArgs e)
    {
        MainViewModel.Instance.InvertSelection();
        UpdateSelectionLabel();
        SaveProductListSnapshot(false);
    }

    private void Preview_Click(object sender, RoutedEventArgs e)
    {
        // Only an absolute http or https URL from the grid's current item is opened. Other
        // schemes, relative paths and an empty URL do nothing.
        if (ProductGrid.SelectedItem is Product p && !string.IsNullOrEmpty(p.MainImageUrl)
            && Uri.TryCreate(p.MainImageUrl.Trim(), UriKind.Absolute, out var imageUri)
            && (imageUri.Scheme == Uri.UriSchemeHttp || imageUri.Scheme == Uri.UriSchemeHttps))
        {
            // UseShellExecute hands the URL to the shell, which opens it in the default browser.
            Process.Start(new ProcessStartInfo(imageUri.AbsoluteUri) { UseShellExecute = true });
        }
    }

    private void Shuffle_Click(object sender, RoutedEventArgs e)
    {
        var products = MainViewModel.Instance.Products.ToList();
        var rand = new Random();
        // This is a Fisher–Yates shuffle. Next(i + 1) returns a value from 0 to i inclusive, so an
        // element may stay where it is and every ordering is equally likely.
        for (int i = products.Count - 1; i > 0; i--)
        {
            int j = rand.Next(i + 1);
            (products[i], products[j]) = (products[j], products[i]);
        }
        // RowIndex is renumbered from 1 to match the new order.
        for (int i = 0; i < products.Count; i++)
            products[i].RowIndex = i + 1;

        MainViewModel.Instance.SetProducts(products);
        RefreshProductGrid();
        // The snapshot is saved with true, the same argument import uses after changing the
        // product set.
        SaveProductListSnapshot(true);
        StatusBarText.Text = "商品顺序已打乱";
    }
}
