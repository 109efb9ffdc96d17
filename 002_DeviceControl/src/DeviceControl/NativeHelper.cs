using System;
using System.Threading;

namespace DeviceControl;

internal static class NativeHelper
{
    /// <summary>
    /// Spaces calls at least 40 ms apart across all threads. Each caller reserves the next slot
    /// inside the lock, then sleeps outside it. For example, three calls at the same instant wait
    /// 0, 40 and 80 ms.
    /// </summary>
    internal static void Throttle()
    {
        TimeSpan wait;
        lock (throttleLock)
        {
            DateTime now = DateTime.UtcNow;
            // If the last reserved slot is already past, the reservation restarts from now, so
            // idle time does not build up credit.
            DateTime slot = nextSlot > now ? nextSlot : now;
            nextSlot = slot + MinimumInterval;
            wait = slot - now;
        }
        if (wait > TimeSpan.Zero)
        {
            Thread.Sleep(wait);
        }
    }

    /// <summary>Called before a native playback start: takes the next 40 ms slot.</summary>
    internal static void Prepare() => Throttle();

    /// <summary>Forgets the reserved slot, so the next call after a stopped session does not wait.</summary>
    internal static void Reset()
    {
        lock (throttleLock)
        {
            nextSlot = DateTime.MinValue;
        }
    }

    internal static readonly object SyncRoot = new object();

    internal static object bii => SyncRoot;

    private static readonly TimeSpan MinimumInterval = TimeSpan.FromMilliseconds(40);

    private static readonly object throttleLock = new object();

    private static DateTime nextSlot = DateTime.MinValue;
}
