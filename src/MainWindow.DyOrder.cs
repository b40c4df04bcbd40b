/*
 * Runs the Douyin order page: a pull fetches one shop's orders, matches each to a 1688 offer,
 * merges them into _dyOrderAll and refilters them into the bound _dyOrderRows, from which
 * purchase, image-search and receiver-fill actions start. _dyOrderBusy keeps the pull and the
 * receiver fill from overlapping, and _dyOrderCts is the cancellation source both use and the
 * cancel button triggers. Most list handlers do nothing until _dyOrderPageReady is set. The
 * shop-group menu moves a shop between stored groups, copying that group's saved markup onto the
 * shop before saving config and refreshing the shop list.
 */
using System.IO;
using KuaishouUploader.Models;
using KuaishouUploader.Services;
using KuaishouUploader.Views;
using Microsoft.Win32;

namespace KuaishouUploader
{
    // ========================================================================
    // 「抖音拍单」页：拉取抖店订单，匹配 1688 货源，打开下单窗口拍单；
    // 另含抖店店铺分组（分组加价）的菜单与操作。
    // ========================================================================
    public partial class MainWindow
    {
        // ----- 触发动作 -----

        private async void DyOrderPull_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The handler is async void, so a second click can arrive while a pull awaits; the
            // busy flag turns it away.
            if (_dyOrderBusy) return;
            var shop = SelectedDyOrderShop();
            if (shop == null)
            {
                System.Windows.MessageBox.Show("请先在「店铺」下拉里选择一家抖音店铺。", "抖音拍单");
                return;
            }
            // The cookie file's existence is the only login check made before going to the
            // network.
            if (!File.Exists(shop.CookieFilePath))
            {
                System.Windows.MessageBox.Show("店铺「" + shop.DisplayText + "」还没有抖店登录态，请先到「抖店上货」页点「登录抖店」。", "抖音拍单", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            _dyOrderBusy = true;
            DyOrderPullBtn.IsEnabled = false;
            // Any earlier source is cancelled before being replaced, so the cancel button reaches
            // only this pull's token.
            _dyOrderCts?.Cancel();
            _dyOrderCts = new CancellationTokenSource();
            DyOrderStatusText.Text = "正在拉取「" + shop.DisplayText + "」的订单…";
            DyUploadOrderProgress.Visibility = System.Windows.Visibility.Visible;
            DyUploadOrderProgress.IsIndeterminate = true;

            try
            {
                // The token lets the cancel button abort the fetch, which then surfaces as the
                // OperationCanceledException caught below.
                var orders = await _douyinOrderService.FetchOrdersAsync(shop.DisplayText, shop.CookieFilePath, "all", 5, 50, _dyOrderCts.Token);
                // Offer IDs and 1688 links are filled in before the orders are handed to
                // UpsertOrdersState and merged.
                AttachSources(orders);
                _douyinOrderService.UpsertOrdersState(orders);

                // 并入已有订单
                var map = _dyOrderAll.ToDictionary(o => o.Key, o => o, StringComparer.OrdinalIgnoreCase);
                // Keys compare case-insensitively, and a fetched order replaces a loaded one with
                // the same Key. Orders from other shops or earlier pulls stay. For example, loaded
                // A and B plus fetched B' and C give A, B' and C.
                foreach (var o in orders) map[o.Key] = o;
                // Sorting compares the CreateTimeText strings, descending, so newest-first holds
                // only when that text sorts the same way as the time it shows.
                _dyOrderAll = map.Values.OrderByDescending(o => o.CreateTimeText).ToList();

                ApplyDyOrderFilter();
                // The pending count covers only this pull's orders, not the merged list.
                var pending = orders.Count(o => o.IsPending);
                DyOrderStatusText.Text = $"已拉取 {orders.Count} 单（待拍 {pending} 单）· {DateTime.Now:HH:mm:ss}";
                _logService.Success($"[抖音拍单] {shop.DisplayText} 拉取订单 {orders.Count} 单，待拍 {pending} 单");
            }
            catch (OperationCanceledException)
            {
                // A cancelled pull only updates the status line and shows no dialog.
                DyOrderStatusText.Text = "已取消。";
            }
            catch (Exception ex)
            {
                DyOrderStatusText.Text = "拉取失败：" + ex.Message;
                _logService.Error("[抖音拍单] 拉取订单失败: " + ex.Message);
                System.Windows.MessageBox.Show(ex.Message, "拉取订单失败", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            }
            finally
            {
                // This runs on success, cancel and failure alike, so the button and progress bar
                // always return to idle.
                _dyOrderBusy = false;
                DyOrderPullBtn.IsEnabled = true;
                DyUploadOrderProgress.IsIndeterminate = false;
                DyUploadOrderProgress.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Resolves each order's 1688 offer in priority order. An OfferId it already has is kept.
        /// Otherwise the stored product-to-offer map is used, and failing that the best name match
        /// is taken. A link is built from the offer ID only when SourceUrl is empty.
        /// </summary>
        private void AttachSources(List<DouyinOrder> orders)
        {
            // The map is loaded once per call and shared by every order in the batch.
            var offerMap = _douyinOrderService.LoadDouyinProductOfferMap();
            foreach (var o in orders)
            {
                // 1. 抖店商品 ID → offerId 映射
                if (string.IsNullOrWhiteSpace(o.OfferId) && !string.IsNullOrWhiteSpace(o.DouyinProductId)
                    && offerMap.TryGetValue(o.DouyinProductId, out var mapped))
                {
                    o.OfferId = mapped;
                }

                // 2. 按品名找货源候选（分够高才采用）
                if (string.IsNullOrWhiteSpace(o.OfferId))
                {
                    var top = _douyinOrderService.FindSourceCandidates(o.ProductName, 1).FirstOrDefault();
                    // Only the single top candidate is checked. A score of 0.7 adopts its offer,
                    // while 0.5 leaves OfferId empty, so no link is built below.
                    if (top != null && top.Score >= 0.62) o.OfferId = top.OfferId;
                }

                if (string.IsNullOrWhiteSpace(o.SourceUrl) && !string.IsNullOrWhiteSpace(o.OfferId))
                    o.SourceUrl = "https://detail.1688.com/offer/" + o.OfferId + ".html";
                // This is called for every order, matched or not, so the source text always
                // reflects the current fields.
                o.RefreshSourceText();
            }
        }

        /// <summary>
        /// The bucket, pending-only and keyword filters all have to pass. The visible rows are
        /// rebuilt by clearing and re-adding, while the stats line still counts the full list.
        /// </summary>
        private void ApplyDyOrderFilter()
        {
            if (!_dyOrderPageReady) return;

            bool pendingOnly = DyOrderPendingCheck.IsChecked == true;
            // Input is trimmed, so a box holding only spaces turns the keyword filter off.
            var keyword = DyOrderSearchBox.Text.Trim();
            var bucket = DyBucketKey();

            IEnumerable<DouyinOrder> filtered = _dyOrderAll;
            if (bucket != "all")
                filtered = filtered.Where(o => o.StatusBucket == bucket);
            if (pendingOnly)
                filtered = filtered.Where(o => o.IsPending);
            // A null ProductName or ReceiverText simply counts as no match for that field.
            if (keyword.Length > 0)
                filtered = filtered.Where(o =>
                    o.OrderId.Contains(keyword, StringComparison.OrdinalIgnoreCase)
                    || (o.ProductName?.Contains(keyword, StringComparison.OrdinalIgnoreCase) ?? false)
                    || (o.ReceiverText?.Contains(keyword, StringComparison.OrdinalIgnoreCase) ?? false));

            var list = filtered.ToList();
            _dyOrderRows.Clear();
            foreach (var o in list) _dyOrderRows.Add(o);
            UpdateDyOrderStats();
        }

        /// <summary>
        /// Maps the selected list label to a bucket key. No selection, or an unknown label, gives
        /// "all"; for example, "待发货" gives "purchased".
        /// </summary>
        private string DyBucketKey() => ((DyOrderBucketList.SelectedItem as System.Windows.Controls.ListBoxItem)?.Content?.ToString() ?? "全部") switch
        {
            "待拍单" => "to-purchase",
            "待发货" => "purchased",
            "已发货" => "shipped",
            "售后中" => "aftersale",
            "已退款" => "refunded",
            "已取消" => "cancelled",
            _ => "all",
        };

        /// <summary>
        /// Counts run over every loaded order regardless of the filters. The pending figure uses
        /// the "to-purchase" bucket rather than IsPending.
        /// </summary>
        private void UpdateDyOrderStats()
        {
            int total = _dyOrderAll.Count;
            int pend = _dyOrderAll.Count(o => o.StatusBucket == "to-purchase");
            int done = _dyOrderAll.Count(o => o.StatusBucket == "purchased");
            DyOrderStats.Text = $"待拍 {pend} · 已拍待发 {done} · 共 {total}";
        }

        // ----- 顶部控件 -----

        private void DyOrderShopCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (!_dyOrderPageReady) return;
            var shop = SelectedDyOrderShop();
            // Choosing a shop does not fetch anything; it only prompts for a pull.
            if (shop != null) DyOrderStatusText.Text = "已选择「" + shop.DisplayText + "」，点「拉取订单」加载。";
        }

        private void DyOrderSearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (_dyOrderPageReady) ApplyDyOrderFilter();
        }

        private void DyOrderPendingCheck_Changed(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_dyOrderPageReady) ApplyDyOrderFilter();
        }

        private void DyOrderBucketList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_dyOrderPageReady) ApplyDyOrderFilter();
        }

        // ----- 1688 登录态 -----

        private void DyOrderLogin1688_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The login window is modeless. The button label and tooltip are refreshed from saved
            // state once it closes.
            var win = new AlibabaLoginWindow { Owner = this };
            win.Closed += (_, _) => RefreshDyOrder1688State();
            win.Show();
            DyOrderStatusText.Text = "已打开 1688 登录窗口：登录成功后关掉它，回来再拉单/拍单。";
        }

        private void RefreshDyOrder1688State()
        {
            if (!_dyOrderPageReady) return;
            // The button shows the login name when one was saved, and the tooltip adds the saved
            // time when that is known.
            var state = AlibabaLoginState.Read();
            DyOrderLogin1688Btn.Content = state.LoggedIn
                ? (string.IsNullOrWhiteSpace(state.LoginName) ? "1688 已登录" : "1688 已登录：" + state.LoginName)
                : "登录1688";
            DyOrderLogin1688Btn.ToolTip = state.LoggedIn
                ? "1688 登录态：" + (string.IsNullOrWhiteSpace(state.LoginName) ? "（未取到昵称）" : state.LoginName)
                  + (state.SavedAt.HasValue ? $"\n记录时间 {state.SavedAt:yyyy-MM-dd HH:mm}" : "")
                  + "\n点一下可以重新登录 / 换采购账号"
                : "打开 1688 登录窗口：拍单下单必须先登录 1688（账密/扫码/淘宝账号都行）";
        }

        // ----- 订单列表：打开抖店后台 / 直接走拍单 -----

        private void DyOrderBackend_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var shop = SelectedDyOrderShop();
            if (shop == null) { System.Windows.MessageBox.Show("请先选择店铺。", "抖音拍单"); return; }
            OpenDyBackend(shop, DyOrderUrl, "抖店订单管理");
        }

        private void DyOrderGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            OpenDyPurchaseForSelection();
        }

        private void DyOrderPurchase_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            OpenDyPurchaseForSelection();
        }

        private void DyOrderRowPurchase_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The order comes from the clicked element's Tag; a click from any other sender is
            // ignored.
            if (sender is not System.Windows.FrameworkElement { Tag: DouyinOrder order }) return;
            OpenDyPurchaseWindow(order);
        }

        // 单笔「以图搜款」：单独一个窗口里用这笔订单的商品图搜 1688 货源。
        private void DyOrderRowImageSearch_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (sender is not System.Windows.FrameworkElement { Tag: DouyinOrder order }) return;

            // The shop is matched by name. With no match, an empty cookie path is passed and the
            // window gets no shop login.
            var shop = _dyShops.FirstOrDefault(s => SameShopName(s.ShopName, order.ShopName));
            var win = new ImageSearchWindow(order, _douyinOrderService, shop?.CookieFilePath ?? "")
            {
                Owner = this,
            };
            win.Show();
            DyOrderStatusText.Text = "已打开「" + order.OrderId + "」的 1688 以图搜款窗口（自动上传商品图，单独一个页面）。";
        }

        private void OpenDyPurchaseForSelection()
        {
            if (DyOrderGrid.SelectedItem is not DouyinOrder order)
            {
                DyOrderStatusText.Text = "先在列表里选中一笔订单（或直接点该行右侧的「拍单」）。";
                return;
            }
            OpenDyPurchaseWindow(order);
        }

        private void OpenDyPurchaseWindow(DouyinOrder order)
        {
            // When no shop matches, the path is empty, File.Exists returns false, and the warning
            // below is shown.
            var shop = _dyShops.FirstOrDefault(s => SameShopName(s.ShopName, order.ShopName));
            var cookieFilePath = shop?.CookieFilePath ?? "";
            if (!File.Exists(cookieFilePath))
            {
                System.Windows.MessageBox.Show("店铺「" + order.ShopName + "」的抖店登录态文件不存在，请先在「抖店上货」页登录抖店。", "抖音拍单", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            var win = new DouyinPurchaseWindow(order, _douyinOrderService, cookieFilePath)
            {
                Owner = this,
            };
            win.Show();
            // The list is refiltered and recounted on close so that changes the window made to the
            // order show up; the status line changes only when the window reports a purchase-state
            // change.
            win.Closed += (_, _) =>
            {
                UpdateDyOrderStats();
                ApplyDyOrderFilter();
                RefreshDyOrder1688State();
                if (win.PurchaseStateChanged) DyOrderStatusText.Text = "订单 " + order.OrderId + " 拍单状态已更新：" + order.PurchaseStatus;
            };
        }

        private void DyOrderCancel_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Cancels whichever run currently owns the source, a pull or a receiver fill. It does
            // nothing when the source is null.
            _dyOrderCts?.Cancel();
        }

        private async void DyOrderFetchReceiver_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_dyOrderBusy) return;
            // Only rows in the current filtered view are filled in, not every loaded order. The
            // view holds the orders of every shop pulled, so each is read with its own shop's login.
            var targets = _dyOrderRows.Where(o => o.IsPending && !o.HasPlainReceiver).ToList();
            if (targets.Count == 0)
            {
                DyOrderStatusText.Text = "当前列表没有需要补全收件人的订单。";
                return;
            }

            _dyOrderBusy = true;
            _dyOrderCts?.Cancel();
            _dyOrderCts = new CancellationTokenSource();
            // Each order either succeeds or fails on its own, so one bad order does not stop the
            // batch.
            int ok = 0, fail = 0;
            try
            {
                for (int i = 0; i < targets.Count; i++)
                {
                    // Cancellation is checked between orders, and the in-flight fetch also
                    // receives the token.
                    if (_dyOrderCts.IsCancellationRequested) break;
                    var o = targets[i];
                    DyOrderStatusText.Text = $"正在读取收件信息 {i + 1}/{targets.Count}：{o.OrderId}";
                    try
                    {
                        var shop = _dyShops.FirstOrDefault(s => SameShopName(s.ShopName, o.ShopName));
                        // A missing shop or cookie file is thrown here so that it counts as a
                        // failure for this order only.
                        if (shop == null || !File.Exists(shop.CookieFilePath))
                            throw new InvalidOperationException("店铺「" + o.ShopName + "」未登录抖店");
                        var receiver = await _douyinOrderService.FetchReceiverAsync(o.OrderId, shop.CookieFilePath, _dyOrderCts.Token);
                        o.ReceiverName = receiver.Name;
                        o.ReceiverMobile = receiver.Mobile;
                        o.ReceiverExt = receiver.Ext;
                        o.ReceiverAddress = receiver.Detail;
                        o.RegionText = receiver.Region;
                        // Setting this flag drops the order from the targets of later runs.
                        o.HasPlainReceiver = true;
                        o.RefreshReceiverText();
                        // 持久化进拍单记录
                        PersistReceiver(o);
                        ok++;
                    }
                    catch (OperationCanceledException) { break; }
                    catch (Exception ex)
                    {
                        fail++;
                        _logService.Info("[抖音拍单] 订单 " + o.OrderId + " 收件信息读取失败: " + ex.Message);
                    }
                    // Waits 900 ms between orders. ContinueWith absorbs the cancellation of the
                    // delay so nothing is thrown, and the check at the top of the loop then stops
                    // it.
                    await Task.Delay(900, _dyOrderCts.Token).ContinueWith(_ => { });
                }
                DyOrderStatusText.Text = $"收件信息补全完成：成功 {ok} 单，失败 {fail} 单。";
            }
            finally
            {
                _dyOrderBusy = false;
                // Clearing the source makes the cancel button a no-op until the next run creates a
                // new one.
                _dyOrderCts = null;
            }
        }

        /// <summary>
        /// Loads every purchase record, updates or creates the one with this order's Key, and
        /// writes them all back. A new record takes its shop, ID and status from the order. Each
        /// successful order triggers one full rewrite.
        /// </summary>
        private void PersistReceiver(DouyinOrder o)
        {
            var map = _douyinOrderService.LoadPurchaseRecords();
            if (!map.TryGetValue(o.Key, out var record))
                record = new DouyinPurchaseRecord { ShopName = o.ShopName, OrderId = o.OrderId, PurchaseStatus = o.PurchaseStatus };
            record.ReceiverName = o.ReceiverName;
            record.ReceiverMobile = o.ReceiverMobile;
            record.ReceiverExt = o.ReceiverExt;
            record.ReceiverAddress = o.ReceiverAddress;
            record.ReceiverRegion = o.RegionText;
            record.UpdatedAt = DateTime.Now;
            map[o.Key] = record;
            _douyinOrderService.SavePurchaseRecords(map.Values);
        }

        // ----- 店铺分组 -----

        private static bool SameDyGroup(string? left, string? right) =>
            string.Equals((left ?? "").Trim(), (right ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Copies the three price fields from the saved group when one exists; otherwise the shop's
        /// prices stay as they are.
        /// </summary>
        private static void InheritSavedGroupPrice(DouyinShop shop)
        {
            var saved = DouyinShopGroupService.TryGetSaved(shop.GroupName);
            if (saved == null) return;
            shop.PriceMultiply = saved.PriceMultiply;
            shop.PriceAdd = saved.PriceAdd;
            shop.PriceDiscount = saved.PriceDiscount;
        }

        /// <summary>
        /// Adds one checkable item per stored group, with the shop's current group checked,
        /// followed by create, markup, rename and delete actions that act on the shop's current
        /// group. Delete is disabled for the default group.
        /// </summary>
        private System.Windows.Controls.MenuItem BuildDyShopGroupMenu(DouyinShop shop)
        {
            var groups = DouyinShopGroupService.Load();
            var root = new System.Windows.Controls.MenuItem
            {
                Header = "店铺分组（当前：" + shop.GroupText + "）",
            };

            foreach (var group in groups)
            {
                var saved = DouyinShopGroupService.TryGetSaved(group.GroupName);
                var item = new System.Windows.Controls.MenuItem
                {
                    Header = saved == null ? group.GroupName + "（未设加价）" : group.GroupName + "（" + saved.PriceText + "）",
                    IsCheckable = true,
                    IsChecked = SameDyGroup(group.GroupName, shop.GroupText),
                };
                // The foreach variable is fresh on each pass, so each item's lambda moves the shop
                // to its own group.
                item.Click += (_, _) => MoveDyShopToGroup(shop, group.GroupName);
                root.Items.Add(item);
            }

            root.Items.Add(new System.Windows.Controls.Separator());

            var createItem = new System.Windows.Controls.MenuItem { Header = "新建分组…" };
            // The returned task is not awaited, so the click handler returns while the prompt
            // runs.
            createItem.Click += (_, _) => CreateDyShopGroupAsync(shop);
            root.Items.Add(createItem);

            var priceItem = new System.Windows.Controls.MenuItem { Header = "设置分组加价（" + shop.GroupText + "）…" };
            priceItem.Click += (_, _) => OpenDyGroupPriceDialogAsync(shop.GroupText);
            root.Items.Add(priceItem);

            var renameItem = new System.Windows.Controls.MenuItem { Header = "重命名分组（" + shop.GroupText + "）…" };
            renameItem.Click += (_, _) => RenameDyShopGroup(shop.GroupText);
            root.Items.Add(renameItem);

            var deleteItem = new System.Windows.Controls.MenuItem
            {
                Header = "删除分组（" + shop.GroupText + "）",
                IsEnabled = !SameDyGroup(shop.GroupText, DouyinShopGroupService.DefaultGroupName),
            };
            deleteItem.Click += (_, _) => DeleteDyShopGroup(shop.GroupText);
            root.Items.Add(deleteItem);

            return root;
        }

        private void MoveDyShopToGroup(DouyinShop shop, string? groupName)
        {
            // A blank name means the default group, and other names are trimmed before comparing.
            var target = string.IsNullOrWhiteSpace(groupName) ? DouyinShopGroupService.DefaultGroupName : groupName.Trim();
            // Moving a shop to the group it is already in only updates the status bar; nothing is
            // saved.
            if (SameDyGroup(shop.GroupText, target))
            {
                DyStatusBarText.Text = $"「{shop.ShopName}」已在分组「{target}」";
                return;
            }

            shop.GroupName = target;
            var saved = DouyinShopGroupService.TryGetSaved(target);
            // When the target group has no saved markup, the shop keeps the prices it had before
            // the move.
            if (saved != null)
            {
                shop.PriceMultiply = saved.PriceMultiply;
                shop.PriceAdd = saved.PriceAdd;
                shop.PriceDiscount = saved.PriceDiscount;
            }
            _jstService.SaveConfig();
            RefreshDyShopList();
            DyStatusBarText.Text = saved == null
                ? $"「{shop.ShopName}」已移到分组「{target}」（该分组还没设加价）"
                : $"「{shop.ShopName}」已移到分组「{target}」，加价 {saved.PriceText}";
            // The discount appears in the log only when it is below 1.0, that is, when it actually
            // lowers the price.
            _logService.Info($"[抖店] {shop.ShopName} 分组 → {target}，加价 x{shop.PriceMultiply:F2} +{shop.PriceAdd:F0}"
                + (shop.PriceDiscount < 1.0m ? " · " + DouyinShopGroupService.ZheText(shop.PriceDiscount) : ""));
        }

        private async Task CreateDyShopGroupAsync(DouyinShop? shop)
        {
            // The prompt starts from the given shop's prices, then the first shop's, and otherwise
            // from 1.5, 6 and 1.0.
            var template = shop ?? _dyShops.FirstOrDefault();
            var result = await PromptDyGroupAsync(
                "新建抖店店铺分组",
                "",
                template?.PriceMultiply ?? 1.5m,
                template?.PriceAdd ?? 6m,
                template?.PriceDiscount ?? 1.0m,
                "分组按类目起名（比如「女鞋」「家纺」），组内店铺共用这套加价。");
            // A null result means the prompt was dismissed, so nothing is created.
            if (!result.HasValue) return;

            var (name, multiply, add, discount) = result.Value;
            // Duplicates are rejected up front with an information message. Add can still return
            // false for an empty or existing name, which is handled below.
            if (DouyinShopGroupService.Load().Any(g => SameDyGroup(g.GroupName, name)))
            {
                System.Windows.MessageBox.Show("分组「" + name + "」已存在。", "新建分组", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }
            bool added;
            try { added = DouyinShopGroupService.Add(name, multiply, add, discount); }
            catch (Exception ex)
            {
                // The groups file could not be read or written, so the group was not stored.
                System.Windows.MessageBox.Show("新建失败：分组文件读写出错（" + ex.Message + "）", "新建分组", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }
            if (!added)
            {
                System.Windows.MessageBox.Show("新建失败：分组名为空或已存在。", "新建分组", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            _logService.Info($"[抖店] 新建店铺分组「{name}」加价 x{multiply:F2} +{add:F0}"
                + (discount < 1.0m ? " · " + DouyinShopGroupService.ZheText(discount) : ""));
            // A shop moved in here picks up the markup just saved, because MoveDyShopToGroup reads
            // it back through TryGetSaved.
            if (shop != null)
            {
                MoveDyShopToGroup(shop, name);
            }
            else
            {
                // Without a shop there is nothing to move, so only the shop list is refreshed and
                // the status bar explains how to add shops to the group.
                RefreshDyShopList();
                DyStatusBarText.Text = $"已新建分组「{name}」（{DouyinShopGroupService.FormatPrice(multiply, add, discount)}），右键店铺可把店铺移进去";
            }
        }
    }
}
