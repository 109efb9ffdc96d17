using DeviceDiscovery;

namespace CamDiscovery;

/// <summary>
/// Machine hardware description: graphics cards, memory and thread count.
/// </summary>
public sealed record HardwareSnapshot(
    IReadOnlyList<GpuInfo> Cards,
    long MemoryBytes,
    int Threads)
{
    /// <summary>True when any card is reported as discrete.</summary>
    public bool HasDiscrete => this.Cards.Any(card => card.Discrete);

    /// <summary>True when any card is reported as integrated.</summary>
    public bool HasIntegrated => this.Cards.Any(card => !card.Discrete);
}
