/*
 * Loads a shop's pending seller orders, sorts them into receiver-address groups, lets the user
 * tick groups, and obtains courier numbers through `_danHaoService`. It also identifies the
 * courier company and submits merged shipments group by group, batch by batch. Shared state is the
 * flat order list `_sellerOrders`, the service groups `_sellerOrderGroups`, the shipping-grid
 * copies `_motionShippingOrders` and `_motionShippingGroups`, and the `_isOrderManagementBusy`
 * flag with its cancellation source. The refresh, number-acquisition and submit methods return at
 * once while the busy flag is set. Each sets the flag and disables the controls through
 * `SetOrderManagementBusy`, and clears both in a finally. A submit that fully ships at least one
 * group waits three seconds and reloads the orders.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Animation;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Threading;
using KuaishouUploader.Models;
using KuaishouUploader.Services;
using Newtonsoft.Json.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;

namespace KuaishouUploader;

/// <summary>
/// MainWindow.xaml 的交互逻辑
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Installs a filter on the default view of `_sellerOrders` that matches the query
    /// case-insensitively against order id, product summary or address. The query is captured when
    /// the filter is built, so this must run again whenever the search text changes. A blank query
    /// shows every order, and items that are not `SellerOrderItem` are always hidden.
    /// </summary>
    private void ApplyOrderSearchFilter()
    {
        if (SellerOrdersGrid == null)
            return;

        var view = CollectionViewSource.GetDefaultView(_sellerOrders);
        if (view == null)
            return;

        // A missing search box or null text becomes an empty query, which shows every order.
        var query = OrderSearchBox?.Text?.Trim() ?? "";
        view.Filter = item =>
        {
            if (item is not SellerOrderItem order)
                return false;

            return string.IsNullOrWhiteSpace(query) ||
                   order.OrderId.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                   order.ProductSummary.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                   order.Address.Contains(query, StringComparison.OrdinalIgnoreCase);
        };
        view.Refresh();
    }

    /// <summary>
    /// Reloads orders for one shop. The timestamp written at the start and again in the finally
    /// feeds `TryGetOrderRefreshBlockReason`, so the cooldown counts from when the load ends,
    /// successful or not.
    /// </summary>
    private async Task RefreshSellerOrdersAsync(Shop shop, bool showErrors)
    {
        if (_isOrderManagementBusy)
            return;

        _lastOrderRefreshAt = DateTime.Now;
        _isOrderManagementBusy = true;
        // The previous token source is cancelled and disposed before being replaced.
        // `Acquire88Number_Click` reads this field, so later number requests use the new token.
        _orderManagementCts?.Cancel();
        _orderManagementCts?.Dispose();
        _orderManagementCts = new CancellationTokenSource();
        SetOrderManagementBusy(true);
        MotionShippingHint.Text = "正在读取卖家待发货订单...";
        OnLogMessage($"订单管理：正在读取店铺 {shop.ShopName} 的待发货订单");

        try
        {
            var result = await _orderService.GetMergeableOrdersAsync(shop, _orderManagementCts.Token);
            if (!result.Success)
            {
                // On a rate-limit message the cached orders are left as they are and only a
                // warning is logged. No dialog appears, even when `showErrors` is true.
                if (KuaishouOrderService.IsRateLimitedMessage(result.Message))
                {
                    var cachedCount = _sellerOrders.Count;
                    MotionShippingHint.Text = cachedCount > 0
                        ? $"{result.Message}（已保留上次 {cachedCount} 笔订单）"
                        : result.Message;
                    _logService.Warning(cachedCount > 0
                        ? $"订单管理：{result.Message}（已保留上次 {cachedCount} 笔订单）"
                        : $"订单管理：{result.Message}");
                    return;
                }

                MotionShippingHint.Text = result.Message;
                OnLogMessage($"订单管理：读取失败 - {result.Message}");
                if (showErrors)
                    MessageBox.Show(result.Message, "订单管理", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Groups are replaced first, then the flat list is rebuilt newest first from every
            // group's orders.
            _sellerOrderGroups = result.Groups;
            _sellerOrders.Clear();
            foreach (var order in result.Groups.SelectMany(g => g.Orders).OrderByDescending(o => o.CreateTime))
                _sellerOrders.Add(order);

            // Matching runs before the filter and stats because `UpdateOrderManagementStats`
            // counts `IsMotionOrder` flags set here.
            MatchMotionShippingOrders(shop);
            ApplyOrderSearchFilter();
            UpdateOrderManagementStats();
            OnLogMessage($"订单管理：{shop.ShopName} 读取到 {_sellerOrders.Count} 笔待发货订单，{_sellerOrderGroups.Count} 个收货合并组");
        }
        finally
        {
            // Set again here so a slow or failed load still starts a fresh two-second cooldown.
            _lastOrderRefreshAt = DateTime.Now;
            _isOrderManagementBusy = false;
            SetOrderManagementBusy(false);
        }
    }

    /// <summary>
    /// Rebuilds the shipping grid from the freshly loaded data. Every order is unticked, flagged as
    /// a motion order or not, and added, not just the motion orders. Each non-empty service group
    /// becomes a `SellerShippingGroup` whose orders run oldest first.
    /// </summary>
    private void MatchMotionShippingOrders(Shop shop)
    {
        // Converted to a set so the membership test inside the loop below does not rescan the
        // result for each order.
        var motionOrders = KuaishouOrderService.FindMotionOrders(_sellerOrders, _motionTasks, shop.ShopName).ToHashSet();
        _motionShippingOrders.Clear();
        _motionShippingGroups.Clear();

        foreach (var order in _sellerOrders)
        {
            order.IsSelected = false;
            order.IsMotionOrder = motionOrders.Contains(order);
            _motionShippingOrders.Add(order);
        }

        foreach (var group in _sellerOrderGroups.Where(g => g.Orders.Count > 0))
        {
            _motionShippingGroups.Add(new SellerShippingGroup
            {
                ShopName = shop.ShopName,
                MergeGroupId = group.Id,
                Receiver = group.Receiver,
                Address = group.Address,
                Province = group.Province,
                City = group.City,
                District = group.District,
                Town = group.Town,
                Orders = group.Orders.OrderBy(o => o.CreateTime).ToList(),
                Status = "待获取单号"
            });
        }

        // Only the group with the most orders starts ticked. With order counts 2, 5, 5 the first
        // 5-order group wins, because LINQ ordering is stable.
        var defaultGroup = _motionShippingGroups.OrderByDescending(g => g.OrderCount).FirstOrDefault();
        if (defaultGroup != null)
        {
            defaultGroup.IsSelected = true;
        }

        UpdateMotionShippingSelectionHint();
    }

    /// <summary>
    /// Toggles all groups: if any group is unticked, every group is ticked; if all are ticked,
    /// every group is cleared. For example, 2 of 3 ticked gives all 3 ticked, and all 3 ticked
    /// gives none.
    /// </summary>
    private void MotionShippingSelectAll_Click(object sender, RoutedEventArgs e)
    {
        if (_motionShippingGroups.Count == 0)
            return;

        var selectAll = _motionShippingGroups.Any(g => !g.IsSelected);
        foreach (var group in _motionShippingGroups)
            group.IsSelected = selectAll;
        UpdateMotionShippingSelectionHint();
    }

    private void MotionShippingGroupCheck_Click(object sender, RoutedEventArgs e)
    {
        UpdateMotionShippingSelectionHint();
    }

    /// <summary>
    /// Requests a number for each ticked group in turn. A failed group keeps the service message as
    /// its status and the loop moves on. An exception stops the loop, leaving later groups
    /// unrequested, and shows the error.
    /// </summary>
    private async void Acquire88Number_Click(object sender, RoutedEventArgs e)
    {
        if (_isOrderManagementBusy)
            return;

        var groups = _motionShippingGroups.Where(g => g.IsSelected).ToList();
        if (groups.Count == 0)
        {
            MessageBox.Show("请先勾选需要取号的地址分组", "88 获取单号", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        _isOrderManagementBusy = true;
        SetOrderManagementBusy(true);
        try
        {
            foreach (var group in groups)
            {
                group.Status = "正在获取单号";
                var result = await _danHaoService.AcquireNumberAsync(
                    group,
                    _orderManagementCts?.Token ?? CancellationToken.None,
                    OnLogMessage);

                if (!result.Success)
                {
                    group.Status = result.Message;
                    OnLogMessage($"88 单号：{group.Receiver} 获取失败 - {result.Message}");
                    continue;
                }

                group.ExpressNo = result.Number;
                group.ExpressType = result.ExpressType;
                group.Status = "已获取单号";
                // Only a single-group request fills the shared number box and identifies its
                // courier. With several groups each number stays on its group, where the submit
                // step reads it.
                if (groups.Count == 1)
                {
                    MotionExpressNoBox.Text = result.Number;
                    await IdentifyExpressAsync(showErrors: false);
                }
            }
            UpdateMotionShippingSelectionHint();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "88 获取单号", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            _isOrderManagementBusy = false;
            SetOrderManagementBusy(false);
        }
    }

    private async void MotionExpressNoBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(MotionExpressNoBox.Text))
            await IdentifyExpressAsync(showErrors: false);
    }

    private async void IdentifyExpress_Click(object sender, RoutedEventArgs e)
    {
        await IdentifyExpressAsync(showErrors: true);
    }

    /// <summary>
    /// Looks up courier companies for the typed number. It returns false without doing anything
    /// when no shop is chosen.
    /// </summary>
    private async Task<bool> IdentifyExpressAsync(bool showErrors)
    {
        if (MotionShippingShopCombo.SelectedItem is not Shop shop)
            return false;

        var expressNo = MotionExpressNoBox.Text.Trim();
        var result = await _orderService.IdentifyExpressAsync(shop, expressNo, CancellationToken.None);
        var companies = result.Companies;
        if (companies.Count == 0)
        {
            // The shipping grid ticks address groups, so their orders count as selected too.
            var selectedOrderIds = _motionShippingOrders
                .Where(o => o.IsSelected)
                .Concat(_motionShippingGroups.Where(g => g.IsSelected).SelectMany(g => g.Orders))
                .Select(o => o.OrderId)
                .Distinct()
                .ToList();
            if (selectedOrderIds.Count > 0)
            {
                var templateResult = await _orderService.GetShippingTemplateAsync(
                    shop,
                    selectedOrderIds,
                    CancellationToken.None);
                companies = templateResult.Companies;
            }
        }

        // The list is replaced even when empty, clearing any earlier choice; the first company is
        // preselected when present.
        _expressCompanies.Clear();
        foreach (var company in companies)
            _expressCompanies.Add(company);
        if (_expressCompanies.Count > 0)
            MotionExpressCompanyCombo.SelectedIndex = 0;

        // On failure the hint and dialog show the number lookup's message, not the template's.
        MotionShippingHint.Text = companies.Count > 0
            ? $"已识别：{string.Join("、", companies.Select(c => c.Name))}"
            : result.Message;
        if (showErrors && companies.Count == 0)
            MessageBox.Show(result.Message, "识别快递", MessageBoxButton.OK, MessageBoxImage.Warning);
        return companies.Count > 0;
    }

    /// <summary>
    /// Validates every ticked group into a plan before anything is sent. A missing number or an
    /// unresolved courier aborts the whole submit with nothing shipped. After confirmation, groups
    /// ship one after another.
    /// </summary>
    private async void SubmitMergedShipping_Click(object sender, RoutedEventArgs e)
    {
        if (_isOrderManagementBusy)
            return;

        if (MotionShippingShopCombo.SelectedItem is not Shop shop)
        {
            MessageBox.Show("请选择店铺", "动销发货", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var selectedGroups = _motionShippingGroups.Where(g => g.IsSelected).ToList();
        if (selectedGroups.Count == 0)
        {
            MessageBox.Show("请先勾选需要发货的地址分组", "动销发货", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var shouldRefresh = false;
        // Busy is set before the courier lookups below, so a second click while they are awaited
        // is ignored instead of validating and shipping the same groups again. The returns below
        // pass through the finally that clears it.
        _isOrderManagementBusy = true;
        SetOrderManagementBusy(true);
        try
        {
            var plans = new List<(SellerShippingGroup Group, string ExpressNo, ExpressCompany Company)>();
            foreach (var group in selectedGroups)
            {
                // A group uses its own number first. The shared box is used only when exactly one
                // group is ticked. With two groups where one lacks a number, the dialog appears
                // and neither group ships.
                var expressNo = !string.IsNullOrWhiteSpace(group.ExpressNo)
                    ? group.ExpressNo.Trim()
                    : selectedGroups.Count == 1 ? MotionExpressNoBox.Text.Trim() : "";
                if (string.IsNullOrWhiteSpace(expressNo))
                {
                    MessageBox.Show($"地址组“{group.Receiver} {group.Address}”还没有快递单号，请先使用 88 获取单号或单独填写",
                        "动销发货", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                ExpressCompany? company = null;
                // The combo choice applies only to a single group. Otherwise each number is looked
                // up and must resolve to exactly one company.
                if (selectedGroups.Count == 1)
                    company = MotionExpressCompanyCombo.SelectedItem as ExpressCompany;
                if (company == null)
                {
                    var identification = await _orderService.IdentifyExpressAsync(shop, expressNo, CancellationToken.None);
                    if (identification.Companies.Count != 1)
                    {
                        MessageBox.Show(identification.Companies.Count == 0
                                ? $"快递单号 {expressNo} 未识别到快递公司，请单独选择快递公司后提交"
                                : $"快递单号 {expressNo} 识别到多家快递公司，请单独选择后提交",
                            "动销发货", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    company = identification.Companies[0];
                }

                plans.Add((group, expressNo, company));
            }

            var previewText = $"确认按地址组串行发货？\n\n地址组：{plans.Count} 个\n订单：{plans.Sum(p => p.Group.OrderCount)} 笔\n每个地址组只使用该组对应的一个快递单号。";
            var confirm = MessageBox.Show(previewText, "确认合并发货", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes)
                return;

            var succeeded = 0;
            var lastFailure = "";
            // The hint shows the group's position, which differs from the success count once a group fails.
            var position = 0;
            foreach (var plan in plans)
            {
                position++;
                MotionShippingHint.Text = $"正在提交第 {position}/{plans.Count} 个地址组...";
                plan.Group.Status = "正在提交发货";
                // Orders are sorted oldest first before
                // `MergedShipmentHelper.ChunkOrdersByGroupId` splits them into the batches sent
                // below.
                var orderedOrders = plan.Group.Orders.OrderBy(o => o.CreateTime).ToList();
                var batches = MergedShipmentHelper.ChunkOrdersByGroupId(orderedOrders);
                var batchSuccessCount = 0;

                // The first failed batch ends this group, and its later batches are never sent.
                // The next group is still attempted.
                foreach (var batch in batches)
                {
                    MotionShippingHint.Text =
                        $"正在提交第 {position}/{plans.Count} 个地址组（第 {batchSuccessCount + 1}/{batches.Count} 批）...";
                    var result = await _orderService.SubmitMergedShipmentAsync(
                        shop,
                        batch,
                        plan.ExpressNo,
                        plan.Company.Code,
                        CancellationToken.None);

                    if (result.Success)
                    {
                        batchSuccessCount++;
                        OnLogMessage(
                            $"动销发货：地址组 {plan.Group.MergeGroupId} 第 {batchSuccessCount}/{batches.Count} 批成功发货 {batch.Count} 笔订单");
                        continue;
                    }

                    plan.Group.Status = "发货失败";
                    lastFailure = result.Message;
                    OnLogMessage($"动销发货：地址组 {plan.Group.MergeGroupId} 提交失败 - {result.Message}");
                    break;
                }

                // If the helper returns no batches, 0 equals 0 and the group still counts as
                // shipped. A failure after some shipped batches overwrites the earlier "发货失败"
                // with a partial status, for example 1/3; a failed first batch keeps "发货失败" and
                // its error message.
                if (batchSuccessCount == batches.Count)
                {
                    succeeded++;
                    plan.Group.Status = "已发货";
                    OnLogMessage($"动销发货：{shop.ShopName} 地址组已合并发货 {plan.Group.OrderCount} 笔，快递 {plan.Company.Name}");
                }
                else if (batchSuccessCount > 0)
                {
                    plan.Group.Status = $"部分发货（{batchSuccessCount}/{batches.Count} 批）";
                    lastFailure = $"地址组 {plan.Group.MergeGroupId} 部分发货成功";
                    OnLogMessage($"动销发货：地址组 {plan.Group.MergeGroupId} 部分发货完成，已发 {batchSuccessCount}/{batches.Count} 批");
                }
            }

            // Only fully shipped groups count. A refresh follows if at least one group fully
            // shipped; partially shipped groups do not trigger it.
            shouldRefresh = succeeded > 0;
            var summary = succeeded == plans.Count
                ? $"已完成 {succeeded} 个地址组的合并发货"
                : $"已完成 {succeeded}/{plans.Count} 个地址组。\n{lastFailure}";
            MessageBox.Show(summary, "动销发货", MessageBoxButton.OK,
                succeeded == plans.Count ? MessageBoxImage.Information : MessageBoxImage.Warning);
            // The number box and courier list are cleared only when every group shipped, leaving
            // them for a retry otherwise.
            if (succeeded == plans.Count)
            {
                MotionExpressNoBox.Clear();
                _expressCompanies.Clear();
            }
        }
        finally
        {
            _isOrderManagementBusy = false;
            SetOrderManagementBusy(false);
        }

        // The refresh runs after the finally has cleared the busy flag, because
        // `RefreshSellerOrdersAsync` returns without loading while it is set.
        if (shouldRefresh)
        {
            await Task.Delay(3000);
            await RefreshSellerOrdersAsync(shop, false);
        }
    }

    /// <summary>
    /// Reports a two-second cooldown after the last refresh, with `DateTime.MinValue` meaning never
    /// refreshed. For example, a refresh 0.5 s ago leaves 1.5 s, which rounds up to "2 秒". A
    /// refresh 1.9 s ago leaves 0.1 s, which gives 1, and `Math.Max` keeps the figure at least 1.
    /// </summary>
    private bool TryGetOrderRefreshBlockReason(out string hint)
    {
        var now = DateTime.Now;
        if (_lastOrderRefreshAt != DateTime.MinValue && now - _lastOrderRefreshAt < TimeSpan.FromSeconds(2))
        {
            var seconds = Math.Max(1, (int)Math.Ceiling((TimeSpan.FromSeconds(2) - (now - _lastOrderRefreshAt)).TotalSeconds));
            hint = $"刚刚刷新过，请 {seconds} 秒后再试";
            return true;
        }

        hint = "";
        return false;
    }

    /// <summary>
    /// Disables every control that could start another order operation while one runs. The two
    /// refresh buttons are null-checked; the others are used directly.
    /// </summary>
    private void SetOrderManagementBusy(bool busy)
    {
        SubmitMergedShippingBtn.IsEnabled = !busy;
        Acquire88NumberBtn.IsEnabled = !busy;
        MotionShippingSelectAllBtn.IsEnabled = !busy;
        OrderShopCombo.IsEnabled = !busy;
        MotionShippingShopCombo.IsEnabled = !busy;
        if (OrderRefreshBtn != null)
            OrderRefreshBtn.IsEnabled = !busy;
        if (MotionShippingRefreshBtn != null)
            MotionShippingRefreshBtn.IsEnabled = !busy;
    }

    /// <summary>
    /// Both labels take the motion count from `_sellerOrders`. Nothing updates when the
    /// order-management stats block is null.
    /// </summary>
    private void UpdateOrderManagementStats()
    {
        if (OrderManagementStats == null)
            return;
        OrderManagementStats.Text = $"待发货 {_sellerOrders.Count} 笔 · 合并组 {_sellerOrderGroups.Count} 个 · 动销 {_sellerOrders.Count(o => o.IsMotionOrder)} 笔";
        MotionShippingStats.Text = $"待发货 {_motionShippingOrders.Count} 笔 · {_motionShippingGroups.Count} 个地址分组 · 动销 {_sellerOrders.Count(o => o.IsMotionOrder)} 笔";
    }

    /// <summary>
    /// Refreshes stats, the select-all caption and the selection hint. The caption reads "取消全选"
    /// only when every group is ticked and at least one exists, which matches the toggle rule in
    /// `MotionShippingSelectAll_Click`.
    /// </summary>
    private void UpdateMotionShippingSelectionHint()
    {
        if (MotionShippingHint == null)
            return;

        UpdateOrderManagementStats();

        var selectedGroups = _motionShippingGroups.Where(g => g.IsSelected).ToList();
        MotionShippingSelectAllBtn.Content = selectedGroups.Count == _motionShippingGroups.Count && selectedGroups.Count > 0
            ? "取消全选"
            : "全选分组";
        MotionShippingHint.Text = selectedGroups.Count == 0
            ? "请勾选地址分组；每个分组使用一个快递单号"
            : $"已选 {selectedGroups.Count} 个地址组，共 {selectedGroups.Sum(g => g.OrderCount)} 笔 / {selectedGroups.Sum(g => g.TotalQuantity)} 件";
    }
}
