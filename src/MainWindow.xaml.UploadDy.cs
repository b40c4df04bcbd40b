/*
 * Manages the main window's shop product list: bulk selection, import with merging by product id,
 * clearing, shuffling, image preview, and a low-price check of rows against their source pages.
 * Import parses the files off the UI thread, merges the result into a copy of the current list,
 * then swaps it in, redraws the grid and saves a snapshot. The low-price check picks cheap rows
 * with a source id and runs a node script on them in the background. It then reads the script's
 * CSV of page prices and marks and unticks rows whose price differs too much. Bulk tick changes
 * set _suppressDySnapshot, and a single snapshot save follows once the flag is cleared.
 * _dyPriceVerified persists across clicks, so each later check moves on to rows not yet checked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using KuaishouUploader.Models;
using KuaishouUploader.Services;
using KuaishouUploader.ViewModels;
using ModernWpf.Controls;

namespace KuaishouUploader;

public partial class MainWindow
{
    /// <summary>
    /// Only rows priced above 0 and at or below this value (inclusive) are candidates for the
    /// low-price check.
    /// </summary>
    private const decimal VerifyPriceThreshold = 15m;
    /// <summary>
    /// Upper bound on rows sent to the verify script per click; candidates beyond it are only
    /// counted in the summary.
    /// </summary>
    private const int VerifyBatchLimit = 60;
    // Rows that a low-price check has already covered, so the next click takes the unchecked ones.
    private readonly HashSet<Product> _dyPriceVerified = new();
    /// <summary>
    /// Relative tolerance against the scraped price: with a scraped price of 10, a page price of
    /// 12.5 gives 0.25 and is flagged, while 12 gives exactly 0.2 and counts as consistent.
    /// </summary>
    private const decimal PriceMismatchRatio = 0.2m;

    /// <summary>向下全选。</summary>
    private void DySelectDown_Click(object sender, RoutedEventArgs e)
    {
        // A negative anchor means no row is clicked or ticked, so there is nothing to extend the
        // selection from.
        var anchor = GetDyAnchorIndex();
        if (anchor < 0)
        {
            MessageBox.Show("请先点击（或勾选）一行商品，再执行向下全选。", "抖店上货", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var list = MainViewModel.Instance.DouyinProducts;
        // Each tick change would otherwise trigger its own snapshot save; the flag is reset in
        // finally so an exception cannot leave saving switched off.
        _suppressDySnapshot = true;
        try
        {
            for (var i = anchor; i < list.Count; i++)
                list[i].IsSelected = true;
        }
        finally
        {
            _suppressDySnapshot = false;
        }

        UpdateDySelectionLabel();
        SaveDouyinProductListSnapshot();
    }

    private async void DyImportProducts_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new ContentDialog
        {
            Title = "选择导入方式（抖店）",
            Content = "请选择商品货源导入方式。",
            PrimaryButtonText = "选择文件",
            SecondaryButtonText = "选择文件夹",
            CloseButtonText = "取消"
        };

        var result = await dialog.ShowAsync();

        // None is the close button, so cancelling the dialog leaves the status bar and progress
        // bar untouched.
        if (result == ContentDialogResult.None) return;

        DyStatusBarText.Text = "正在导入商品...";
        DyUploadProgressBar.IsIndeterminate = true;

        // Progress captures the UI synchronization context when it is built here, so reports
        // raised by the parser on the pool thread update the label on the UI thread.
        var progress = new Progress<(int Current, int Total)>(p =>
        {
            DyProgressText.Text = $"正在导入: {p.Current}/{p.Total}";
        });

        try
        {
            List<Product> products;
            string? importHint;

            if (result == ContentDialogResult.Primary)
            {
                var fileDialog = new Microsoft.Win32.OpenFileDialog
                {
                    Title = "选择商品货源文件，可多选",
                    Filter = "商品货源文件 (*.json;*.txt)|*.json;*.txt|所有文件 (*.*)|*.*",
                    Multiselect = true
                };

                if (fileDialog.ShowDialog() != true)
                {
                    DyStatusBarText.Text = "已取消导入";
                    return;
                }
                DyStatusBarText.Text = $"正在导入文件商品（{fileDialog.FileNames.Length} 个文件）...";
                _logService.Info($"[抖店] 开始导入商品文件: {fileDialog.FileNames.Length} 个文件");

                importHint = FolderNameOf(fileDialog.FileNames.FirstOrDefault());
                // The parser runs on a pool thread; FileNames is read inside the lambda, but the
                // dialog has already closed by then.
                products = await Task.Run(() => _productParser.ImportFromFilesAsync(fileDialog.FileNames.ToList(), progress));
            }
            else
            {
                using var folderDialog = new System.Windows.Forms.FolderBrowserDialog()
                {
                    Description = "选择商品货源文件夹"
                };

                if (folderDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                {
                    DyStatusBarText.Text = "已取消导入";
                    return;
                }
                DyStatusBarText.Text = "正在导入文件夹商品...";
                _logService.Info("[抖店] 开始导入商品文件夹: " + folderDialog.SelectedPath);

                importHint = FolderNameOf(folderDialog.SelectedPath);
                products = await Task.Run(() => _productParser.ImportFromDirectoryAsync(folderDialog.SelectedPath, progress));
            }

            // The user picks whether to add to the current list, create a new one, or cancel; the
            // import hint is passed along, and for NewList the returned name is used as the new
            // list's name.
            var (target, listName) = await AskImportTargetAsync(SourcePlatform.Douyin, products.Count, importHint);
            if (target == ImportTarget.Cancel) { DyStatusBarText.Text = "已取消导入"; _logService.Info("[抖店] 已取消导入（未选择货源列表）"); return; }
            if (target == ImportTarget.NewList)
            {
                // After switching, DouyinProducts holds the new list, so the merge below appends
                // to it rather than to the list that was open before.
                var created = SourceLibraryService.Create(SourcePlatform.Douyin, listName!);
                await SwitchSourceListAsync(SourcePlatform.Douyin, created.Id);
                _logService.Info($"[抖店] 新建货源列表「{created.Name}」并切换过去，准备导入 {products.Count} 个商品");
            }

            // 追加到当前抖店货源列表
            var existing = MainViewModel.Instance.DouyinProducts.ToList();
            // The merge works on a plain copy off the UI thread; the observable collection is only
            // replaced afterwards via SetDouyinProducts.
            await Task.Run(() =>
            {
                // Maps each dedup id to its first index in the existing list, case-insensitively;
                // rows with blank ids are never matched and always appended.
                var idIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                for (var i = 0; i < existing.Count; i++)
                {
                    var id = GetDedupProductId(existing[i]);
                    if (!string.IsNullOrWhiteSpace(id) && !idIndex.ContainsKey(id))
                        idIndex[id] = i;
                }

                foreach (var product in products)
                {
                    var pid = GetDedupProductId(product);
                    // A matching id replaces the old row in place and keeps its position. For
                    // example, existing [A(id x), B(id y)] plus imported [x2(id x), C(id z)] gives
                    // [x2, B, C].
                    if (!string.IsNullOrWhiteSpace(pid) && idIndex.TryGetValue(pid, out var oldIndex))
                    {
                        product.RowIndex = existing[oldIndex].RowIndex;
                        existing[oldIndex] = product;
                    }
                    else
                    {
                        product.RowIndex = existing.Count + 1;
                        existing.Add(product);
                        if (!string.IsNullOrWhiteSpace(pid))
                            idIndex[pid] = existing.Count - 1;
                    }
                }

                // Renumbers RowIndex to 1..n so positions stay contiguous whatever the merge did.
                for (var i = 0; i < existing.Count; i++)
                    existing[i].RowIndex = i + 1;
            });

            MainViewModel.Instance.SetDouyinProducts(existing);
            RefreshDyProductGrid();
            SaveDouyinProductListSnapshot();

            // The source list's stored count and the list UI are refreshed after the grid, so they
            // reflect the merged total.
            SyncSourceListCount(SourcePlatform.Douyin);
            RefreshSourceListUi(SourcePlatform.Douyin);

            DyStatusBarText.Text = $"已导入本次商品 {products.Count} 个，当前共 {existing.Count} 个";
            _logService.Success($"[抖店] 商品导入完成: 本次 {products.Count} 个，当前 {existing.Count} 个");
        }
        catch (Exception ex)
        {
            DyStatusBarText.Text = "导入失败";
            _logService.Error("[抖店] 商品导入失败: " + ex.Message);
            MessageBox.Show("导入失败: " + ex.Message, "导入货源", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            DyUploadProgressBar.IsIndeterminate = false;
            DyProgressText.Text = "";
        }
    }

    private void DyClearProducts_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show("确认清空抖店货源列表?", "确认", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
        {
            // Clears both the in-memory collection and the stored list, so nothing is restored on
            // the next start.
            MainViewModel.Instance.DouyinProducts.Clear();
            _settingsService.ClearDouyinProductList();
            RefreshDyProductGrid();
            SyncSourceListCount(SourcePlatform.Douyin);
            RefreshSourceListUi(SourcePlatform.Douyin);
        }
    }

    /// <summary>
    /// 复核低价货源：按 SourceId（1688 offerId）逐个打开 1688 详情页读显示价，
    /// 与抓取价比对；差异过大的标红并取消勾选。
    /// </summary>
    private async void DyVerifyLowPrice_Click(object sender, RoutedEventArgs e)
    {
        var all = MainViewModel.Instance.DouyinProducts;
        var selected = all.Where(p => p.IsSelected).ToList();
        // Scope is the ticked rows when any are ticked, otherwise the whole list. Rows an earlier
        // click already checked go last, so clicking again moves on to the rest; within each part
        // the cheapest rows come first, so the batch limit cuts off the dearer ones.
        var candidates = (selected.Count > 0 ? selected : all.ToList())
            .Where(p => p.Price > 0m && p.Price <= VerifyPriceThreshold
                     && !string.IsNullOrWhiteSpace(p.SourceId))
            .OrderBy(p => _dyPriceVerified.Contains(p)).ThenBy(p => p.Price).ThenBy(p => p.RowIndex)
            .ToList();

        if (candidates.Count == 0)
        {
            MessageBox.Show(
                $"当前范围里没有货源价 ≤ {VerifyPriceThreshold:0.##} 元的商品，无需复核。\n\n"
                + "（只复核便宜货源：贵价货源极少出现「商家标错价」，逐个开页面太慢。）",
                "复核低价", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // At most VerifyBatchLimit rows are checked per click. The rest not yet checked are only
        // counted and reported.
        var targets = candidates.Take(VerifyBatchLimit).ToList();
        // Counts only unchecked candidates beyond the batch, so rows checked on earlier clicks do
        // not inflate the "remaining" figure.
        var remaining = candidates.Skip(targets.Count).Count(p => !_dyPriceVerified.Contains(p));

        var node = NodeResolver.Resolve();
        if (node == null)
        {
            MessageBox.Show(
                "未找到 node.exe，无法做 1688 现价复核。\n\n"
                + "任选其一：\n"
                + "1) 安装 Node.js（https://nodejs.org，装完重启本程序）；\n"
                + "2) 设环境变量 KS_NODE 指向 node.exe 的完整路径。",
                "复核低价", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var script = LocateToolScript("_p1688_verify.js");
        if (script == null)
        {
            MessageBox.Show("找不到 tools\\_p1688_verify.js，请确认程序目录完整。",
                "复核低价", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The timestamp only varies per second; RunPriceVerify deletes any existing file at this
        // path first, so a stale result cannot be read.
        var csv = Path.Combine(Path.GetTempPath(), $"dy_p1688_verify_{DateTime.Now:HHmmss}.csv");
        // Distinct collapses rows sharing one source id into a single lookup; the ids are joined
        // with commas as one argument.
        var ids = string.Join(",", targets.Select(p => p.SourceId.Trim()).Distinct());
        _logService.Info($"[抖店][复核] 开始：{targets.Count} 个低价商品（货源价 ≤ {VerifyPriceThreshold:0.##} 元）");

        string? runError;
        try
        {
            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            // Runs the blocking process wait on a pool thread; the wait cursor is restored in
            // finally even if the run throws.
            runError = await Task.Run(() => RunPriceVerify(node, script, ids, csv));
        }
        finally { System.Windows.Input.Mouse.OverrideCursor = null; }

        if (runError != null)
        {
            _logService.Error("[抖店][复核] 失败: " + runError);
            MessageBox.Show("复核没跑完：\n\n" + runError, "复核低价",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        Dictionary<string, string> pagePrices;
        try { pagePrices = ReadVerifyCsv(csv); }
        catch (Exception ex)
        {
            _logService.Error("[抖店][复核] 结果读取失败: " + ex.Message);
            MessageBox.Show("复核结果读取失败：" + ex.Message, "复核低价", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var mismatched = new List<Product>();
        var unknown = new List<Product>();
        var consistent = 0;

        foreach (var p in targets)
        {
            var id = p.SourceId.Trim();
            // A missing or blank page price means the page could not be read, so the row is
            // cleared of any earlier flag and counted as unknown rather than mismatched.
            if (!pagePrices.TryGetValue(id, out var pageRaw) || string.IsNullOrWhiteSpace(pageRaw))
            {
                // 详情页取不到价格 = 页面打不开或风控，不能据此判定"不符"
                p.PriceAuditBad = false;
                p.PriceAuditNote = "";
                unknown.Add(p);
                continue;
            }
            // A page value that does not parse, or parses to zero or less, is treated the same way
            // as a missing one.
            if (!TryParseYuan(pageRaw, out var pagePrice) || pagePrice <= 0m)
            {
                p.PriceAuditBad = false;
                p.PriceAuditNote = "";
                unknown.Add(p);
                continue;
            }

            // The price gap is taken relative to the scraped price, which is above zero for every
            // candidate, so the division cannot hit zero.
            var off = Math.Abs(pagePrice - p.Price) / p.Price;
            if (off > PriceMismatchRatio)
            {
                p.PriceAuditBad = true;
                p.PriceAuditNote =
                    $"1688 现价 ¥{pagePrice:0.00}，抓取价只有 ¥{p.Price:0.00}（差 {off * 100:0}%）。\n"
                  + "商家很可能改过价，按旧价上架会亏本 —— 请重新抓该货源或手工定价。";
                mismatched.Add(p);
            }
            else
            {
                p.PriceAuditBad = false;
                p.PriceAuditNote = "";
                consistent++;
            }
        }

        // Every row in the batch is recorded, unknown ones included, so the next click sorts them
        // behind rows not yet checked.
        foreach (var p in targets) _dyPriceVerified.Add(p);

        // 异常的直接取消勾选，免得动态改价前没看就上架去了
        if (mismatched.Count > 0)
        {
            // Unticking rows fires change events; the flag keeps them from each saving, and one
            // save follows.
            _suppressDySnapshot = true;
            try { foreach (var p in mismatched) p.IsSelected = false; }
            finally { _suppressDySnapshot = false; }
            UpdateDySelectionLabel();
            SaveDouyinProductListSnapshot();
        }

        foreach (var p in mismatched)
            _logService.Warning($"[抖店][复核] 价格不符: {p.Title} | 抓取 ¥{p.Price:0.00} vs 现价 {pagePrices[p.SourceId.Trim()]}（已取消勾选）");
        _logService.Success($"[抖店][复核] 完成：核对 {targets.Count} 个，一致 {consistent}，异常 {mismatched.Count}，未取到页面价 {unknown.Count}");

        var lines =
            $"已核对 {targets.Count} 个低价货源：\n\n"
          + $"· 价格一致：{consistent}\n"
          + $"· 价格不符（已标红并取消勾选）：{mismatched.Count}\n"
          + $"· 页面打不开/取不到价：{unknown.Count}";
        if (remaining > 0)
            lines += $"\n\n还有 {remaining} 个候选没核（每批最多 {VerifyBatchLimit} 个），再点一次「复核低价」继续。";
        if (mismatched.Count > 0)
        {
            // At most six mismatched rows are listed in the dialog; the log above has them all.
            lines += "\n\n" + string.Join("\n", mismatched.Take(6)
                .Select(p => $"· {p.Title}：¥{p.Price:0.00} → 现价 {pagePrices[p.SourceId.Trim()]}"));
        }
        MessageBox.Show(lines, "复核低价", MessageBoxButton.OK,
            mismatched.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
    }

    /// <summary>定位 tools 目录脚本：优先程序目录旁的 tools（发布包），否则 ../../../tools（源码运行）</summary>
    private static string? LocateToolScript(string fileName)
    {
        // Checks for a tools folder beside the executable first.
        var beside = Path.Combine(AppContext.BaseDirectory, "tools", fileName);
        if (File.Exists(beside)) return beside;

        // Falls back to three levels above the base directory, for example from
        // bin/Debug/<framework>/ back up to the project folder.
        var candidate = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "tools", fileName));
        return File.Exists(candidate) ? candidate : null;
    }

    /// <summary>阻塞执行；返回 null = 跑完且产出了结果 CSV，否则返回错误原因</summary>
    private static string? RunPriceVerify(string node, string script, string ids, string csv)
    {
        // The script's own folder becomes the working directory, so relative paths inside the
        // script resolve next to it.
        var workDir = Path.GetDirectoryName(script) ?? AppContext.BaseDirectory;
        try
        {
            // Deleting any old result first means the later File.Exists check only passes for
            // output written by this run.
            if (File.Exists(csv)) File.Delete(csv);

            var psi = new System.Diagnostics.ProcessStartInfo(node)
            {
                WorkingDirectory = workDir,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = System.Text.Encoding.UTF8,
                StandardErrorEncoding = System.Text.Encoding.UTF8
            };
            // 走 ArgumentList：逗号/等号原样递给 node，不受 Windows 命令行转义规则影响
            psi.ArgumentList.Add(script);
            // The ids go as a single argument, which the script receives as one comma-joined
            // string.
            psi.ArgumentList.Add(ids);
            psi.ArgumentList.Add(csv);
            psi.Environment["PYTHONIOENCODING"] = "utf-8";

            using var proc = System.Diagnostics.Process.Start(psi);
            if (proc == null) return "node 进程启动失败";

            // Both streams are drained asynchronously before waiting, so a full output pipe cannot
            // stall the child while this thread waits for it to exit.
            var readOut = proc.StandardOutput.ReadToEndAsync();
            var readErr = proc.StandardError.ReadToEndAsync();
            // On timeout the whole process tree is killed, and the kill's own errors are ignored,
            // so any children the script started end too.
            if (!proc.WaitForExit((int)DyPriceAuditTimeout.TotalMilliseconds))
            {
                try { proc.Kill(entireProcessTree: true); } catch { }
                return $"超时（>{DyPriceAuditTimeout.TotalMinutes:0} 分钟），已终止";
            }
            // 等读取任务收尾
            var errOut = readErr.GetAwaiter().GetResult();
            readOut.GetAwaiter().GetResult();

            // Success is judged by the result file existing, not by the exit code.
            if (!File.Exists(csv))
                return "脚本没有产出结果文件。" + (string.IsNullOrWhiteSpace(errOut) ? "" : "\n" + errOut.Trim());
            return null;
        }
        catch (Exception ex) { return ex.Message; }
    }

    /// <summary>读复核结果 CSV：offerId → 页面显示价</summary>
    private static Dictionary<string, string> ReadVerifyCsv(string path)
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        // Skip(1) drops the header line; a repeated header row with "offerId" in the first column
        // is also skipped below.
        foreach (var line in File.ReadAllLines(path, System.Text.Encoding.UTF8).Skip(1))
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            var fields = SplitCsvLine(line);
            if (fields.Count < 2) continue;
            var id = fields[0].Trim();
            if (id.Length == 0 || id == "offerId") continue;
            // When an id appears on several lines, the last one wins.
            map[id] = fields[1].Trim();
        }
        return map;
    }

    /// <summary>
    /// Splits one CSV line, honouring quotes and doubled quotes. For example, a,"b,""c""" gives a
    /// and b,"c"; fields are not trimmed here, and quotes spanning line breaks are not handled.
    /// </summary>
    private static List<string> SplitCsvLine(string line)
    {
        var fields = new List<string>();
        var cur = new System.Text.StringBuilder();
        var inQuote = false;
        for (var i = 0; i < line.Length; i++)
        {
            var ch = line[i];
            if (ch == '"')
            {
                if (inQuote && i + 1 < line.Length && line[i + 1] == '"') { cur.Append('"'); i++; }
                else inQuote = !inQuote;
            }
            else if (ch == ',' && !inQuote)
            {
                fields.Add(cur.ToString()); cur.Clear();
            }
            else cur.Append(ch);
        }
        fields.Add(cur.ToString());
        return fields;
    }

    /// <summary>只保留数字和小数点后解析价格，如 "¥30.01" / "30"</summary>
    private static bool TryParseYuan(string raw, out decimal value)
    {
        // Keeps only digits and dots: "¥30.01" becomes 30.01 and "1,200" becomes 1200, but a range
        // like "3.5-4.2" becomes "3.54.2", which fails to parse and is reported as unknown.
        var s = new string((raw ?? "").Where(ch => char.IsDigit(ch) || ch == '.').ToArray());
        return decimal.TryParse(s, System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture, out value);
    }

    private void DySelectAll_Click(object sender, RoutedEventArgs e)
    {
        // 批量改勾选会触发 PropertyChanged，避免每条都落盘
        _suppressDySnapshot = true;
        try { MainViewModel.Instance.DouyinSelectAll(); }
        finally { _suppressDySnapshot = false; }
        UpdateDySelectionLabel();
        SaveDouyinProductListSnapshot();
    }

    private void DyInvertSelect_Click(object sender, RoutedEventArgs e)
    {
        _suppressDySnapshot = true;
        try { MainViewModel.Instance.DouyinInvertSelection(); }
        finally { _suppressDySnapshot = false; }
        UpdateDySelectionLabel();
        SaveDouyinProductListSnapshot();
    }

    private void DyPreview_Click(object sender, RoutedEventArgs e)
    {
        // Opens the grid's highlighted row rather than the ticked ones, and only http or https
        // image URLs are handed to the shell.
        var product = DyProductGrid.SelectedItem as Product;
        if (product != null && !string.IsNullOrEmpty(product.MainImageUrl)
            && Uri.TryCreate(product.MainImageUrl.Trim(), UriKind.Absolute, out var imageUri)
            && (imageUri.Scheme == Uri.UriSchemeHttp || imageUri.Scheme == Uri.UriSchemeHttps))
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(imageUri.AbsoluteUri) { UseShellExecute = true });
        }
    }

    private void DyShuffle_Click(object sender, RoutedEventArgs e)
    {
        var products = MainViewModel.Instance.DouyinProducts.ToList();
        var rnd = new Random();
        // Fisher–Yates shuffle: each position from the end swaps with a random index at or below
        // it, giving every order the same chance.
        for (int i = products.Count - 1; i > 0; i--)
        {
            int j = rnd.Next(i + 1);
            (products[i], products[j]) = (products[j], products[i]);
        }
        // RowIndex is renumbered to the new order so the grid and the saved snapshot agree.
        for (int i = 0; i < products.Count; i++)
        {
            products[i].RowIndex = i + 1;
        }

        MainViewModel.Instance.SetDouyinProducts(products);
        RefreshDyProductGrid();
        SaveDouyinProductListSnapshot();
        DyStatusBarText.Text = "商品顺序已打乱";
    }
}
