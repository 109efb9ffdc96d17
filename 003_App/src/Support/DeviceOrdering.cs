using Devices;

namespace Support;

/// <summary>
/// Found devices in address order: IPv4 addresses by number, other addresses after them by text,
/// the order 001 gives its own discovery lists (DeviceXmlParser.NormalizeAddress).
/// </summary>
internal static class DeviceOrdering
{
    public static IEnumerable<global::D.SlotListItem> Apply(IEnumerable<global::D.SlotListItem> devices)
        => devices.OrderBy(device => DeviceXmlParser.NormalizeAddress(device.Address));
}
