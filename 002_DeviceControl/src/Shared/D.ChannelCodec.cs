using Devices;

namespace D;

/// <summary>
/// The remote-device pages of a recorder's web interface (legacy SDK) as the device sessions name
/// them: each member is the one of Devices.ChannelConfigs (001) with the same parameters.
/// </summary>
public static class ChannelCodec
{
    /// <summary>The custom protocols of the protocol page.</summary>
    public static IReadOnlyList<ChannelConfigs.CustomProtocol> D(string xml) => ChannelConfigs.ParseCustomProtocols(xml);

    /// <summary>The devices of the device page, with their status and custom protocols when those pages are given.</summary>
    public static IReadOnlyList<RecordEntry> A(string devicesXml, string? statusXml, string? protocolsXml)
        => ChannelConfigs.ParseChannels(devicesXml, statusXml, protocolsXml).Select(RecordEntry.From).ToArray();

    public static void A(ScheduleMode mode) => ChannelConfigs.ApplySdkConfig(mode.Endpoint);

    public static int c(string protocol) => ChannelConfigs.ParseChannelId(protocol);

    public static string a(string protocol, IReadOnlyList<ChannelConfigs.CustomProtocol> protocols) => ChannelConfigs.ResolveCustomName(protocol, protocols);

    public static bool b(string slotXml) => ChannelConfigs.HasChannels(slotXml);

    public static string A(int slot) => ChannelConfigs.FormatSlotKey(slot);

    public static string A(ScheduleMode mode, string? protocol, bool addressMode) => ChannelConfigs.BuildChannelXml(mode.Endpoint, protocol, addressMode);

    public static string A(string slotXml, string password) => ChannelConfigs.SetPassword(slotXml, password);

    public static (ChannelConfigs.StreamEndpoint First, ChannelConfigs.StreamEndpoint Second) B(ScheduleMode mode) => ChannelConfigs.GetStreamPair(mode.Endpoint);

    public static (int, bool)? A(IReadOnlyList<ChannelConfigs.CustomProtocol> protocols, IEnumerable<RecordEntry> devices, int slot,
        ChannelConfigs.StreamEndpoint first, ChannelConfigs.StreamEndpoint second, int custom)
        => ChannelConfigs.FindBestProtocolMatch(protocols, devices.Select(Channel), slot, first, second, custom);

    public static string B(int number) => ChannelConfigs.FormatChannelId(number);

    public static string d(string name) => ChannelConfigs.SanitizeName(name);

    public static string a(int number) => ChannelConfigs.FormatChannelLabel(number);

    public static string b(ScheduleMode mode) => ChannelConfigs.BuildProtocolName(mode.Endpoint);

    public static string A(string name, int number, IReadOnlyList<ChannelConfigs.CustomProtocol> protocols) => ChannelConfigs.MakeUniqueName(name, number, protocols);

    public static string A(string xml, string name, ChannelConfigs.StreamEndpoint first, ChannelConfigs.StreamEndpoint second)
        => ChannelConfigs.ApplyStreamUrls(xml, name, first, second);

    private static CameraChannel Channel(RecordEntry entry)
        => new(entry.Slot, entry.Name, entry.Protocol, entry.Address, entry.Port, entry.User, null, string.Empty, entry.RemoteChannel, string.Empty, string.Empty, 0);
}
