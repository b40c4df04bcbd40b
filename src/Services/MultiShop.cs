/*
 * Splits products across shops, then folds each product's per-shop upload progress back into that
 * product's display fields. MultiShopAssignment.Plan deals products to shops in turn in single
 * mode. MultiShopProductView.Build groups product-shop pairs into one view per product, and upload
 * code reports per-shop text, percent and outcome through that view. Each report takes the same
 * lock and rewrites the product's TargetShop, ProgressText, ProgressPercent and Status. Once every
 * expected shop has finished, the final status comes from the outcome counters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace KuaishouUploader.Services
{
    /// <summary>
    /// 店铺分配的“纯函数”（无 IO / 无 UI）。
    /// </summary>
    public static class MultiShopAssignment
    {
        public const string ModeAll = "all";
        public const string ModeSingle = "single";

        /// <summary>
        /// Null input, surrounding blanks and letter case are all tolerated, e.g. " Single " counts
        /// as single mode.
        /// </summary>
        public static bool IsSingleShopMode(string? mode)
            => string.Equals(mode?.Trim(), ModeSingle, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// 在若干合法店铺间**循环**分配（第 i 件 → 第 (i mod N) 家），允许同一店铺拿多件。
        /// 非 single → 返回 null。
        /// </summary>
        public static Dictionary<string, List<T>>? Plan<T>(string? mode, IReadOnlyList<T> products, IReadOnlyList<string> shopNames)
        {
            if (!IsSingleShopMode(mode)) return null;
            var plan = new Dictionary<string, List<T>>(StringComparer.OrdinalIgnoreCase);
            // Blank names are dropped, and names that differ only in case collapse into one key.
            foreach (var n in shopNames)
                if (!string.IsNullOrWhiteSpace(n) && !plan.ContainsKey(n)) plan[n] = new List<T>();
            // With no usable shop, the empty plan is returned rather than null, and no product is
            // assigned.
            if (plan.Count == 0) return plan;
            var keys = new List<string>(plan.Keys);
            for (int i = 0; i < products.Count; i++)
                plan[keys[i % keys.Count]].Add(products[i]);
            return plan;
        }
    }

    /// <summary>
    /// 一主任务 × N 店铺的 UI 聚合：
    /// <para>· 表格一行展示一个主任务（Product.TargetShop 标明多店）</para>
    /// <para>· 进度百分比 = 所有店的**最小**值（最慢的那家决定整体进度）</para>
    /// <para>· 进度文字区分店铺：“店铺A:文字 | 店铺B:文字”</para>
    /// <para>· 状态：全完成后由 ResolveFinalStatus 判定（成功/部分成功/失败/已跳过/已取消）</para>
    /// </summary>
    public sealed class MultiShopProductView
    {
        /// <summary>
        /// _gate guards _slots and all writes to Product; the counters are also raised under it but
        /// read with Volatile, so ResolveFinalStatus can run without the lock.
        /// </summary>
        private readonly object _gate = new();
        private readonly Dictionary<string, ShopSlot> _slots;
        private int _finishedShops;
        private int _successShops, _failedShops, _skippedShops, _canceledShops;

        private MultiShopProductView(Models.Product product, string shopLabel, int expectedShops, IEnumerable<string> shopNames)
        {
            Product = product;
            ShopLabel = shopLabel;
            ExpectedShops = expectedShops;
            _slots = new Dictionary<string, ShopSlot>(StringComparer.OrdinalIgnoreCase);
            foreach (var n in shopNames) _slots[n] = new ShopSlot();
        }

        public Models.Product Product { get; }
        public string ShopLabel { get; }
        public int ExpectedShops { get; }
        public bool IsMultiShop => ExpectedShops > 1;
        public int FinishedShops => Volatile.Read(ref _finishedShops);

        /// <summary>该店是否已处理完（成功/失败/跳过/取消），供调度器跳过已做店铺。</summary>
        public bool IsShopHandled(string shopName)
        {
            if (string.IsNullOrWhiteSpace(shopName)) return false;
            lock (_gate)
                return _slots.TryGetValue(shopName, out var s) && s.Outcome != UploadItemOutcome.None;
        }

        /// <summary>从“主任务×店铺”的拆分结果构建聚合器，多店时把店铺标签写回主任务的 TargetShop。</summary>
        public static Dictionary<Models.Product, MultiShopProductView> Build(IEnumerable<(Models.Product product, string shop)> pairs)
        {
            var shopsByProduct = new Dictionary<Models.Product, List<string>>();
            foreach (var (product, shop) in pairs)
            {
                // Null products are skipped; a product whose shops are all blank still gets a
                // view, with zero expected shops.
                if (product == null) continue;
                if (!shopsByProduct.TryGetValue(product, out var list)) shopsByProduct[product] = list = new List<string>();
                if (!string.IsNullOrWhiteSpace(shop) && !list.Contains(shop, StringComparer.OrdinalIgnoreCase)) list.Add(shop);
            }

            var dict = new Dictionary<Models.Product, MultiShopProductView>();
            foreach (var (product, shops) in shopsByProduct)
            {
                var label = BuildShopLabel(shops);
                var view = new MultiShopProductView(product, label, shops.Count, shops);
                dict[product] = view;
                // Apply later writes ShopLabel into TargetShop on every update, whatever the shop
                // count.
                if (shops.Count > 1 && !string.IsNullOrWhiteSpace(label)) product.TargetShop = label;
            }
            return dict;
        }

        /// <summary>1 家 → 店铺名；2 家 → "A+B"；N 家 → "A 等NN店"（表格免得撑爆）。</summary>
        public static string BuildShopLabel(List<string> shops)
        {
            if (shops == null || shops.Count == 0) return "";
            if (shops.Count == 1) return shops[0];
            if (shops.Count == 2) return shops[0] + "+" + shops[1];
            return $"{shops[0]} 等{shops.Count}店";
        }

        public void SetText(string shopName, string text)
        {
            // An unknown shop name gets a new slot through Slot, and that slot then also counts
            // toward the minimum percent.
            lock (_gate) { Slot(shopName).Text = text ?? ""; Apply(); }
        }

        public void SetProgress(string shopName, int percent)
        {
            // Example: 130 is stored as 100 and -5 as 0.
            lock (_gate) { Slot(shopName).Percent = Math.Clamp(percent, 0, 100); Apply(); }
        }

        public void MarkFinished(string shopName, UploadItemOutcome outcome)
        {
            lock (_gate)
            {
                Slot(shopName).Outcome = outcome;
                // FinishedShops rises on every call, including for a None outcome, which raises no
                // outcome counter.
                Interlocked.Increment(ref _finishedShops);
                switch (outcome)
                {
                    case UploadItemOutcome.Success: Interlocked.Increment(ref _successShops); break;
                    case UploadItemOutcome.Failed: Interlocked.Increment(ref _failedShops); break;
                    case UploadItemOutcome.Skipped: Interlocked.Increment(ref _skippedShops); break;
                    case UploadItemOutcome.Canceled: Interlocked.Increment(ref _canceledShops); break;
                }
                Apply();
            }
        }

        /// <summary>追加单店错误信息到主任务（便于失败排查看见是哪家店失败、为什么）。</summary>
        public void AppendError(string shopName, string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return;
            // The shop tag makes the same message from two shops two distinct lines.
            var line = "[" + shopName + "] " + message;
            lock (_gate)
            {
                var cur = Product.ErrorMessage ?? "";
                // 同一店铺的同一条错误只保留一份
                if (cur.Contains(line, StringComparison.Ordinal)) return;
                // Lines are joined by Environment.NewLine, and the Ordinal check above matches on
                // the whole tagged line.
                Product.ErrorMessage = string.IsNullOrWhiteSpace(cur) ? line : cur + Environment.NewLine + line;
            }
        }

        /// <summary>
        /// Must be called with _gate held because it may add to _slots; lookups ignore case, like
        /// the dictionary built in the constructor.
        /// </summary>
        private ShopSlot Slot(string shopName)
        {
            if (!_slots.TryGetValue(shopName, out var s)) _slots[shopName] = s = new ShopSlot();
            return s;
        }

        /// <summary>
        /// Runs under _gate after every change and rebuilds the product fields from all slots.
        /// </summary>
        private void Apply()
        {
            var parts = new List<string>();
            foreach (var kv in _slots)
                if (!string.IsNullOrWhiteSpace(kv.Value.Text))
                    parts.Add(kv.Key + ":" + kv.Value.Text);

            Product.TargetShop = ShopLabel;
            // With no slot text, the previous ProgressText is left unchanged; longer joined text
            // is cut to 90 characters plus "...".
            if (parts.Count > 0)
            {
                var text = string.Join(" | ", parts);
                Product.ProgressText = text.Length > 90 ? text.Substring(0, 90) + "..." : text;
            }

            if (FinishedShops < ExpectedShops)
            {
                // Example: shops at 40 and 80 percent show 40 until every expected shop has
                // finished.
                Product.ProgressPercent = _slots.Count == 0 ? 0 : _slots.Values.Min(s => s.Percent);
                // A product already marked canceled keeps that status while uploads are still
                // reporting.
                if (Product.Status != "已取消") Product.Status = "上传中";
            }
            else
            {
                Product.ProgressPercent = 100;
                Product.Status = ResolveFinalStatus();
            }
        }

        /// <summary>
        /// 按本视图持有的各店计数得出多店聚合的最终状态。
        /// </summary>
        public string ResolveFinalStatus()
        {
            // Clamping to 1 keeps a view with zero expected shops from counting as a full success,
            // since 0 >= 0 would otherwise match.
            int total = Math.Max(1, ExpectedShops);
            int okCount = Volatile.Read(ref _successShops);
            int failCount = Volatile.Read(ref _failedShops);
            int skipCount = Volatile.Read(ref _skippedShops);
            int cancelCount = Volatile.Read(ref _canceledShops);

            // Cancellation wins only when no shop succeeded or failed, even if some shops were
            // skipped.
            if (cancelCount > 0 && okCount == 0 && failCount == 0) return "已取消";
            if (okCount >= total) return "成功";
            if (failCount >= total) return "失败";
            if (skipCount >= total) return "已跳过(品牌检测未通过)";
            // Example: one success and two failures give partial success; one failure plus two
            // skips gives failure.
            if (okCount > 0) return "部分成功";
            if (failCount > 0) return "失败";
            if (skipCount > 0) return "已跳过(品牌检测未通过)";
            return "已取消";
        }

        private sealed class ShopSlot
        {
            /// <summary>
            /// Outcome None, the enum default, is what IsShopHandled treats as not yet handled.
            /// </summary>
            public string Text = "";
            public int Percent;
            public UploadItemOutcome Outcome;
        }
    }
}
