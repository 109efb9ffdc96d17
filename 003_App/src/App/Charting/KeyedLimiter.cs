/*
 * Limits concurrent work per case-insensitive key and adapts each key's limit to how long the work
 * took. For returns one shared limiter per key. AcquireAsync hands out a Permit immediately when a
 * slot is free; otherwise it queues the caller in FIFO order. The Permit's Release reports the
 * elapsed time. That reading may double or halve the limit, then wakes as many queued callers as
 * the new limit allows.
 */
using System.Collections.Concurrent;
using App.Cameras;

namespace App.Charting;

sealed class KeyedLimiter
{
    readonly object gate = new();
    readonly LinkedList<TaskCompletionSource> waiters = new();
    int inUse;
    int limit = Initial;

    static readonly ConcurrentDictionary<string, KeyedLimiter> limiters = new(StringComparer.OrdinalIgnoreCase);
    static readonly TimeSpan fastThreshold = TimeSpan.FromSeconds(3);
    static readonly TimeSpan slowThreshold = TimeSpan.FromSeconds(6);
    const int MinimumLimit = 2;

    public static KeyedLimiter For(string key) => limiters.GetOrAdd(key, _ => new());

    static int Maximum => UserSettings.OpenCap;
    /// <summary>
    /// With OpenCap 10 this starts at 4; with OpenCap 3 it starts at 3.
    /// </summary>
    static int Initial  => Math.Min(MinimumLimit * 2, Maximum);

    public int Limit
    {
        get { lock (gate) return limit; }
    }

    public async Task<Permit> AcquireAsync(CancellationToken cancellationToken)
    {
        TaskCompletionSource? waiter = null;
        lock (gate)
        {
            // Re-clamping lets a lowered OpenCap take effect. Permits already granted stay valid,
            // so inUse may briefly exceed limit.
            limit = Math.Min(limit, Maximum);
            if (inUse < limit) { inUse++; return new(this); }
            waiter = new(TaskCreationOptions.RunContinuationsAsynchronously);
            waiters.AddLast(waiter);
        }
        using var registration = cancellationToken.Register(() =>
        {
            // Remove fails if ReleaseSlot already granted this waiter, so a late cancellation
            // leaves the permit in place; a successful cancel makes the await throw with no slot
            // held.
            lock (gate) { if (waiters.Remove(waiter!)) waiter.TrySetCanceled(cancellationToken); }
        });
        await waiter.Task;
        return new(this);
    }

    void ReleaseSlot(TimeSpan? elapsed, bool adjust)
    {
        lock (gate)
        {
            // Elapsed ≤3s doubles the limit up to Maximum; null or >6s halves it down to 2;
            // anything between leaves it unchanged. For example, limit 4 becomes 8 after 2s or 2
            // after 7s.
            if (adjust && elapsed is { } fast && fast <= fastThreshold) limit = Math.Min(Maximum, limit * 2);
            else if (adjust && (elapsed is null || elapsed > slowThreshold)) limit = Math.Max(MinimumLimit, limit / 2);
            inUse--;

            while (inUse < limit && waiters.First is { } next)
            {
                waiters.RemoveFirst();
                inUse++;
                next.Value.TrySetResult();
            }
        }
    }

    internal sealed class Permit(KeyedLimiter owner)
    {
        int released;

        public void Release(TimeSpan? elapsed, bool adjust = true)
        {
            // Only the first Release call frees the slot; later calls do nothing.
            if (Interlocked.Exchange(ref released, 1) == 0) owner.ReleaseSlot(elapsed, adjust);
        }
    }
}
