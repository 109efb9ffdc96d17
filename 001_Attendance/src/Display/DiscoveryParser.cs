/*
 * Converts raw discovery packets into device entries. It drops packets that are short or unusable
 * and keeps one entry per address and protocol. The remaining entries go through DeviceMerger and
 * are then sorted by normalized address.
 */
using System.Net;
using Devices;
using DiscoveredDevice = Devices.DeviceInfo;

namespace Display;

/// <summary>
/// Turns camera discovery replies into device entries, one per address and protocol.
/// </summary>
public static class DiscoveryParser
{
    public const int RecordLength = 844;

    private const int MacOffset = 4;
    private const int MacLength = 18;
    private const int AddressOffset = 22;
    private const int AddressLength = 16;
    private const int NameOffset = 38;
    private const int NameLength = 32;
    private const int PortOffset = 124;
    private const int TypeOffset = 132;
    private const int TiandyType = 4;
    private const int OnvifType = 19;

    public static IReadOnlyList<DiscoveredDevice> ParseCameras(IEnumerable<byte[]> packets)
    {
        // Packets under 844 bytes are dropped before parsing. DistinctBy keeps the first entry per
        // address and protocol in arrival order. The stable OrderBy then places Tiandy entries
        // ahead of the others before merging.
        var unique = packets
            .Where(packet => packet.Length >= RecordLength)
            .Select(ParseCamera)
            .OfType<DiscoveredDevice>()
            .DistinctBy(device => (device.Address, device.Protocol))
            .OrderBy(device => device.Protocol == Resources.Messages.TiandyProtocolName() ? 0 : 1)
            .ToArray();

        return DeviceMerger.MergeDuplicates(unique)
            .OrderBy(device => DeviceXmlParser.NormalizeAddress(device.Address))
            .ToArray();
    }

    /// <summary>
    /// Does no length check of its own. ParseCameras filters packets to RecordLength, but a direct
    /// caller must pass at least the 136 bytes that the type field at offset 132 needs.
    /// </summary>
    public static DiscoveredDevice? ParseCamera(byte[] packet)
    {
        var address = SnapshotCodec.ReadTrimmedString(packet, AddressOffset, AddressLength);
        var type = BitConverter.ToInt32(packet, TypeOffset);
        var port = BitConverter.ToInt32(packet, PortOffset);
        // Rejects an address that is not an IP literal, the unset marker, and a packet whose type
        // and port are both 0.
        if (!IPAddress.TryParse(address, out _)
            || address == Resources.Messages.UnsetAddress()
            || type == 0 && port == 0)
        {
            return null;
        }

        var name = SnapshotCodec.ReadTrimmedString(packet, NameOffset, NameLength);
        var mac = SnapshotCodec.ReadTrimmedString(packet, MacOffset, MacLength);

        // Type 4 becomes a Tiandy entry with default port 3000 and its MAC, where the blank-MAC
        // marker becomes empty text. Type 19 becomes an ONVIF entry with default port 80 and no
        // MAC. Any other type returns null.
        return type switch
        {
            TiandyType => new DiscoveredDevice(
                address,
                port > 0 ? port : CameraConfigCodec.DefaultPort,
                Resources.Messages.TiandyProtocolName(),
                Resources.Messages.TiandyHint(),
                Resources.Messages.EmptyText(),
                Resources.Messages.EmptyText(),
                mac == Resources.Messages.BlankMac() ? Resources.Messages.EmptyText() : mac,
                Resources.Messages.EmptyText(),
                name),
            OnvifType => new DiscoveredDevice(
                address,
                port > 0 ? port : CameraConfigCodec.HttpPort,
                Resources.Messages.OnvifProtocolName(),
                Resources.Messages.EmptyText(),
                Resources.Messages.EmptyText(),
                Resources.Messages.EmptyText(),
                Resources.Messages.EmptyText(),
                Resources.Messages.EmptyText(),
                name),
            _ => null,
        };
    }
}
