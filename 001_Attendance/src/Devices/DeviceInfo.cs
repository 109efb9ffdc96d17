namespace Devices;

/// <summary>A device found on the LAN by a vendor discovery reply.</summary>
public sealed record DeviceInfo(string Address, int Port, string Protocol, string Manufacturer, string Model, string Serial, string Mac,
    string Firmware, string Name);
