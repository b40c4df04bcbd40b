/*
 * Holds one process-wide price configuration and turns a source price into a listing price, so
 * every caller previews with the same formula. Configure normalizes and stores the settings, and
 * raises Changed only when a value actually differs. Calc applies the formula, and Format and Tip
 * build their display strings from Calc's result.
 */
using System;

namespace KuaishouUploader.Models;

/// <summary>
/// 通用店铺价格预览：货源价×倍率+固定加价，可选按折扣反推挂牌价，可选尾数 .99。两个批量面板
/// （直接上架 / 选款上架到店铺分组）必须用同一套公式，避免预览与实际挂价不一致。
/// 默认倍率 1、加价 0、无折扣 → 返回原价（等价"不改价"）。监听方注册 Changed 后在 UI 线程刷新自身预览。
/// </summary>
public static class DyPricePreview
{
    public static decimal Multiply { get; private set; } = 1m;
    public static decimal Add { get; private set; }
    public static decimal Discount { get; private set; } = 1m;          // 0~1，1 = 无折扣
    public static bool Tail99 { get; private set; }
    public static string ShopName { get; private set; } = "";

    public static event Action? Changed;

    /// <summary>配置变化时广播（同值不广播）</summary>
    public static void Configure(decimal multiply, decimal add, decimal discount, bool tail99,
                                 string shopName)
    {
        // A zero or negative multiplier falls back to 1, so Calc never scales a price by zero or a
        // negative factor.
        multiply = multiply <= 0 ? 1m : multiply;
        if (discount <= 0 || discount > 1) discount = 1m;      // 非法值回落到无折扣
        // The comparison uses the already normalized values, so repeated identical calls raise no
        // event, and a null shop name compares as empty.
        if (Multiply == multiply && Add == add && Discount == discount && Tail99 == tail99
            && ShopName == (shopName ?? "")) return;
        Multiply = multiply; Add = add; Discount = discount; Tail99 = tail99; ShopName = shopName ?? "";
        Changed?.Invoke();
    }

    /// <summary>货源价 → 最终上架价。公式(与真实挂价一致)：
    ///   原价  = round(货源价 × 倍率 + add, 2)（add 为固定加价，可正可负）
    ///   折扣 &lt; 1 时：挂牌价 = 原价 ÷ 折扣，按分向上取整（打折后约等于原价）
    ///   尾 99 且启用  结尾向上调到 ?.99
    /// return (final 挂牌价, selling 原价)。默认无折扣且不启用尾99 → (round(src,2), round(src,2))。</summary>
    public static (decimal final, decimal selling)? Calc(decimal src)
    {
        // A zero or negative source price gives null, which Format shows as "-" and Tip as an
        // empty string.
        if (src <= 0) return null;
        decimal sell = Math.Round(src * Multiply + Add, 2);
        decimal final = sell;
        if (Discount < 1m)
            final = Math.Ceiling(sell / Discount * 100m) / 100m;   // 挂牌价 = 原价 ÷ 折扣，按分向上取整
        if (Tail99)
        {
            // Add may be negative, so final can be zero or below; in that case the .99 adjustment
            // is skipped.
            if (final > 0)
            {
                // Example: final 12.50 or 12.00 both become 12.99.
                decimal tgt = Math.Floor(final) + 0.99m;            // 同一整数里先试 .99
                if (tgt < final) tgt += 1m;                         // 已过 .99，滚到下一整数
                final = tgt;
            }
        }
        return (Math.Round(final, 2), Math.Round(sell, 2));
    }

    /// <summary>预览串："¥99.99"，无效时 "-"（不带箭头，避免嵌进卡片撑歪行高）。</summary>
    public static string Format(decimal src)
    {
        var c = Calc(src);
        return c == null ? "-" : $"¥{c.Value.final:F2}";
    }

    /// <summary>tooltip 详情串：货源价公式 + 上架价（有折扣时为挂牌价与折后价），无效时空串。</summary>
    public static string Tip(decimal src)
    {
        var c = Calc(src);
        if (c == null) return "";
        string baseExp = $"货源价 ¥{src:F2} × {Multiply:0.##} + {Add:0.##}";
        return Discount < 1m
            ? $"{baseExp}\n挂牌价 ¥{c.Value.final:F2}（{Discount * 10m:0.#}折）\n折后价 ¥{c.Value.selling:F2}"
            : $"{baseExp}\n上架价 ¥{c.Value.final:F2}";
    }
}
