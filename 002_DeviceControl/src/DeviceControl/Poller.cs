using System;
using System.Diagnostics;
using System.Threading;

namespace DeviceControl;

/// <summary>Waits for a count that other threads (native callbacks) keep raising to settle.</summary>
internal static class Poller
{
    /// <summary>
    /// Returns once <paramref name="read"/> has kept its value for <paramref name="stableFor"/>
    /// after at least <paramref name="minimum"/>, or when <paramref name="limit"/> has passed.
    /// </summary>
    internal static void WaitForStableValue(Func<int> read, TimeSpan limit, CancellationToken cancellation, TimeSpan stableFor, TimeSpan minimum)
    {
        var clock = Stopwatch.StartNew();
        int last = read();
        TimeSpan changedAt = TimeSpan.Zero;
        while (clock.Elapsed < limit)
        {
            cancellation.ThrowIfCancellationRequested();
            Thread.Sleep(50);
            int current = read();
            if (current != last)
            {
                last = current;
                changedAt = clock.Elapsed;
            }
            else if (clock.Elapsed >= minimum && clock.Elapsed - changedAt >= stableFor)
            {
                return;
            }
        }
    }
}
