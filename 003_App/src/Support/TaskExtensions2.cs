namespace Support;

/// <summary>
/// Runs one asynchronous job per item, at most a given number at a time (no limit when none is given).
/// </summary>
internal static class TaskExtensions2
{
    /// <summary>Waits for every job; the results come back in the order of the items.</summary>
    public static async Task<TResult[]> RunAllAsync<T, TResult>(IEnumerable<T> items, Func<T, Task<TResult>> job, int? maxParallel = null)
    {
        using var gate = new SemaphoreSlim(Math.Max(1, maxParallel ?? int.MaxValue));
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

    public static Task RunAllAsync<T>(IEnumerable<T> items, Func<T, Task> job, int? maxParallel = null)
        => RunAllAsync(items, async item => { await job(item); return true; }, maxParallel);
}
