/*
 * Persists and restores motion-order records, payment history and buyer accounts as JSON files,
 * and drives the buyer-account and shipping-address controls. LoadMotionTasks resolves buyer names
 * from _buyerAccounts, so it needs LoadBuyerAccounts to have run first. It repairs legacy records,
 * sends paid ones to the payment history, and writes the file back only when something changed.
 * Buyer accounts are added by dialog or scan login, validated through _motionService, deleted or
 * toggled, and additions, deletions and address changes are saved through SaveBuyerAccounts. The
 * province, city, district and town combo boxes cascade from a Regions.json tree, with special
 * paths for the four municipalities and 东莞市. ApplyBuyerAddress_Click copies the chosen address
 * onto every checked buyer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ModernWpf.Controls;
using KuaishouUploader.Models;
using KuaishouUploader.Services;
using CommunityToolkit.Mvvm.Messaging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace KuaishouUploader;

public partial class MainWindow : Window
{
    // ==================== 动销订单记录 ====================
    private void LoadMotionTasks()
    {
        // Any failure here is only logged as a warning, and tasks already added to _motionTasks
        // before the failure stay there.
        try
        {
            var filePath = UserDataService.Current.MotionTasksFile;
            if (!File.Exists(filePath)) return;
            var json = File.ReadAllText(filePath);
            // A file holding JSON null gives an empty list instead of an exception.
            var tasks = JsonConvert.DeserializeObject<List<MotionTaskItem>>(json) ?? new();
            // This flag collects whether any repair below changed a record, so the file is
            // rewritten at most once, after every record is processed.
            bool needPersist = false;
            foreach (var task in tasks)
            {
                // Names are refreshed by matching Id against the loaded accounts. A task whose
                // buyer is no longer present keeps the name stored in the file.
                var buyer = _buyerAccounts.FirstOrDefault(b => b.Id == task.BuyerId);
                if (buyer != null) task.BuyerName = buyer.Name;
                // Cookie 不落盘
                task.BuyerCookie = "";

                // 历史订单修复：状态文案已确认支付成功，但旧版本没有持久化 IsPaid
                if (!task.IsPaid && IsAlreadyPaidMessage(task.Message))
                {
                    task.IsPaid = true;
                    task.Step = MotionTaskStep.Completed;
                    task.StepText = "已支付";
                    // An existing PaidTime is kept. Otherwise the completion time is used, and the
                    // current time only when that is null too.
                    task.PaidTime ??= task.CompleteTime ?? DateTime.Now;
                    task.Message = $"订单 {task.OrderId} 支付成功（接口状态已确认）";
                    needPersist = true;
                }

                // 历史订单修复：有订单号但尚未标记为支付记录的订单补上 IsPaymentRecord
                if (!string.IsNullOrWhiteSpace(task.OrderId) && !task.IsPaymentRecord)
                {
                    task.IsPaymentRecord = true;
                    needPersist = true;
                }

                // 老数据没有 IsOrderClosed，所以按创建超过 24 小时且未支付的订单判定为已关闭。
                if (!task.IsPaid && !task.IsOrderClosed && !string.IsNullOrWhiteSpace(task.OrderId) &&
                    task.CreateTime < DateTime.Now.AddHours(-24))
                {
                    // For example, an unpaid task with an order id created 25 hours ago is closed
                    // here, while one created 23 hours ago stays pending. Closed orders are moved
                    // to the Failed step.
                    task.IsOrderClosed = true;
                    task.Step = MotionTaskStep.Failed;
                    task.StepText = "订单已关闭";
                    task.Message = "订单超时未支付已被快手关闭，已自动清理";
                    needPersist = true;
                }

                // 已支付订单不再参与待支付列表，只保留在订单记录里
                if (task.IsPaid)
                {
                    task.IsSelected = false;
                    // RecordPaymentHistory skips order ids already in the history, so replaying
                    // paid tasks on every start adds no duplicate entries.
                    RecordPaymentHistory(task);
                }

                // Every task, including closed and paid ones, is kept in _motionTasks, so saving
                // later keeps them in the file.
                _motionTasks.Add(task);
            }

            // Tasks sharing a BatchId form one batch, and tasks without a BatchId are not grouped
            // at all.
            foreach (var batch in tasks.Where(t => !string.IsNullOrWhiteSpace(t.BatchId)).GroupBy(t => t.BatchId))
            {
                var paymentRecord = batch.FirstOrDefault(t => t.IsPaymentRecord && !string.IsNullOrWhiteSpace(t.OrderId));
                if (paymentRecord != null && paymentRecord.OrderAmount <= 0)
                {
                    // Only the first payment record with an order id in a batch gets an amount,
                    // counted over all tasks in the batch. For example, 3 tasks with SalePrice
                    // 12.5 give OrderAmount 37.5.
                    paymentRecord.OrderAmount = batch.Count() * paymentRecord.SalePrice;
                    needPersist = true;
                }
            }

            if (needPersist) SaveMotionTasks();

            // The count covers every record read from the file, repaired or not.
            if (tasks.Count > 0)
                _logService.Info($"已恢复 {tasks.Count} 条动销订单记录");
        }
        catch (Exception ex)
        {
            _logService.Warning("恢复动销订单记录失败: " + ex.Message);
        }
    }

    private void SaveMotionTasks()
    {
        try
        {
            // 保存时清除Cookie，避免明文存储在 JSON 文件里
            var jArray = JArray.FromObject(_motionTasks);
            // Only the JSON copy loses BuyerCookie; the in-memory tasks keep their cookie values.
            foreach (JObject item in jArray.OfType<JObject>())
                item.Remove("BuyerCookie");
            // The whole file is overwritten on each save, and a write failure is only logged.
            File.WriteAllText(UserDataService.Current.MotionTasksFile, jArray.ToString(Formatting.Indented));
        }
        catch (Exception ex)
        {
            _logService.Warning("保存动销订单记录失败: " + ex.Message);
        }
    }

    // ==================== 支付历史 ====================
    private void LoadPaymentHistory()
    {
        try
        {
            var filePath = UserDataService.Current.PaymentHistoryFile;
            if (!File.Exists(filePath)) return;
            // A null result leaves the history as is. Loaded entries are appended to whatever
            // _paymentHistory already holds.
            var history = JsonConvert.DeserializeObject<List<PaymentHistoryEntry>>(File.ReadAllText(filePath));
            if (history != null) _paymentHistory.AddRange(history);
        }
        catch (Exception ex) { _logService.Warning("加载支付历史失败：" + ex.Message); }
    }

    private void SavePaymentHistory()
    {
        // Serializes the full history list and replaces the file each time.
        try { File.WriteAllText(UserDataService.Current.PaymentHistoryFile, JsonConvert.SerializeObject(_paymentHistory, Formatting.Indented)); }
        catch (Exception ex) { _logService.Warning("保存支付历史失败：" + ex.Message); }
    }

    /// <summary>
    /// Adds at most one entry per OrderId and ignores tasks without an order id. Each new entry
    /// rewrites the history file at once.
    /// </summary>
    private void RecordPaymentHistory(MotionTaskItem task)
    {
        if (string.IsNullOrWhiteSpace(task.OrderId)) return;
        if (_paymentHistory.Any(x => x.OrderId == task.OrderId)) return;
        _paymentHistory.Add(new PaymentHistoryEntry
        {
            OrderId = task.OrderId,
            BuyerName = task.BuyerName,
            Amount = task.DisplayOrderAmount,
            PaidTime = task.PaidTime ?? DateTime.Now
        });
        SavePaymentHistory();
    }

    // ==================== 买手号 ====================
    private async void AddBuyerAccount_Click(object sender, RoutedEventArgs e)
    {
        // The dialog is built in code, and its text boxes are read back by position in the
        // StackPanel. Reordering or inserting children changes the indices 1, 3 and 5 used below.
        var dialog = new ContentDialog { Title = "添加买手号" };
        var sp = new StackPanel();
        sp.Children.Add(new TextBlock { Text = "买手号名称/备注:", Margin = new Thickness(0, 0, 0, 4) });
        sp.Children.Add(new TextBox { Name = "BuyerNameBox", Margin = new Thickness(0, 0, 0, 12) });
        sp.Children.Add(new TextBlock { Text = "手机号:", Margin = new Thickness(0, 0, 0, 4) });
        sp.Children.Add(new TextBox { Name = "BuyerPhoneBox", Margin = new Thickness(0, 0, 0, 12) });
        sp.Children.Add(new TextBlock { Text = "快手Cookie:", Margin = new Thickness(0, 0, 0, 4) });
        sp.Children.Add(new TextBox { Name = "BuyerCookieBox", AcceptsReturn = true, MinHeight = 80, TextWrapping = TextWrapping.Wrap });
        dialog.Content = sp;
        dialog.PrimaryButtonText = "添加";
        dialog.SecondaryButtonText = "取消";
        dialog.Owner = this;

        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            var name = ((TextBox)sp.Children[1]).Text.Trim();
            var phone = ((TextBox)sp.Children[3]).Text.Trim();
            var cookie = ((TextBox)sp.Children[5]).Text.Trim();

            // Values are checked after trimming, so whitespace-only input is rejected. Phone may
            // stay empty.
            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(cookie))
            {
                MessageBox.Show("名称和 Cookie 不能为空", "添加买手号", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // New accounts start checked, unlike accounts loaded at startup. The account is saved
            // before validation, so it is kept even when validation fails.
            var buyer = new BuyerAccount { Name = name, Phone = phone, Cookie = cookie, IsSelected = true };
            _buyerAccounts.Add(buyer);
            SaveBuyerAccounts();
            UpdateBuyerAccountStats();
            _logService.Info($"已添加买手号: {name}");
            // The validation result is not used here. The stats text is refreshed inside
            // ValidateBuyerAccountAsync.
            await ValidateBuyerAccountAsync(buyer);
        }
    }

    private async void ValidateBuyerAccounts_Click(object sender, RoutedEventArgs e)
    {
        if (_buyerAccounts.Count == 0) { MessageBox.Show("没有买手号需要验证", "验证买手号", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        // Iterates a snapshot, so adding or removing accounts during the awaits does not break the
        // loop.
        var buyers = _buyerAccounts.ToList();
        int success = 0, failed = 0;
        foreach (var buyer in buyers)
        {
            if (await ValidateBuyerAccountAsync(buyer)) success++; else failed++;
            // Waits 500 ms between accounts, so validating 10 accounts adds about 5 seconds on top
            // of the request time.
            await Task.Delay(500);
        }
        MessageBox.Show($"验证结果: 成功 {success}, 失败 {failed}", "验证买手号", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private async Task<bool> ValidateBuyerAccountAsync(BuyerAccount buyer)
    {
        // The status is set before the awaited call so progress shows during it. Stats are
        // refreshed after the call to reflect whatever the service changed.
        buyer.StatusText = "验证中...";
        var valid = await _motionService.ValidateBuyerAsync(buyer);
        UpdateBuyerAccountStats();
        return valid;
    }

    private void DeleteBuyerAccount_Click(object sender, RoutedEventArgs e)
    {
        var selected = _buyerAccounts.Where(b => b.IsSelected).ToList();
        if (selected.Count == 0) { MessageBox.Show("请先选择要删除的买手号", "删除买手号", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        if (MessageBox.Show($"确认删除选中的 {selected.Count} 个买手号?", "删除确认", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // Every checked account is removed after one confirmation, and the file is rewritten after
        // each removal.
        foreach (var b in selected) { _buyerAccounts.Remove(b); SaveBuyerAccounts(); }
        UpdateBuyerAccountStats();
        _logService.Info($"已删除 {selected.Count} 个买手号");
    }

    private async void ScanLoginBuyer_Click(object sender, RoutedEventArgs e)
    {
        var loginWindow = new Views.BuyerLoginWindow { Owner = this };
        // The login window is modal. Only a true dialog result with a non-blank cookie adds an
        // account.
        if (loginWindow.ShowDialog() != true) return;
        var cookie = loginWindow.ResultCookie;
        if (string.IsNullOrWhiteSpace(cookie)) return;

        // The default name uses the current count plus one; with 2 accounts it becomes 买手号3.
        var buyer = new BuyerAccount { Name = $"买手号{_buyerAccounts.Count + 1}", Phone = "", Cookie = cookie, IsSelected = true };
        _buyerAccounts.Add(buyer);
        SaveBuyerAccounts();
        UpdateBuyerAccountStats();
        _logService.Info($"已通过扫码添加买手号: {buyer.Name}");
        await ValidateBuyerAccountAsync(buyer);
    }

    private void LoadBuyerAccounts()
    {
        try
        {
            var filePath = UserDataService.Current.BuyerAccountsFile;
            _logService.Info("买手配置路径: " + filePath);
            if (!File.Exists(filePath)) return;
            var json = File.ReadAllText(filePath);
            var accounts = JsonConvert.DeserializeObject<List<BuyerAccount>>(json);
            if (accounts != null)
            {
                // Only the first account's cookie is summarized. The log shows its length and
                // whether did_gt and web-auth parts are present, never the cookie text. With no
                // accounts the summary is length 0, missing, false.
                var firstCookie = accounts.FirstOrDefault()?.Cookie ?? "";
                // Parts are split on ';' and trimmed. For example, "a=1; did_gt=x" yields
                // "did_gt=x", which counts as present.
                var didSummary = firstCookie
                    .Split(';', StringSplitOptions.RemoveEmptyEntries)
                    .Select(part => part.Trim())
                    .Any(part => part.StartsWith("did_gt=", StringComparison.OrdinalIgnoreCase)) ? "did_gt=<present>" : "did_gt=<missing>";
                var hasWebCookies = firstCookie.Contains("kuaishou.shop.b", StringComparison.OrdinalIgnoreCase) ||
                                    firstCookie.Contains("passToken=", StringComparison.OrdinalIgnoreCase);
                _logService.Info($"买手Cookie摘要: 长度={firstCookie.Length}, {didSummary}, webAuth={hasWebCookies}");
                foreach (var a in accounts)
                {
                    a.IsSelected = false;  // 启动时不预选，避免执行时误用
                    a.IsOnline = false;     // 启动时不确定是否在线
                    a.StatusText = "未验证";
                    _buyerAccounts.Add(a);
                }
                _logService.Info($"已加载 {accounts.Count} 个买手号");
            }
        }
        catch (Exception ex)
        {
            // Accounts added to _buyerAccounts before the failure remain.
            _logService.Error("加载买手号失败: " + ex.Message);
        }
    }

    private void SaveBuyerAccounts()
    {
        try
        {
            var filePath = UserDataService.Current.BuyerAccountsFile;
            // The ToList copy of the current accounts is what gets serialized, replacing the whole
            // file.
            var json = JsonConvert.SerializeObject(_buyerAccounts.ToList(), Formatting.Indented);
            File.WriteAllText(filePath, json);
            _logService.Info("买手配置已保存: " + filePath);
        }
        catch (Exception ex)
        {
            _logService.Error("保存买手号失败: " + ex.Message);
        }
    }

    private void ToggleBuyerSelection_Click(object sender, RoutedEventArgs e)
    {
        bool anySelected = _buyerAccounts.Any(b => b.IsSelected);
        // Acts as select-all or clear-all. If even 1 of 5 accounts is checked, all 5 are cleared;
        // only when none are checked are all checked.
        foreach (var b in _buyerAccounts) b.IsSelected = !anySelected;
        UpdateBuyerAccountStats();
    }

    private void BuyerSelectionChanged(object sender, RoutedEventArgs e) { UpdateBuyerAccountStats(); }

    private void UpdateBuyerAccountStats()
    {
        var total = _buyerAccounts.Count;
        var online = _buyerAccounts.Count(b => b.IsOnline);
        var selected = _buyerAccounts.Count(b => b.IsSelected);
        BuyerAccountStats.Text = $"总计: {total} | 在线: {online} | 选择: {selected}";
        // The address-panel text is updated only when that element exists.
        if (BuyerAddressSelectedText != null)
            BuyerAddressSelectedText.Text = $"选中 {selected} 个账号";
    }

    private static bool TryParseAddressId(string? value, out long addressId)
    {
        // Trims, then parses an invariant-culture integer and accepts only positive values. Null,
        // "abc", "0" and "-3" return false, though for "-3" the out value is still set to -3.
        return long.TryParse(value?.Trim(), System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out addressId) && addressId > 0;
    }

    private static bool HasStructuredAddress(BuyerAccount buyer)
    {
        // Only province, detail address, receiver and phone are required. City, district and town
        // are not checked.
        return !string.IsNullOrWhiteSpace(buyer.DefaultProvince) &&
               !string.IsNullOrWhiteSpace(buyer.DefaultDetailAddress) &&
               !string.IsNullOrWhiteSpace(buyer.DefaultReceiver) &&
               !string.IsNullOrWhiteSpace(buyer.DefaultPhone);
    }

    private void InitializeBuyerAddressSelectors()
    {
        try
        {
            // Regions.json is read from the application directory. When it is absent,
            // _buyerRegions keeps its current value.
            var regionFile = Path.Combine(AppContext.BaseDirectory, "Regions.json");
            if (File.Exists(regionFile))
            {
                var json = File.ReadAllText(regionFile);
                _buyerRegions = JsonConvert.DeserializeObject<List<RegionNode>>(json) ?? new List<RegionNode>();
            }
            BuyerProvinceBox.ItemsSource = _buyerRegions;
        }
        catch (Exception ex)
        {
            _logService?.Error("加载行政区划失败: " + ex.Message);
            // On failure the province box gets an empty list, so the cascade below has nothing to
            // select.
            BuyerProvinceBox.ItemsSource = Array.Empty<RegionNode>();
        }
    }

    private void ResetBuyerAddressCombo(ComboBox combo, bool enabled = false)
    {
        // Leaves the combo empty and, by default, disabled until a higher level fills it again.
        combo.ItemsSource = null;
        combo.SelectedItem = null;
        combo.IsEnabled = enabled;
    }

    private void BuyerProvince_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (BuyerProvinceBox.SelectedItem is not RegionNode province) return;

        // A new province clears every lower level. The district panel is shown again because the
        // 东莞市 path may have hidden it.
        ResetBuyerAddressCombo(BuyerCityBox);
        ResetBuyerAddressCombo(BuyerDistrictBox);
        ResetBuyerAddressCombo(BuyerTownBox);
        BuyerDistrictPanel.Visibility = Visibility.Visible;

        var municipalityNames = new[] { "北京市", "上海市", "天津市", "重庆市" };
        if (municipalityNames.Contains(province.Name))
        {
            // For the four municipalities, the province's grandchildren are flattened into one
            // synthetic city with the province's code and name. The city box then shows a single
            // locked item, and selecting index 0 raises the city SelectionChanged that fills the
            // district box.
            var syntheticCity = new RegionNode
            {
                Code = province.Code,
                Name = province.Name,
                Children = province.Children.SelectMany(c => c.Children).ToList()
            };
            BuyerCityBox.ItemsSource = new[] { syntheticCity };
            BuyerCityBox.SelectedIndex = 0;
            BuyerCityBox.IsEnabled = false;
            return;
        }

        BuyerCityBox.ItemsSource = province.Children;
        // The city box stays disabled when the province has no children.
        BuyerCityBox.IsEnabled = province.Children.Count > 0;
    }

    private void BuyerCity_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (BuyerCityBox.SelectedItem is not RegionNode city) return;

        ResetBuyerAddressCombo(BuyerDistrictBox);
        ResetBuyerAddressCombo(BuyerTownBox);
        var municipality = BuyerProvinceBox.SelectedItem is RegionNode selectedProvince &&
                           new[] { "北京市", "上海市", "天津市", "重庆市" }.Contains(selectedProvince.Name);
        var isDongguan = city.Name == "东莞市";

        if (isDongguan)
        {
            BuyerDistrictPanel.Visibility = Visibility.Collapsed;
            // The district level is skipped for this city. Towns come from its child named 东城街道
            // when present, otherwise from the city's own children.
            var townParent = city.Children.FirstOrDefault(d => d.Name == "东城街道") ?? city;
            BuyerTownBox.ItemsSource = townParent.Children;
            BuyerTownBox.IsEnabled = townParent.Children.Count > 0;
            return;
        }

        BuyerDistrictPanel.Visibility = Visibility.Visible;
        BuyerDistrictBox.ItemsSource = city.Children;
        BuyerDistrictBox.IsEnabled = city.Children.Count > 0;
        if (municipality && city.Children.Count == 0)
            BuyerTownBox.IsEnabled = false;
    }

    private void BuyerDistrict_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A cleared district selection, for example after a reset from a higher level, also clears
        // the town box.
        if (BuyerDistrictBox.SelectedItem is not RegionNode district)
        {
            ResetBuyerAddressCombo(BuyerTownBox);
            return;
        }

        BuyerTownBox.ItemsSource = district.Children;
        BuyerTownBox.IsEnabled = district.Children.Count > 0;
    }

    private void ApplyBuyerAddress_Click(object sender, RoutedEventArgs e)
    {
        var selectedBuyers = _buyerAccounts.Where(b => b.IsSelected).ToList();
        if (selectedBuyers.Count == 0)
        {
            MessageBox.Show("请先勾选要设置地址的买手 Cookie 账号",
                "收货地址设置", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var province = BuyerProvinceBox.SelectedItem as RegionNode;
        var city = BuyerCityBox.SelectedItem as RegionNode;
        // The district is read only while its panel is visible, so on the 东莞市 path it is null. The
        // check below does not require it.
        var district = BuyerDistrictPanel.Visibility == Visibility.Visible
            ? BuyerDistrictBox.SelectedItem as RegionNode
            : null;
        var town = BuyerTownBox.SelectedItem as RegionNode;
        var detail = BuyerAddressDetailBox.Text.Trim();
        var receiver = BuyerAddressReceiverBox.Text.Trim();
        var phone = BuyerAddressPhoneBox.Text.Trim();

        // Province, city, town and detail are required, but the district is optional.
        if (province == null || city == null || town == null || string.IsNullOrWhiteSpace(detail))
        {
            MessageBox.Show("请完整选择省、市、镇/街道并填写详细地址",
                "收货地址设置", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (string.IsNullOrWhiteSpace(receiver))
        {
            MessageBox.Show("请填写收件人", "收货地址设置", MessageBoxButton.OK, MessageBoxImage.Warning);
            BuyerAddressReceiverBox.Focus();
            return;
        }
        // The phone must be a 1 followed by exactly 10 digits. Spaces or a +86 prefix fail.
        if (!Regex.IsMatch(phone, @"^1\d{10}$"))
        {
            MessageBox.Show("请输入有效的 11 位手机号码", "收货地址设置", MessageBoxButton.OK, MessageBoxImage.Warning);
            BuyerAddressPhoneBox.Focus();
            return;
        }

        // A city with the province's own name, as in the synthetic municipality city, is left out.
        // For example, 北京市 plus 北京市 is written once.
        var fullAddress = string.Join("",
            new[] { province.Name, city.Name == province.Name ? "" : city.Name, district?.Name ?? "", town.Name, detail });
        // Every checked buyer gets the same address, replacing any earlier defaults.
        foreach (var buyer in selectedBuyers)
        {
            buyer.DefaultProvince = province.Name;
            buyer.DefaultCity = city.Name;
            buyer.DefaultDistrict = district?.Name ?? "";
            buyer.DefaultTown = town.Name;
            buyer.DefaultDetailAddress = detail;
            buyer.DefaultReceiver = receiver;
            buyer.DefaultPhone = phone;
        }

        // The accounts file is written once, after all buyers are updated.
        SaveBuyerAccounts();
        UpdateBuyerAccountStats();
        _logService.Info($"已将收货地址应用到 {selectedBuyers.Count} 个买手账号: {fullAddress}");
        MessageBox.Show($"已为 {selectedBuyers.Count} 个买手账号设置收货地址", "收货地址设置",
            MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
