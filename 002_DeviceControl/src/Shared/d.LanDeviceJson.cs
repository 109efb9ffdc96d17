using System.Text.Json.Nodes;
using Devices;
using Display;

namespace d;

/// <summary>
/// Reads and writes the JSON configs of LAN devices (LanCameraSession) as the session names it:
/// each member is the one of Display.XmeyeTransport (001) with the same parameters; the lists are
/// given in the session's records.
/// </summary>
public static class LanDeviceJson
{
    public static string AsText(JsonNode? node) => XmeyeTransport.AsText(node);

    public static long AsNumber(JsonNode? node) => XmeyeTransport.ColorValue(node);

    public static IReadOnlyList<long>? RecordDateRange(JsonNode? storage, TimeZoneInfo zone) => XmeyeTransport.RecordDateRange(storage, zone);

    public static JsonNode SummaryStorage(JsonNode? storage) => XmeyeTransport.SummaryStorage(storage);

    /// <summary>The remote device of each channel (an enabled row with an addressed decoder).</summary>
    public static IReadOnlyList<global::D.RecordEntry> Channels(JsonNode? channels, IReadOnlyList<string> names, IReadOnlyList<global::D.ChannelInfo> listed)
        => XmeyeTransport.Channels(channels, names, listed.Select(channel => new NodeStatus(channel.Number, channel.Name, channel.Online, channel.Configured, channel.StateKnown)).ToArray())
            .Select(channel => new global::D.RecordEntry(channel.Slot, channel.Name, channel.Address, string.Empty, true)
            {
                Protocol = channel.Protocol, Port = channel.Port, User = channel.User, RemoteChannel = channel.RemoteChannel,
            })
            .ToArray();

    /// <summary>Devices of a search answer; those of the second search (<paramref name="other"/>) carry vendor and model in one description.</summary>
    public static IReadOnlyList<global::D.SlotListItem> FoundDevices(JsonNode? answer, bool other)
        => XmeyeTransport.FoundDevices(answer, other)
            .Select(global::D.SlotListItem.From).ToArray();

    /// <summary>Each configured channel with what the search found at its address.</summary>
    public static IReadOnlyList<global::b.SlotSummary> ChannelsWithFound(IReadOnlyList<global::D.RecordEntry> entries, IReadOnlyList<global::D.SlotListItem> found)
    {
        return entries.Select(entry =>
        {
            global::D.SlotListItem? item = found.FirstOrDefault(device => device.Address == entry.Address);
            return new global::b.SlotSummary
            {
                Channel = entry.Slot, Address = entry.Address, Model = item?.Model ?? string.Empty, Serial = item?.Serial ?? string.Empty,
                Manufacturer = item?.Manufacturer ?? string.Empty, Protocol = item?.Protocol ?? string.Empty,
            };
        }).ToArray();
    }

    /// <summary>Log entries with a readable time.</summary>
    public static IReadOnlyList<global::D.EventRecord> LogEntries(JsonNode? list)
        => XmeyeTransport.LogEntries(list).Select(entry => new global::D.EventRecord(entry.Time, entry.Type, entry.Message)).ToArray();

    public static IReadOnlyList<global::C.UserEntry> Users(JsonNode? users)
        => XmeyeTransport.Users(users).Select(user => new global::C.UserEntry(user.Id, user.Name, user.Role)).ToArray();

    public static string[]? Parameters(string key) => XmeyeTransport.Parameters(key);

    public static string WithParameter(string name, int channel) => XmeyeTransport.WithParameter(name, channel);

    public static JsonNode Request(string key, IReadOnlyDictionary<string, JsonNode> configs) => XmeyeTransport.Request(key, configs);

    public static IReadOnlyList<string> ApplyParameters(string key, JsonNode value, IDictionary<string, JsonNode> current, int channel, int channels, int protocolVersion)
        => XmeyeTransport.ApplyParameters(key, value, current, channel, channels, protocolVersion);

    public static void WriteEndpoint(JsonNode config, JsonNode? template, global::D.ScheduleMode mode) => XmeyeTransport.WriteEndpoint(config, template, mode.Endpoint);

    public static void ClearEndpoint(JsonNode config) => XmeyeTransport.ClearEndpoint(config);
}
