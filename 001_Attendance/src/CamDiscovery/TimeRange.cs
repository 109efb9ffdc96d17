namespace CamDiscovery;

/// <summary>A time interval, optionally marked as an event.</summary>
public readonly record struct TimeRange(DateTimeOffset Start, DateTimeOffset End, bool Event = false);
