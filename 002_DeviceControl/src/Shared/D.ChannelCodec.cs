using System.Globalization;
using System.Net;
using System.Xml.Linq;
using Resources;

namespace D;

/// <summary>
/// The remote-device pages of a recorder's web interface (legacy SDK): the device list, one
/// device per slot, and the custom stream protocols (a name with the main and sub stream paths).
/// </summary>
public static class ChannelCodec
{
    public sealed record ProtocolSegment(string Path, int Port);

    public sealed record ProtocolInfo(int Id, string Name, ProtocolSegment Main, ProtocolSegment Sub);

    /// <summary>The custom protocols of the protocol page.</summary>
    public static IReadOnlyList<ProtocolInfo> D(string xml)
        => XDocument.Parse(xml).Descendants().Where(element => element.Name.LocalName == Messages.CodecProtocolTag())
            .Select(element => new ProtocolInfo(Int(element, Messages.Dn()), Text(element, Messages.Do()),
                new ProtocolSegment(Text(element, Messages.CodecMainPathTag()), Int(element, Messages.RemotePort())),
                new ProtocolSegment(Text(element, Messages.CodecSubPathTag()), Int(element, Messages.RemotePort()))))
            .Where(protocol => protocol.Id > 0)
            .ToArray();

    /// <summary>The devices of the device page, named from the channel page when given, custom protocols by their names when the protocol page is given.</summary>
    public static IReadOnlyList<RecordEntry> A(string devicesXml, string? channelsXml, string? protocolsXml)
    {
        Dictionary<int, string> names = channelsXml == null ? new() : XDocument.Parse(channelsXml).Descendants()
            .Where(element => element.Name.LocalName == Messages.ChannelNameTag() && Int(element, Messages.Dn()) > 0)
            .GroupBy(element => Int(element, Messages.Dn())).ToDictionary(group => group.Key, group => Text(group.First(), Messages.Dm()));
        IReadOnlyList<ProtocolInfo> protocols = protocolsXml == null ? [] : D(protocolsXml);
        return XDocument.Parse(devicesXml).Descendants().Where(element => element.Name.LocalName == Messages.CodecDeviceTag())
            .Select(element => (Slot: Int(element, Messages.Dn()), Element: element))
            .Where(item => item.Slot > 0)
            .Select(item => new RecordEntry(item.Slot, names.GetValueOrDefault(item.Slot) ?? Text(item.Element, Messages.Do()), Text(item.Element, Messages.RemoteAddress()),
                Text(item.Element, Messages.pM()), Text(item.Element, Messages.RemoteEnable()) is var on && (on == "1" || on.Equals(bool.TrueString, StringComparison.OrdinalIgnoreCase)))
            {
                Protocol = protocols.Count > 0 ? a(Text(item.Element, Messages.RemoteProtocol()), protocols) : Text(item.Element, Messages.RemoteProtocol()),
                Port = Int(item.Element, Messages.RemotePort()),
                User = Text(item.Element, Messages.RemoteUser()),
                RemoteChannel = Int(item.Element, Messages.RemoteChannel()),
            })
            .ToArray();
    }

    /// <summary>Rejects a device the device page cannot take: a slot from 1, an IPv4 address or host name, a port 1 to 65535 and a password.</summary>
    public static void A(ScheduleMode mode)
    {
        if (mode.Slot < 1 || Uri.CheckHostName(mode.Address.Trim()) is UriHostNameType.Unknown or UriHostNameType.IPv6 || mode.Port is < 1 or > 65535 || mode.Password.Length == 0)
            throw new InvalidOperationException(Messages.cG());
    }

    /// <summary>The number of a custom protocol name (prefix plus number); 0 for any other protocol.</summary>
    public static int c(string protocol)
        => protocol.StartsWith(Messages.CodecCustomPrefix(), StringComparison.Ordinal)
           && int.TryParse(protocol.AsSpan(Messages.CodecCustomPrefix().Length), NumberStyles.None, CultureInfo.InvariantCulture, out int number) ? number : 0;

    /// <summary>The protocol as the device page shows it: a custom protocol by its name.</summary>
    public static string a(string protocol, IReadOnlyList<ProtocolInfo> protocols)
        => c(protocol) is > 0 and var number && protocols.FirstOrDefault(info => info.Id == number) is { } found ? found.Name : protocol;

    /// <summary>True when a slot page has the address-mode field (it must then be written too).</summary>
    public static bool b(string slotXml) => XDocument.Parse(slotXml).Descendants().Any(element => element.Name.LocalName == Messages.CodecDhcpTag());

    /// <summary>The page of one slot.</summary>
    public static string A(int slot) => Messages.dp() + "/" + slot.ToString(CultureInfo.InvariantCulture);

    /// <summary>The slot page body that puts a device on the slot.</summary>
    public static string A(ScheduleMode mode, string? protocol, bool addressMode)
    {
        var device = new XElement(Messages.CodecDeviceTag(),
            new XElement(Messages.Dn(), mode.Slot),
            new XElement(Messages.Do(), mode.Name.Trim()),
            new XElement(Messages.RemoteAddress(), mode.Address.Trim()),
            new XElement(Messages.RemotePort(), mode.Port),
            new XElement(Messages.RemoteUser(), mode.User),
            new XElement(Messages.pM(), mode.Password),
            new XElement(Messages.RemoteProtocol(), protocol ?? mode.Protocol),
            new XElement(Messages.RemoteChannel(), mode.RemoteChannel),
            new XElement(Messages.RemoteEnable(), mode.IsEnabled ? 1 : 0));
        if (addressMode) device.Add(new XElement(Messages.CodecDhcpTag(), 0));
        return device.ToString(SaveOptions.DisableFormatting);
    }

    /// <summary>A slot page with a new password for its device.</summary>
    public static string A(string slotXml, string password)
    {
        XDocument document = XDocument.Parse(slotXml);
        XElement field = document.Descendants().FirstOrDefault(element => element.Name.LocalName == Messages.pM())
            ?? throw new InvalidOperationException(Messages.QY());
        field.Value = password;
        return document.ToString(SaveOptions.DisableFormatting);
    }

    /// <summary>The main and sub stream of a device as protocol segments.</summary>
    public static (ProtocolSegment First, ProtocolSegment Second) B(ScheduleMode mode)
        => (new ProtocolSegment(mode.MainPath.Trim(), mode.Port), new ProtocolSegment(mode.SubPath.Trim(), mode.Port));

    /// <summary>
    /// The custom protocol a device should use: the one asked for (<paramref name="custom"/>), else
    /// one with the same streams, else one no other slot uses; the flag tells whether its streams
    /// must be written. Null when every protocol is taken.
    /// </summary>
    public static (int, bool)? A(IReadOnlyList<ProtocolInfo> protocols, IEnumerable<RecordEntry> devices, int slot, ProtocolSegment first, ProtocolSegment second, int custom)
    {
        if (custom > 0 && protocols.Any(info => info.Id == custom)) return (custom, true);
        if (protocols.FirstOrDefault(info => info.Main == first && info.Sub == second) is { } same) return (same.Id, false);
        HashSet<int> used = devices.Where(device => device.Slot != slot).Select(device => c(device.Protocol)).ToHashSet();
        return protocols.FirstOrDefault(info => !used.Contains(info.Id)) is { } free ? (free.Id, true) : null;
    }

    /// <summary>The protocol value of custom protocol number <paramref name="number"/>.</summary>
    public static string B(int number) => Messages.CodecCustomPrefix() + number.ToString(CultureInfo.InvariantCulture);

    /// <summary>A protocol name as compared with the device's: trimmed.</summary>
    public static string d(string name) => name?.Trim() ?? string.Empty;

    /// <summary>The page of custom protocol <paramref name="number"/>.</summary>
    public static string a(int number) => Messages.hQ() + "/" + number.ToString(CultureInfo.InvariantCulture);

    /// <summary>The name a device's custom protocol gets: the one given, else the device's address.</summary>
    public static string b(ScheduleMode mode) => d(mode.ProtocolName) is { Length: > 0 } name ? name : mode.Address.Trim();

    /// <summary>A protocol name no other protocol has: the name, else the name with the protocol number.</summary>
    public static string A(string name, int number, IReadOnlyList<ProtocolInfo> protocols)
        => protocols.Any(info => info.Id != number && info.Name == name) ? name + " " + number.ToString(CultureInfo.InvariantCulture) : name;

    /// <summary>A protocol page with a new name and streams.</summary>
    public static string A(string xml, string name, ProtocolSegment first, ProtocolSegment second)
    {
        XDocument document = XDocument.Parse(xml);
        XElement protocol = document.Descendants().FirstOrDefault(element => element.Name.LocalName == Messages.CodecProtocolTag()) ?? document.Root!;
        protocol.SetElementValue(Messages.Do(), name);
        protocol.SetElementValue(Messages.CodecMainPathTag(), first.Path);
        protocol.SetElementValue(Messages.CodecSubPathTag(), second.Path);
        protocol.SetElementValue(Messages.RemotePort(), first.Port);
        return document.ToString(SaveOptions.DisableFormatting);
    }

    private static string Text(XElement element, string name) => element.Elements().FirstOrDefault(child => child.Name.LocalName == name)?.Value.Trim() ?? string.Empty;

    private static int Int(XElement element, string name) => int.TryParse(Text(element, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : 0;
}
