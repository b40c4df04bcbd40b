/*
 * Chooses an account's worker count, bounded to 1..32, and formats that choice for logging.
 */
using System;
using KuaishouUploader.Models;

namespace KuaishouUploader.Services;

public static class JstConcurrencyPolicy
{
    public const int MaxConcurrency = 32;

    public static int Resolve(JstAccount? account, int globalConcurrency)
    {
        var global = Clamp(globalConcurrency);
        var perAccount = account?.PerAccountConcurrency ?? 0;
        // A null account or a per-account value of 0 or 1 falls back to the global value. For
        // example, per-account 50 gives 32, and global 0 gives 1.
        if (perAccount <= 1) return global;
        return Clamp(perAccount);
    }

    public static int Clamp(int value)
    {
        return Math.Max(1, Math.Min(MaxConcurrency, value));
    }

    public static string Describe(JstAccount? account, int globalConcurrency, int resolved)
    {
        var perAccount = account?.PerAccountConcurrency ?? 0;
        // The label uses the same greater-than-1 rule as Resolve.
        var source = perAccount > 1 ? "账号并发" : "全局并发";
        return $"{resolved}（{source}，全局:{Clamp(globalConcurrency)}，账号:{perAccount}）";
    }
}
