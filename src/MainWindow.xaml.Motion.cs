/*
 * Drives the motion-sales product list in the main window: select-all, invert, clear and
 * shift-click range selection, a selected-count label, a progress display, and loading the
 * in-stock SKUs of one product into a combo box. Each list operation rereads the groups bound to
 * MotionProductListView and flattens their products in display order, so indices and counts match
 * what is bound at that moment. Shift-click ranges start from the index stored by an earlier plain
 * click in _lastClickedMotionProductIndex.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using KuaishouUploader.Models;
using KuaishouUploader.Services;

namespace KuaishouUploader
{
    public partial class MainWindow
    {
        private void SelectAllMotionProducts_Click(object sender, RoutedEventArgs e)
        {
            var groups = GetDisplayedMotionProductGroups();
            // With nothing bound the count label is left as it is, unlike the clear handler, which
            // refreshes it even when the list is empty.
            if (groups.Count == 0)
                return;

            foreach (var product in groups.SelectMany(group => group.Products))
                product.IsSelected = true;

            UpdateMotionSelectedCount();
        }

        private void InvertMotionProducts_Click(object sender, RoutedEventArgs e)
        {
            var groups = GetDisplayedMotionProductGroups();
            if (groups.Count == 0)
                return;

            foreach (var product in groups.SelectMany(group => group.Products))
                product.IsSelected = !product.IsSelected;

            UpdateMotionSelectedCount();
        }

        private void ClearMotionProducts_Click(object sender, RoutedEventArgs e)
        {
            foreach (var product in GetDisplayedMotionProductGroups().SelectMany(group => group.Products))
                product.IsSelected = false;

            UpdateMotionSelectedCount();
        }

        private void MotionProductSelect_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Only elements whose DataContext is a product item take part in range selection.
            if (sender is not FrameworkElement { DataContext: KuaishouProductItem product })
                return;

            var displayedProducts = GetDisplayedMotionProductGroups()
                .SelectMany(group => group.Products)
                .ToList();

            var currentIndex = displayedProducts.IndexOf(product);
            // A product that is not in the flattened displayed list gives -1 and is ignored.
            if (currentIndex < 0)
                return;

            var shiftPressed = System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftShift)
                || System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.RightShift);

            if (!shiftPressed)
            {
                // A plain click only records the range anchor and leaves the event unhandled, so
                // the control toggles the product as usual.
                _lastClickedMotionProductIndex = currentIndex;
                return;
            }

            // Without an anchor, a shift-click falls through and acts like a plain click. The
            // batch flag stops a nested call from starting a second range while one is being
            // applied.
            if (_lastClickedMotionProductIndex == null || _inMotionProductShiftBatch)
                return;

            _inMotionProductShiftBatch = true;
            try
            {
                var start = Math.Min(_lastClickedMotionProductIndex.Value, currentIndex);
                var end = Math.Max(_lastClickedMotionProductIndex.Value, currentIndex);
                // The whole range gets the opposite of the clicked product's current state. For
                // example, with the anchor at 2 and an unselected product clicked at 5, products 2
                // to 5 become selected and the status reads "Shift selected 4 products".
                var targetValue = !product.IsSelected;

                // The bound check keeps the loop inside the list when a stored anchor lies beyond
                // the current product count.
                for (var index = start; index <= end && index < displayedProducts.Count; index++)
                    displayedProducts[index].IsSelected = targetValue;

                UpdateMotionSelectedCount();
                MotionStatusText.Text = $"Shift selected {end - start + 1} products";
            }
            finally
            {
                _inMotionProductShiftBatch = false;
            }

            // Marking the event handled keeps the control from toggling the clicked product again.
            // The anchor is not moved by a shift-click.
            e.Handled = true;
        }

        private List<MotionSalesShopGroup> GetDisplayedMotionProductGroups()
        {
            // A null or differently typed ItemsSource yields an empty list rather than null.
            return (MotionProductListView.ItemsSource as IEnumerable<MotionSalesShopGroup>)?.ToList() ??
                   new List<MotionSalesShopGroup>();
        }

        private void UpdateMotionSelectedCount()
        {
            var products = GetDisplayedMotionProductGroups().SelectMany(group => group.Products);
            var count = products.Count(p => p.IsSelected);
            MotionSelectedCountText.Text = $"(已选 {count} 个)";
        }

        private void TrackMotionProductSelection(KuaishouProductItem product)
        {
            // Removing before adding leaves exactly one handler attached, even when the same
            // product is tracked more than once.
            product.PropertyChanged -= MotionProduct_PropertyChanged;
            product.PropertyChanged += MotionProduct_PropertyChanged;
        }

        private void MotionProduct_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(KuaishouProductItem.IsSelected))
                UpdateMotionSelectedCount();
        }

        private void RefreshMotionProgress(int completed, int total)
        {
            // A total of zero or less shows the idle texts and avoids dividing by zero.
            if (total <= 0)
            {
                MotionTaskProgressBar.Value = 0;
                MotionTaskProgressText.Text = "0%";
                MotionProgressStageText.Text = "等待开始动销";
                MotionProgressCurrentText.Text = "请选择商品后开始执行";
                return;
            }

            // With 3 of 8 done, the percent is 37.5 and is shown as "38% · 3/8". The clamp and the
            // Math.Max below keep the display in range when completed exceeds total.
            var percent = Math.Clamp(completed * 100.0 / total, 0, 100);
            MotionTaskProgressBar.Value = percent;
            MotionTaskProgressText.Text = $"{percent:0}% · {completed}/{total}";
            MotionProgressStageText.Text = completed >= total ? "动销任务已完成" : "动销任务执行中";
            MotionProgressCurrentText.Text = $"已完成 {completed} 个商品，剩余 {Math.Max(0, total - completed)} 个";
        }

        private async void LoadMotionSkus_Click(object sender, RoutedEventArgs e)
        {
            var selected = GetDisplayedMotionProductGroups()
                .SelectMany(group => group.Products)
                .Where(p => p.IsSelected)
                .ToList();

            if (selected.Count == 0)
            {
                MessageBox.Show("请先在商品列表中勾选要动销的商品", "加载SKU", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Only the first selected product is used. Its shop is matched by name among the shops
            // selected in the account service.
            var shop = _accountService.GetSelectedShops().FirstOrDefault(s => s.ShopName == selected[0].ShopName);
            if (shop == null || !File.Exists(shop.CookieFilePath))
            {
                MessageBox.Show("未找到商品所属店铺的Cookie，请先在左侧选择店铺", "加载SKU", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var product = selected[0];
            MotionStatusText.Text = $"正在加载商品 {product.ItemId} 的SKU列表...";

            var skus = await _motionService.GetSkuListAsync(shop.CookieFilePath, product.ItemId);
            // The combo box is emptied before the result is checked, so a failed or empty load
            // leaves no stale SKUs.
            MotionSkuSelectorBox.Items.Clear();

            if (skus.Count == 0)
            {
                MotionStatusText.Text = $"未获取到SKU（请确认商品ID {product.ItemId} 有效）";
                return;
            }

            // SKUs are kept only if they have stock above zero and a non-blank id.
            var availableSkus = skus
                .Where(sku => sku.Stock > 0 && !string.IsNullOrWhiteSpace(sku.SkuId))
                .ToList();

            if (availableSkus.Count == 0)
            {
                MotionStatusText.Text = $"商品 {product.ItemId} 当前没有库存大于 0 的可用 SKU";
                MessageBox.Show("该商品所有规格当前均无库存，无法进行动销。", "加载SKU", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            foreach (var sku in availableSkus)
            {
                var item = new System.Windows.Controls.ComboBoxItem
                {
                    Content = $"{sku.SkuName}  ¥{sku.CurrentPrice:0.00}  库存{sku.Stock}",
                    Tag = sku.SkuId,
                };
                MotionSkuSelectorBox.Items.Add(item);
            }

            MotionSkuSelectorBox.SelectedIndex = 0;
            // The hidden count is the total minus the available SKUs; for example, 5 SKUs with 2
            // in stock reports 3 hidden.
            MotionStatusText.Text = $"已加载 {availableSkus.Count} 个有库存 SKU（已隐藏 {skus.Count - availableSkus.Count} 个缺货规格），请选择目标SKU";
            _logService.Info($"商品 {product.ItemId} 加载 {skus.Count} 个SKU，可用 {availableSkus.Count} 个");
        }
    }
}
