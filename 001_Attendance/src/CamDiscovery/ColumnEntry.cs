namespace CamDiscovery;

/// <summary>A rectangle in grid units.</summary>
public sealed record ColumnEntry(int Left, int Top, int Right, int Bottom);
