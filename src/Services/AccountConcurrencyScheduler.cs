/*
 * Runs every group's items at once, with a separate pool of workers for each group. Each worker
 * takes the next index from its group and awaits the handler for that item, until the indexes run
 * out or cancellation is requested. An OperationCanceledException from the combined wait is
 * swallowed, and other exceptions propagate.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace KuaishouUploader.Services;

public static class AccountConcurrencyScheduler
{
    public static async Task RunAsync<T>(
        IEnumerable<AccountWorkGroup<T>> groups,
        Func<AccountWorkGroup<T>, int, T, CancellationToken, Task> handleAsync,
        CancellationToken token = default)
    {
        if (groups == null || handleAsync == null) return;

        var tasks = new List<Task>();
        foreach (var group in groups)
        {
            if (group == null || group.Items.Count == 0) continue;
            // The pool never exceeds the item count and never drops below one worker; for example,
            // Concurrency 5 with 3 items gives 3 workers, and Concurrency 0 gives 1.
            var workerCount = Math.Max(1, Math.Min(group.Concurrency, group.Items.Count));
            for (int worker = 0; worker < workerCount; worker++)
            {
                var workerGroup = group;
                // If the token is already cancelled, Task.Run does not start the worker and its
                // task ends up cancelled.
                tasks.Add(Task.Run(() => RunWorkerAsync(workerGroup, handleAsync, token), token));
            }
        }

        if (tasks.Count == 0) return;

        try
        {
            await Task.WhenAll(tasks).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
    }

    private static async Task RunWorkerAsync<T>(
        AccountWorkGroup<T> group,
        Func<AccountWorkGroup<T>, int, T, CancellationToken, Task> handleAsync,
        CancellationToken token)
    {
        // Cancellation is checked only between items, so a handler that is already running
        // continues until it observes the token itself.
        while (!token.IsCancellationRequested)
        {
            var index = group.NextIndex();
            // An index at or past the end means the group is exhausted, and this worker finishes.
            if (index >= group.Items.Count) return;
            await handleAsync(group, index, group.Items[index], token).ConfigureAwait(false);
        }
    }
}
