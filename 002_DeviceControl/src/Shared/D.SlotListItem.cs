namespace D;

/// <summary>A device a recorder found on its network, as offered for a slot.</summary>
public sealed record SlotListItem(string Address, int Port, string Mac, string Protocol, string Model, string Serial, string Manufacturer, string Name, string Firmware);
