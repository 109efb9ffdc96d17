namespace App.Devices;

/// <summary>A camera a recorder found on its own network.</summary>
public sealed record DiscoveredCamera(int Channel, string Manufacturer, string Model, string Address, string Protocol, int Port);
