namespace CamDiscovery;

/// <summary>A span of time with the peak value reached in it.</summary>
public sealed record ActivityWindow(DateTimeOffset Start, DateTimeOffset End, double Peak)
{
    /// <summary>
    /// This is negative when End precedes Start, since neither is checked.
    /// </summary>
    public TimeSpan Length => End - Start;
}
