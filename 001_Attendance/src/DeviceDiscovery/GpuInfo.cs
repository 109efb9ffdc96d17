namespace DeviceDiscovery;

/// <summary>
/// One GPU adapter: its name, dedicated memory, vendor id, whether it is
/// discrete, and its adapter index. Immutable value equality.
/// </summary>
public sealed record GpuInfo(string Name, long DedicatedBytes, uint Vendor, bool Discrete, int Adapter = -1);
