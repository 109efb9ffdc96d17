namespace App.Devices;

/// <summary>A storage volume reported by a device (sizes in MB).</summary>
public sealed record DiskInfo(string Name, double CapacityMb, double FreeMb, string Status, string Kind, string Model, string Id);
