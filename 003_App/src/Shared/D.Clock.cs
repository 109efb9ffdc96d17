using System;
using Devices;

namespace D;

/// <summary>The timeouts of the SDK worker's requests, from the program's common network timeouts.</summary>
internal static class Clock
{
    /// <summary>The time the worker gives one device call.</summary>
    public static TimeSpan Timeout => Timeouts.DefaultTimeout;

    /// <summary>The short wait for a worker to answer a stop or a probe.</summary>
    public static TimeSpan ShortDelay => Timeouts.ShortDelay;

    /// <summary>The time a job over a recorded window of the given length may take.</summary>
    public static TimeSpan GetExtendedTimeout(TimeSpan duration) => Timeouts.GetExtendedTimeout(duration);
}
