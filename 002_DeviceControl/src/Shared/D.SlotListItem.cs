namespace D;

/// <summary>A device a recorder found on its network, as offered for a slot.</summary>
public sealed record SlotListItem(string Address, int Port, string Mac, string Protocol, string Model, string Serial, string Manufacturer, string Name, string Firmware)
{
    /// <summary>The same device as 001's found-device record (Devices.DeviceInfo), field by field.</summary>
    public Devices.DeviceInfo Info => new(Address, Port, Protocol, Manufacturer, Model, Serial, Mac, Firmware, Name);

    public static SlotListItem From(Devices.DeviceInfo device)
        => new(device.Address, device.Port, device.Mac, device.Protocol, device.Model, device.Serial, device.Manufacturer, device.Name, device.Firmware);
}
