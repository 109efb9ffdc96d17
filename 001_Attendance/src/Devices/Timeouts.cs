/*
 * Keeps shared network time limits as fixed values and derives retry delays and longer limits from
 * a count or duration. ShouldReconnect and CreateLinkedTimeout apply these limits to a running
 * operation.
 */
namespace Devices;

/// <summary>Wspólne limity czasu i opóźnienia operacji sieciowych.</summary>
public static class Timeouts
{
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(20.0);

    public static readonly TimeSpan ShortDelay = TimeSpan.FromSeconds(3.0);

    public static readonly TimeSpan ReconnectThreshold = TimeSpan.FromSeconds(15.0);

    public static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(45.0);

    public static readonly TimeSpan LongTimeout = TimeSpan.FromSeconds(50.0);

    public static readonly TimeSpan SessionTimeout = TimeSpan.FromMinutes(10.0);

    public static readonly TimeSpan LongSessionTimeout = TimeSpan.FromMinutes(32.0);

    public static readonly TimeSpan MediumSessionTimeout = TimeSpan.FromMinutes(22.0);

    public static readonly TimeSpan ReconnectBackoff = TimeSpan.FromMinutes(3.0);

    public static readonly TimeSpan SnapshotTimeout = TimeSpan.FromSeconds(40.0);

    public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30.0);

    public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(45.0);

    /// <summary>Opóźnienie ponownej próby: 60 s plus 30 s za każdą próbę, najwyżej 15 minut.</summary>
    public static TimeSpan GetRetryDelay(int attempt)
    {
        // An attempt below 1 counts as 1. For example, attempt 3 gives 60 + 90 = 150 s, and from
        // attempt 28 on (60 + 840 = 900) the result stays at 15 minutes.
        return TimeSpan.FromSeconds(Math.Min(900, 60 + 30 * Math.Max(1, attempt)));
    }

    /// <summary>Wydłużony limit: 30 minut plus dwudziestokrotność podanego czasu.</summary>
    public static TimeSpan GetExtendedTimeout(TimeSpan duration)
    {
        // A negative duration counts as zero. For example, 1 minute gives 30 + 20 = 50 minutes.
        return TimeSpan.FromMinutes(30.0) + TimeSpan.FromTicks(Math.Max(0L, duration.Ticks) * 20L);
    }

    public static bool ShouldReconnect(string operation, TimeSpan elapsed)
    {
        // Up to 15 s elapsed, reconnecting is always allowed. Past that, only the three listed
        // operations are refused.
        return elapsed <= ReconnectThreshold || !(operation == Resources.Messages.aKl() || operation == Resources.Messages.aKo() || operation == Resources.Messages.aKp());
    }

    public static CancellationTokenSource CreateLinkedTimeout(CancellationToken token, TimeSpan timeout)
    {
        CancellationTokenSource source = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The returned source cancels when either the caller's token or the timeout fires. The
        // caller owns it and should dispose it.
        source.CancelAfter(timeout);
        return source;
    }
}
