/*
 * Holds one account's work items and concurrency limit, and lets concurrent callers claim distinct
 * item indexes.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace KuaishouUploader.Services;

public sealed class AccountWorkGroup<T>
{
    /// <summary>
    /// Starts at -1 so the first NextIndex returns 0; results keep rising past Items.Count.
    /// </summary>
    private int _cursor = -1;

    public string AccountKey { get; init; } = "";

    public string AccountName { get; init; } = "";

    public int Concurrency { get; init; } = 1;

    public IReadOnlyList<T> Items { get; init; } = Array.Empty<T>();

    internal int NextIndex()
    {
        return Interlocked.Increment(ref _cursor);
    }
}
