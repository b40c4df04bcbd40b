/*
 * Manages two features of the main window: the markup groups for Douyin shops and the per-platform
 * product source lists. Each group edit goes to DouyinShopGroupService first. Only when that call
 * succeeds are the shops in _jstService.Accounts changed to match, after which the config is saved
 * and the shop list redrawn. A source-list switch writes the in-memory products to the current
 * file and records that list's count. It then marks the new list active, loads its file and
 * rebuilds that platform's selector. Deleting a list first switches to the "default" list, and
 * changing the active file always follows the flush.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using KuaishouUploader.Models;
using KuaishouUploader.Services;
using KuaishouUploader.ViewModels;
using KuaishouUploader.Views;
using ModernWpf;
using Newtonsoft.Json;
using Clipboard = System.Windows.Clipboard;
using ProgressBar = System.Windows.Controls.ProgressBar;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;

namespace KuaishouUploader
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Empty or whitespace names map to the default group. The dialog opens with the group's
        /// saved record if there is one, otherwise with the first member shop's values. An empty
        /// group with no record opens at x1.5, +6 and no discount.
        /// </summary>
        private async Task OpenDyGroupPriceDialogAsync(string? groupName)
        {
            var target = string.IsNullOrWhiteSpace(groupName) ? DouyinShopGroupService.DefaultGroupName : groupName.Trim();
            var saved = DouyinShopGroupService.TryGetSaved(target);
            var members = _jstService.Accounts
                .SelectMany(a => a.DouyinShops)
                .Where(s => SameDyGroup(s.GroupName, target))
                .ToList();
            // The fallback only seeds the dialog, and nothing is stored until the user saves. For
            // example, a group whose first shop has PriceMultiply 2 and no saved record opens at
            // x2.
            var preset = saved ?? new DouyinShopGroup
            {
                GroupName = target,
                PriceMultiply = members.FirstOrDefault()?.PriceMultiply ?? 1.5m,
                PriceAdd = members.FirstOrDefault()?.PriceAdd ?? 6m,
                PriceDiscount = members.FirstOrDefault()?.PriceDiscount ?? 1.0m,
            };
            var result = await PromptDyGroupAsync($"设置分组加价 - {target}", target, preset.PriceMultiply, preset.PriceAdd, preset.PriceDiscount,
                $"该分组当前 {members.Count} 个店铺，保存后组内所有店铺的加价都会改成这一套。");
            // A null result means the user cancelled or left the name blank, so nothing changes.
            // The stored record and the shops always use target, not the name typed in the dialog.
            if (result is not { } r) return;

            try { DouyinShopGroupService.SetPrice(target, r.multiply, r.add, r.discount); }
            catch (Exception ex)
            {
                // The groups file could not be read or written: nothing was stored, so no shop changes.
                MessageBox.Show("保存分组加价失败：" + ex.Message, "设置分组加价", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Shops are changed only after SetPrice succeeded, so the group record and its member
            // shops don't disagree when the groups file fails.
            var changed = ApplyDyGroupPrice(target, r.multiply, r.add, r.discount);
            _jstService.SaveConfig();
            RefreshDyShopList();
            DyStatusBarText.Text = $"分组「{target}」加价已设为 {DouyinShopGroupService.FormatPrice(r.multiply, r.add, r.discount)}，已更新 {changed} 个店铺";
            RefreshDyPriceSummary();
            // The discount text is added to the log only when there is a real discount, that is a
            // value below 1.
            _logService.Info($"[抖店] 分组「{target}」加价 x{r.multiply:F2} +{r.add:F0}"
                + (r.discount < 1 ? $" · {DouyinShopGroupService.ZheText(r.discount)}" : "")
                + $"，更新 {changed} 个店铺");
        }

        /// <summary>
        /// Counts as members every shop in every account whose GroupName matches by SameDyGroup,
        /// and overwrites all three price fields on each one. It only changes memory, so the caller
        /// must call SaveConfig. It returns 0 when no shop matches.
        /// </summary>
        private int ApplyDyGroupPrice(string groupName, decimal multiply, decimal add, decimal discount)
        {
            var changed = 0;
            foreach (var acc in _jstService.Accounts)
            {
                foreach (var shop in acc.DouyinShops)
                {
                    if (!SameDyGroup(shop.GroupName, groupName)) continue;
                    shop.PriceMultiply = multiply;
                    shop.PriceAdd = add;
                    shop.PriceDiscount = discount;
                    changed++;
                }
            }
            return changed;
        }

        private void RenameDyShopGroup(string? groupName)
        {
            // A blank name means the default group, and the default group can never be renamed.
            var target = string.IsNullOrWhiteSpace(groupName) ? DouyinShopGroupService.DefaultGroupName : groupName.Trim();
            if (SameDyGroup(target, DouyinShopGroupService.DefaultGroupName))
            {
                MessageBox.Show("「默认分组」不能重命名。", "重命名分组", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var newName = DouyinSimpleInputDialog.Prompt(this, "重命名抖店店铺分组", "新的分组名：", target);
            // Null means the input dialog was cancelled. A blank name or one equal to the old
            // name, compared by SameDyGroup, is a no-op with no message.
            if (newName == null) return;
            newName = newName.Trim();
            if (string.IsNullOrWhiteSpace(newName) || SameDyGroup(newName, target)) return;

            bool renamed;
            try { renamed = DouyinShopGroupService.Rename(target, newName); }
            catch (Exception ex)
            {
                MessageBox.Show("重命名失败：分组文件读写出错（" + ex.Message + "）", "重命名分组", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // False from Rename means the service refused the name, which the message gives as
            // empty or a duplicate. In that case no shop has been touched yet.
            if (!renamed)
            {
                MessageBox.Show("重命名失败：名字为空或与已有分组重名。", "重命名分组", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Shops are relabelled only after the group file accepted the new name. Their prices
            // are left as they are, because the rename only moves the label.
            foreach (var shop in _jstService.Accounts.SelectMany(a => a.DouyinShops))
            {
                if (SameDyGroup(shop.GroupName, target)) shop.GroupName = newName;
            }

            _jstService.SaveConfig();
            RefreshDyShopList();
            DyStatusBarText.Text = $"分组「{target}」已重命名为「{newName}」";
            _logService.Info($"[抖店] 分组「{target}」→「{newName}」");
        }

        private void DeleteDyShopGroup(string? groupName)
        {
            // The fallback group is resolved before anything is removed, so the confirmation can
            // name where the member shops will go.
            var target = string.IsNullOrWhiteSpace(groupName) ? DouyinShopGroupService.DefaultGroupName : groupName.Trim();
            var fallback = DouyinShopGroupService.ResolveFallbackGroup(target);
            var memberCount = _jstService.Accounts
                .SelectMany(a => a.DouyinShops)
                .Count(s => SameDyGroup(s.GroupName, target));
            // The default group may be deleted only when it is empty. Any other group is always
            // allowed through to confirmation, whatever its member count.
            if (SameDyGroup(target, DouyinShopGroupService.DefaultGroupName) && memberCount > 0)
            {
                MessageBox.Show($"「默认分组」下还有 {memberCount} 个店铺，请先右键店铺把它们移到其他分组再删除。", "删除分组", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var ok = MessageBox.Show(
                $"确认删除分组「{target}」？\n该分组下的 {memberCount} 个店铺会移到「{fallback}」。" +
                $"\n（分组加价记录一并删除，店铺加价保持当前值）",
                "删除分组", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (ok != MessageBoxResult.Yes) return;

            string? error;
            // A groups file that can't be read or written is a failure like the service's own reasons.
            try { error = DouyinShopGroupService.RemoveWithReason(target); }
            catch (Exception ex) { error = "分组文件读写出错（" + ex.Message + "）"; }
            if (error != null)
            {
                MessageBox.Show($"删除失败：{error}", "删除分组", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The fallback's saved price is read after the removal. Moved shops take it when a
            // record exists, and otherwise keep their current prices. A shop at x1.2 moved into a
            // group saved at x1.5 ends up at x1.5.
            var fallbackPrice = DouyinShopGroupService.TryGetSaved(fallback);
            int moved = 0;
            foreach (var shop in _jstService.Accounts.SelectMany(a => a.DouyinShops))
            {
                if (!SameDyGroup(shop.GroupName, target)) continue;
                shop.GroupName = fallback;
                if (fallbackPrice is not null)
                {
                    shop.PriceMultiply = fallbackPrice.PriceMultiply;
                    shop.PriceAdd = fallbackPrice.PriceAdd;
                    shop.PriceDiscount = fallbackPrice.PriceDiscount;
                }
                moved++;
            }

            // Shop moves and price changes exist only in memory until SaveConfig writes them.
            _jstService.SaveConfig();
            RefreshDyShopList();
            DyStatusBarText.Text = $"已删除分组「{target}」，{moved} 个店铺移到「{fallback}」";
            _logService.Info($"[抖店] 删除分组「{target}」，{moved} 个店铺 → {fallback}");
        }

        private void DyShopGroup_RightClick(object sender, MouseButtonEventArgs e)
        {
            // Only an element whose Tag holds a DyShopGroupView gets a menu. Any other sender
            // returns without marking the event handled.
            if (sender is not FrameworkElement { Tag: DyShopGroupView group }) return;
            var menu = new ContextMenu();

            var newItem = new MenuItem { Header = "新建分组…" };
            // The returned tasks of these async handlers are not awaited, so the menu closes while
            // each dialog is still open.
            newItem.Click += (_, _) => CreateDyShopGroupAsync(null);
            menu.Items.Add(newItem);

            var priceItem = new MenuItem { Header = $"设置分组加价（{group.GroupName}）…" };
            priceItem.Click += (_, _) => OpenDyGroupPriceDialogAsync(group.GroupName);
            menu.Items.Add(priceItem);

            var rename = new MenuItem { Header = $"重命名分组（{group.GroupName}）…" };
            rename.Click += (_, _) => RenameDyShopGroup(group.GroupName);
            menu.Items.Add(rename);

            var del = new MenuItem { Header = $"删除分组（{group.GroupName}）" };
            del.Click += (_, _) => DeleteDyShopGroup(group.GroupName);
            menu.Items.Add(del);

            menu.IsOpen = true;
            // Marking the routed event handled stops parent elements from reacting to the same
            // right-click.
            e.Handled = true;
        }

        private void DyShopSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Every keystroke rebuilds the group views, so the shown groups follow the current
            // search text.
            RefreshDyShopGroupViews();
        }

        private void DyShopSelectAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (var shop in _dyShops) shop.IsSelected = true;
            // The summary's shop count and the price preview follow the ticked shops.
            UpdateDySelectionLabel();
            DyStatusBarText.Text = $"已勾选全部 {_dyShops.Count} 个抖店店铺";
        }

        private void DyShopInvert_Click(object sender, RoutedEventArgs e)
        {
            foreach (var shop in _dyShops) shop.IsSelected = !shop.IsSelected;
            // The summary's shop count and the price preview follow the ticked shops.
            UpdateDySelectionLabel();
            // The status bar shows the ticked count after inversion against the total. For
            // example, 3 of 10 ticked before inversion gives "7 / 10".
            DyStatusBarText.Text = $"抖店店铺已反选：{_dyShops.Count(s => s.IsSelected)} / {_dyShops.Count}";
        }

        private void DyShopRefresh_Click(object sender, RoutedEventArgs e)
        {
            RefreshDyShopList();
            // The list is rebuilt first, so both counts come from the refreshed _dyShops.
            DyStatusBarText.Text = $"已刷新抖店店铺：{_dyShops.Count} 个（已登录 {_dyShops.Count(s => s.IsOnline)} 个）";
        }

        private void DyManageGroup_Click(object sender, RoutedEventArgs e)
        {
            CreateDyShopGroupAsync(null);
        }

        /// <summary>
        /// Returns null when the dialog is closed without Save or the name is blank. Otherwise it
        /// returns the trimmed name and the three values, each rounded to two decimals.
        /// </summary>
        private async Task<(string name, decimal multiply, decimal add, decimal discount)?> PromptDyGroupAsync(
            string title, string initialName, decimal multiply, decimal add, decimal discount, string tip)
        {
            var dialog = new ModernWpf.Controls.ContentDialog
            {
                Title = title,
                PrimaryButtonText = "保存",
                CloseButtonText = "取消",
                DefaultButton = ModernWpf.Controls.ContentDialogButton.Primary,
            };
            var panel = new StackPanel { MinWidth = 360 };
            panel.Children.Add(new TextBlock
            {
                Text = tip,
                TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(Color.FromRgb(115, 106, 117)),
                Margin = new Thickness(0, 0, 0, 10)
            });
            panel.Children.Add(new TextBlock { Text = "分组名:" });
            var nameBox = new TextBox { Text = initialName, Margin = new Thickness(0, 4, 0, 8) };
            panel.Children.Add(nameBox);
            panel.Children.Add(new TextBlock { Text = "价格倍数（折后价 = 原价 × 倍数 + 加价）:" });
            // The spin box limits the multiplier to the range 0.1 to 10.
            var multiplyBox = new ModernWpf.Controls.NumberBox
            {
                Minimum = 0.1,
                Maximum = 10,
                Value = (double)multiply,
                SpinButtonPlacementMode = ModernWpf.Controls.NumberBoxSpinButtonPlacementMode.Inline,
                Margin = new Thickness(0, 4, 0, 8),
            };
            panel.Children.Add(multiplyBox);
            panel.Children.Add(new TextBlock { Text = "加价金额（元）:" });
            // The fixed amount may be negative, down to -10000, which lowers the price.
            var addBox = new ModernWpf.Controls.NumberBox
            {
                Minimum = -10000,
                Maximum = 10000,
                Value = (double)add,
                SpinButtonPlacementMode = ModernWpf.Controls.NumberBoxSpinButtonPlacementMode.Inline,
                Margin = new Thickness(0, 4, 0, 8),
            };
            panel.Children.Add(addBox);
            // Worked example: with an original price of 10, multiplier 1.5, addition 6 and
            // discount 0.5, the listed price is (10 × 1.5 + 6) ÷ 0.5 = 42.
            panel.Children.Add(new TextBlock { Text = "折扣（0.5 = 五折，1 = 不打折）：挂牌价 =（原价 × 倍数 + 加价）÷ 折扣" });
            var discountBox = new ModernWpf.Controls.NumberBox
            {
                Minimum = 0.01,
                Maximum = 1,
                Value = (double)(discount <= 0 || discount > 1 ? 1.0m : discount),
                SpinButtonPlacementMode = ModernWpf.Controls.NumberBoxSpinButtonPlacementMode.Inline,
                SmallChange = 0.05,
                Margin = new Thickness(0, 4, 0, 0),
            };
            panel.Children.Add(discountBox);
            dialog.Content = panel;
            var result = await dialog.ShowAsync();
            // Any result other than the primary Save button, including closing the dialog, cancels
            // and returns null.
            if (result != ModernWpf.Controls.ContentDialogResult.Primary) return null;
            var name = (nameBox.Text ?? "").Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                MessageBox.Show("分组名不能为空。", "店铺分组", MessageBoxButton.OK, MessageBoxImage.Information);
                return null;
            }
            // A cleared box reads NaN, which no decimal can hold: it keeps the value it opened with.
            decimal Read(ModernWpf.Controls.NumberBox box, decimal opened) => double.IsNaN(box.Value) ? opened : (decimal)box.Value;
            // Math.Round uses the default banker's rounding, so a typed 1.245 becomes 1.24 and
            // 1.255 becomes 1.26. The discount falls back to the same clamped value the box opened
            // with.
            return (name, Math.Round(Read(multiplyBox, multiply), 2), Math.Round(Read(addBox, add), 2),
                Math.Round(Read(discountBox, discount <= 0 || discount > 1 ? 1.0m : discount), 2));
        }

        /// <summary>
        /// Douyin maps to the Douyin selector, and every other platform maps to the Kuaishou
        /// selector.
        /// </summary>
        private ComboBox? SourceListComboFor(SourcePlatform platform)
            => platform == SourcePlatform.Douyin ? DySourceListCombo : SourceListCombo;

        /// <summary>把持久化设置里的当前商品文件对齐到各平台当前货源列表。</summary>
        private void ApplyActiveSourceListFiles()
        {
            // Each platform's active list id is resolved to its file, and that file becomes the
            // stored products path. The Douyin path is stored separately, so the two platforms
            // never share a file.
            _settingsService.SetActiveProductsFile(SourceLibraryService.FileOf(
                SourcePlatform.Kuaishou,
                SourceLibraryService.ActiveId(SourcePlatform.Kuaishou)));
            _settingsService.SetActiveDouyinProductsFile(SourceLibraryService.FileOf(
                SourcePlatform.Douyin,
                SourceLibraryService.ActiveId(SourcePlatform.Douyin)));
        }

        /// <summary>从路径里提取文件夹名。</summary>
        private static string? FolderNameOf(string? path)
        {
            // If the path is an existing directory, its own name is returned. Otherwise the name
            // of its parent directory is returned, so a file "D:\goods\a.json" gives "goods". A
            // blank path, a path with no parent, or any exception gives null.
            if (string.IsNullOrWhiteSpace(path)) return null;
            try
            {
                var dir = Directory.Exists(path) ? path : Path.GetDirectoryName(path);
                if (string.IsNullOrWhiteSpace(dir)) return null;
                return new DirectoryInfo(dir).Name;
            }
            catch { return null; }
        }

        private void RefreshSourceListUi(SourcePlatform platform)
        {
            // Returns without doing anything when the platform has no selector.
            var combo = SourceListComboFor(platform);
            if (combo == null) return;
            var activeId = SourceLibraryService.ActiveId(platform);
            var lists = SourceLibraryService.GetLists(platform);
            // The flag is raised while items are cleared, re-added and reselected, so code that
            // reads it can tell these programmatic selection changes from a user's pick. The
            // finally block lowers it even if the rebuild throws.
            _switchingSourceList = true;
            try
            {
                combo.Items.Clear();
                foreach (var l in lists)
                {
                    combo.Items.Add(new ComboBoxItem
                    {
                        // 展示用列表名（不截断）
                        Content = $"{l.Name}（{l.Count}）",
                        Tag = l.Id,
                        ToolTip = $"创建：{l.CreatedAt:yyyy-MM-dd HH:mm}\n更新：{l.UpdatedAt:yyyy-MM-dd HH:mm}\n文件：{SourceLibraryService.FileOf(platform, l.Id)}"
                    });
                }

                // The match is an exact, case-sensitive comparison of Tag ids. If no item carries
                // the active id, the selector is left with no selection.
                foreach (ComboBoxItem item in combo.Items.OfType<ComboBoxItem>())
                {
                    if (string.Equals(item.Tag as string, activeId, StringComparison.Ordinal))
                    {
                        combo.SelectedItem = item;
                        break;
                    }
                }
            }
            finally { _switchingSourceList = false; }
        }

        /// <summary>
        /// Returns null when there is no selector, nothing is selected, or the Tag is not a string.
        /// </summary>
        private string? SelectedSourceListId(SourcePlatform platform)
            => (SourceListComboFor(platform)?.SelectedItem as ComboBoxItem)?.Tag as string;

        /// <summary>
        /// 切换货源商品列表：先把当前内存里的快手/抖店商品列表落盘到旧文件，
        /// 再切换文件路径并加载新列表，最后刷新那个平台的商品网格与货源列表选择器。
        /// </summary>
        private async Task SwitchSourceListAsync(SourcePlatform platform, string listId)
        {
            // Choosing the list that is already active only rebuilds the selector, without saving
            // or reloading.
            if (string.IsNullOrWhiteSpace(listId)) return;
            var oldId = SourceLibraryService.ActiveId(platform);
            if (string.Equals(oldId, listId, StringComparison.Ordinal))
            {
                RefreshSourceListUi(platform);
                return;
            }

            // 1) 当前列表立刻落盘 —— 切走绝不残留未保存状态
            var isDouyin = platform == SourcePlatform.Douyin;
            // Saving happens before the file path changes. If the order were reversed, the current
            // products would be written into the newly chosen list's file.
            if (isDouyin)
            {
                SaveDouyinProductListSnapshot();
                _settingsService.FlushDouyinProductList();
            }
            else
            {
                SaveProductListSnapshot(true);
                _settingsService.FlushProductList();
            }
            var oldCount = isDouyin
                ? MainViewModel.Instance.DouyinProducts.Count
                : MainViewModel.Instance.Products.Count;
            // The old list's count is taken from memory before the new products replace it.
            SourceLibraryService.UpdateCount(platform, oldId, oldCount);

            // 2) 切换 active + 加载新列表
            SourceLibraryService.SetActive(platform, listId);
            var newFile = SourceLibraryService.FileOf(platform, listId);
            List<Product> loaded;
            if (isDouyin)
            {
                _settingsService.SetActiveDouyinProductsFile(newFile);
                loaded = _settingsService.LoadDouyinProductList();
                MainViewModel.Instance.SetDouyinProducts(loaded);
                RefreshDyProductGrid();
                // 新文件归一化后再落盘一次
                SaveDouyinProductListSnapshot();
            }
            else
            {
                _settingsService.SetActiveProductsFile(newFile);
                loaded = _settingsService.LoadProductList();
                MainViewModel.Instance.SetProducts(loaded);
                RefreshProductGrid();
                SaveProductListSnapshot(true);
            }
            // The new list's stored count comes from what was actually loaded, which corrects any
            // stale count in the library.
            SourceLibraryService.UpdateCount(platform, listId, loaded.Count);

            // 3) 刷选择器 + 状态栏反馈
            RefreshSourceListUi(platform);
            var info = SourceLibraryService.GetActive(platform);
            var msg = $"已切换到货源列表「{info.Name}」：{loaded.Count} 个商品";
            if (isDouyin)
            {
                DyStatusBarText.Text = msg;
                _logService.Info("[抖店] " + msg);
            }
            else
            {
                StatusBarText.Text = msg;
                _logService.Info("[快手上货] " + msg);
            }
            // All the work above runs synchronously, so the task this method returns is already
            // complete.
            await Task.CompletedTask;
        }

        private async Task CreateSourceListAsync(SourcePlatform platform, string? suggestedHint = null)
        {
            var isDouyin = platform == SourcePlatform.Douyin;
            // The hint, if any, is passed to SuggestName to build the default name shown in the
            // input box.
            var suggested = SourceLibraryService.SuggestName(platform, suggestedHint);
            var name = DouyinSimpleInputDialog.Prompt(this, "新建货源列表",
                "给新列表起个名字（默认已按时间/来源自动生成，可直接改）：", suggested);
            // Cancelling gives null and stops quietly. A blank name is refused with a message.
            if (name == null) return;
            name = name.Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                MessageBox.Show("列表名不能为空。", "新建货源列表", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Create only registers the list. The switch that follows flushes the current list and
            // makes the new one active and loaded.
            var info = SourceLibraryService.Create(platform, name);
            RefreshSourceListUi(platform);
            await SwitchSourceListAsync(platform, info.Id);
            _logService.Info((isDouyin ? "[抖店] " : "[快手上货] ") + $"新建货源列表「{info.Name}」");
        }

        private void RenameSourceList(SourcePlatform platform)
        {
            // The list acted on is the one selected in that platform's selector. If nothing is
            // selected, or the id is no longer in the library, nothing happens.
            var id = SelectedSourceListId(platform);
            if (string.IsNullOrWhiteSpace(id)) return;
            var info = SourceLibraryService.GetLists(platform).FirstOrDefault(l => l.Id == id);
            if (info == null) return;
            var name = DouyinSimpleInputDialog.Prompt(this, "重命名货源列表",
                "新的列表名：", info.Name);
            if (name == null) return;
            // The name goes to Rename untrimmed, and false is reported as an empty or duplicate
            // name. The log line shows the trimmed form.
            if (!SourceLibraryService.Rename(platform, id, name))
            {
                MessageBox.Show("重命名失败：名字为空或与已有列表重名。", "重命名货源列表", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            RefreshSourceListUi(platform);
            _logService.Info($"货源列表「{info.Name}」已重命名为「{name.Trim()}」");
        }

        private async void DeleteSourceList(SourcePlatform platform)
        {
            // Uses the selector's current id, and returns silently when there is none.
            var id = SelectedSourceListId(platform);
            if (string.IsNullOrWhiteSpace(id)) return;
            // The "default" id is refused before confirmation. The selected list is the active one
            // (picking it in the selector switches to it), and Delete refuses the active list, so
            // after confirmation the window switches to the default list first.
            if (id == "default")
            {
                MessageBox.Show("「默认列表」不能删除。\n如果想清空内容，请用「清空」按钮。",
                    "删除货源列表", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var info = SourceLibraryService.GetLists(platform).FirstOrDefault(l => l.Id == id);
            if (info == null) return;
            var confirm = MessageBox.Show(
                $"确认删除货源列表「{info.Name}」？\n该列表包含 {info.Count} 个商品，删除后不可恢复。",
                "删除货源列表", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes) return;
            // The switch flushes the list being deleted and loads the default list before Delete
            // runs.
            await SwitchSourceListAsync(platform, "default");
            // Delete returns false when it refuses, for the reasons the message gives. By then the
            // window has already switched to the default list.
            if (SourceLibraryService.Delete(platform, id))
            {
                RefreshSourceListUi(platform);
                _logService.Info($"已删除货源列表「{info.Name}」");
            }
            else
            {
                MessageBox.Show("删除失败（可能是当前列表或默认列表）。", "删除货源列表", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// 导入前先问用户要不要切到一个新列表——既支持"追加到当前"也支持"新建一个空列表"。
        /// 返回值：(导入目标, 新列表名；仅新建列表时有值)
        /// </summary>
        private async Task<(ImportTarget target, string? newListName)> AskImportTargetAsync(
            SourcePlatform platform, int incomingCount, string? hint)
        {
            // The dialog offers three outcomes: append to the active list, create a new list, or
            // cancel. Only a new list comes with a name.
            var active = SourceLibraryService.GetActive(platform);
            var dialog = new ModernWpf.Controls.ContentDialog
            {
                Title = "导入到哪个货源列表？",
                Content = $"本次导入 {incomingCount} 个商品。\n\n" +
                          $"· 追加到当前列表「{active.Name}」（现有 {active.Count} 个）\n" +
                          "· 或者新建一套列表，和已有货源分开管理（之后可随时切换）",
                PrimaryButtonText = "追加到「" + active.Name + "」",
                SecondaryButtonText = "新建列表",
                CloseButtonText = "取消",
                DefaultButton = ModernWpf.Controls.ContentDialogButton.Primary
            };
            var result = await dialog.ShowAsync();
            // None means the dialog was closed through the close button, so the import is
            // cancelled.
            if (result == ModernWpf.Controls.ContentDialogResult.None) return (ImportTarget.Cancel, null);
            if (result == ModernWpf.Controls.ContentDialogResult.Primary) return (ImportTarget.Append, null);

            // The secondary button falls through to naming. Cancelling the name prompt cancels the
            // whole import.
            var suggested = SourceLibraryService.SuggestName(platform, hint);
            var name = DouyinSimpleInputDialog.Prompt(this, "新建货源列表",
                "给新列表起个名字（默认已按时间/来源自动生成，可直接改）：", suggested);
            if (name == null) return (ImportTarget.Cancel, null);
            name = name.Trim();
            // Unlike creating a list from the menu, a blank name here is not an error: the
            // suggested name is used instead.
            if (string.IsNullOrWhiteSpace(name)) name = suggested;
            return (ImportTarget.NewList, name);
        }

        /// <summary>把内存商品数同步到当前列表的数量元数据里（刷新选择器标签/持久化用）。</summary>
        private void SyncSourceListCount(SourcePlatform platform)
        {
            // The count written is the number of products currently in memory, and it goes to
            // whichever list is active at the time of the call.
            var activeId = SourceLibraryService.ActiveId(platform);
            var count = platform == SourcePlatform.Douyin
                ? MainViewModel.Instance.DouyinProducts.Count
                : MainViewModel.Instance.Products.Count;
            SourceLibraryService.UpdateCount(platform, activeId, count);
        }
    }
}
