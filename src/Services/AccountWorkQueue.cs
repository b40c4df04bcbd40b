/*
 * Merges several lists into a round-robin order. It takes the first item of each list, then the
 * second of each, and so on, skipping null or empty lists.
 */
using System.Collections.Generic;
using System.Linq;

namespace KuaishouUploader.Services;

public static class AccountWorkQueue
{
    public static List<T> Interleave<T>(IEnumerable<IReadOnlyList<T>> lists)
    {
        var valid = (lists ?? Enumerable.Empty<IReadOnlyList<T>>())
            .Where(l => l != null && l.Count > 0)
            .ToList();
        var total = valid.Sum(l => l.Count);
        var result = new List<T>(total);
        if (total == 0) return result;

        var maxLen = valid.Max(l => l.Count);
        // Shorter lists drop out once they run out; for example, [a1,a2,a3] and [b1] give
        // a1,b1,a2,a3.
        for (int row = 0; row < maxLen; row++)
            foreach (var list in valid)
                if (row < list.Count)
                    result.Add(list[row]);
        return result;
    }
}
