namespace Support;

/// <summary>
/// Runs one asynchronous job per item, at most a given number at a time.
/// </summary>
internal static class TaskExtensions2
{
    /// <summary>Waits for every job; the results come back in the order of the items.</summary>
    public static async Task<TResult[]> RunAllAsync<T, TResult>(IEnumerable<T> items, Func<T, Task<TResult>> job, int maxParallel = int.MaxValue)
    {
        using var gate = new SemaphoreSlim(Math.Max(1, maxParallel));
        return await Task.WhenAll(items.Select(async item =>
        {
            await gate.WaitAsync();
            try
            {
                return await job(item);
            }
            finally
            {
                gate.Release();
            }
        }).ToArray());
    }

    public static Task RunAllAsync<T>(IEnumerable<T> items, Func<T, Task> job, int maxParallel = int.MaxValue)
        => RunAllAsync(items, async item => { await job(item); return true; }, maxParallel);
}
