using Devices;

namespace D;

/// <summary>
/// The remote-device pages of a recorder's web interface (legacy SDK) as the device sessions name
/// them: each member is the one of Devices.ChannelConfigs (001) with the same parameters.
/// </summary>
public static class ChannelCodec
{
    /// <summary>The devices of the device page, with their status and custom protocols when those pages are given.</summary>
    public static IReadOnlyList<RecordEntry> ParseChannels(string devicesXml, string? statusXml, string? protocolsXml)
        => ChannelConfigs.ParseChannels(devicesXml, statusXml, protocolsXml).Select(RecordEntry.From).ToArray();

    public static void ApplySdkConfig(ScheduleMode mode) => ChannelConfigs.ApplySdkConfig(mode.Endpoint);

    public static string BuildChannelXml(ScheduleMode mode, string? protocol, bool addressMode) => ChannelConfigs.BuildChannelXml(mode.Endpoint, protocol, addressMode);

    public static (ChannelConfigs.StreamEndpoint First, ChannelConfigs.StreamEndpoint Second) GetStreamPair(ScheduleMode mode) => ChannelConfigs.GetStreamPair(mode.Endpoint);

    public static (int, bool)? FindBestProtocolMatch(IReadOnlyList<ChannelConfigs.CustomProtocol> protocols, IEnumerable<RecordEntry> devices, int slot,
        ChannelConfigs.StreamEndpoint first, ChannelConfigs.StreamEndpoint second, int custom)
        => ChannelConfigs.FindBestProtocolMatch(protocols, devices.Select(Channel), slot, first, second, custom);

    public static string BuildProtocolName(ScheduleMode mode) => ChannelConfigs.BuildProtocolName(mode.Endpoint);

    private static CameraChannel Channel(RecordEntry entry)
        => new(entry.Slot, entry.Name, entry.Protocol, entry.Address, entry.Port, entry.User, null, string.Empty, entry.RemoteChannel, string.Empty, string.Empty, 0);
}
