using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Resources;

namespace d;

/// <summary>
/// Reads and writes the JSON configs of LAN devices (LanCameraSession): storage, remote channels,
/// found devices, logs, users and settings by config name.
/// </summary>
public static class p
{
    private static readonly JsonSerializerOptions ReadOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>The text of a value, or empty.</summary>
    public static string D(JsonNode? node) => node is JsonValue value && value.TryGetValue(out string? text) ? text : node?.ToString() ?? string.Empty;

    /// <summary>A whole number from a number or numeric text, otherwise 0.</summary>
    public static long F(JsonNode? node)
    {
        if (node is JsonValue value && value.TryGetValue(out long number)) return number;
        if (node is JsonValue real && real.TryGetValue(out double fraction)) return (long)fraction;
        return long.TryParse(D(node), NumberStyles.Integer, CultureInfo.InvariantCulture, out long parsed) ? parsed : 0L;
    }

    /// <summary>From the first start to the last end of the storage partitions, as Unix seconds; null when none has both.</summary>
    public static IReadOnlyList<long>? A(JsonNode? storage, TimeZoneInfo zone)
    {
        long[][] spans = Items(storage).SelectMany(disk => Items(disk?[Messages.pI()]))
            .Select(part => new[] { Time(part?[Messages.StorageStartTime()], zone), Time(part?[Messages.StorageEndTime()], zone) })
            .Where(span => span[0] > 0 && span[1] >= span[0]).ToArray();
        return spans.Length == 0 ? null : new[] { spans.Min(span => span[0]), spans.Max(span => span[1]) };
    }

    /// <summary>The storage as the device reports it, always as a list of disks.</summary>
    public static JsonNode a(JsonNode? storage) => new JsonArray(Items(storage).Select(disk => disk?.DeepClone()).ToArray());

    /// <summary>The remote device of each channel: the first entry of its device list, with the channel's name.</summary>
    public static IReadOnlyList<global::D.RecordEntry> A(JsonNode? channels, IReadOnlyList<string> names, IReadOnlyList<global::D.ChannelInfo> listed)
    {
        return Items(channels).Select((channel, index) => (Slot: index + 1, Entry: Items(channel?[Messages.pl()]).FirstOrDefault()))
            .Where(item => item.Entry != null)
            .Select(item => new global::D.RecordEntry(item.Slot,
                names.ElementAtOrDefault(item.Slot - 1) is { Length: > 0 } name ? name : listed.FirstOrDefault(channel => channel.Number == item.Slot)?.Name ?? string.Empty,
                D(item.Entry![Messages.RemoteAddress()]), D(item.Entry[Messages.pM()]), Flag(item.Entry[Messages.RemoteEnable()])))
            .ToArray();
    }

    /// <summary>Devices of a search answer; those of the second search (<paramref name="other"/>) are of the protocol asked for.</summary>
    public static IReadOnlyList<global::D.SlotListItem> A(JsonNode? answer, bool other)
    {
        return Items(answer).Select(item => item?.Deserialize<global::D.SlotListItem>(ReadOptions))
            .Where(item => item is { Address.Length: > 0 })
            .Select(item => other && string.IsNullOrEmpty(item!.Protocol) ? item with { Protocol = Messages.eL() } : item!)
            .ToArray();
    }

    /// <summary>Each configured channel with what the search found at its address.</summary>
    public static IReadOnlyList<global::b.SlotSummary> A(IReadOnlyList<global::D.RecordEntry> entries, IReadOnlyList<global::D.SlotListItem> found)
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
    public static IReadOnlyList<global::D.EventRecord> C(JsonNode? list)
    {
        return Items(list).Select(item => (Item: item, Time: ParseTime(item?[Messages.LogTime()])))
            .Where(entry => entry.Time.HasValue)
            .Select(entry => new global::D.EventRecord(entry.Time!.Value, D(entry.Item![Messages.LogType()]), D(entry.Item[Messages.LogData()])))
            .ToArray();
    }

    /// <summary>The device users, each named by its user name.</summary>
    public static IReadOnlyList<global::C.UserEntry> b(JsonNode? users)
    {
        return Items(users).Select(user => (Name: D(user?[Messages.UserName()]).Trim(), User: user))
            .Where(entry => entry.Name.Length > 0)
            .Select(entry => new global::C.UserEntry(entry.Name, entry.Name, D(entry.User![Messages.UserGroup()])))
            .ToArray();
    }

    /// <summary>The config names behind a settings key: the key names one config.</summary>
    public static string[]? A(string key) => string.IsNullOrWhiteSpace(key) ? null : [key];

    /// <summary>A config name for a channel: the channel marker becomes the channel's 0-based index.</summary>
    public static string A(string name, int channel) => name.Replace(Messages.qW(), (channel - 1).ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);

    /// <summary>The settings value of a key: its one config, or an object of its configs by name.</summary>
    public static JsonNode A(string key, IReadOnlyDictionary<string, JsonNode> configs)
    {
        string[] names = A(key) ?? [];
        if (names.Length == 1 && configs.TryGetValue(names[0], out JsonNode? single)) return single.DeepClone();
        return new JsonObject(names.Where(configs.ContainsKey).Select(name => KeyValuePair.Create(name, (JsonNode?)configs[name].DeepClone())));
    }

    /// <summary>
    /// Puts a settings value (the form A(key, configs) gives) into the current configs and returns
    /// the names of the configs that changed.
    /// </summary>
    public static IReadOnlyList<string> A(string key, JsonNode value, IDictionary<string, JsonNode> current, int channel, int channels, int protocolVersion)
    {
        string[] names = A(key) ?? [];
        List<string> changed = [];
        foreach (string name in names)
        {
            JsonNode? wanted = names.Length == 1 ? value : value[name];
            if (wanted == null || !current.TryGetValue(name, out JsonNode? config)) continue;
            JsonNode merged = Merge(config, wanted);
            if (JsonNode.DeepEquals(merged, config)) continue;
            current[name] = merged;
            changed.Add(name);
        }
        return changed;
    }

    /// <summary>Writes a device into the remote channel config: the slot's first device entry, or a copy of <paramref name="template"/>.</summary>
    public static void A(JsonNode config, JsonNode? template, global::D.ScheduleMode mode)
    {
        JsonArray list = config[Messages.pl()] as JsonArray ?? (JsonArray)(config[Messages.pl()] = new JsonArray());
        if (list.Count == 0) list.Add(template?.DeepClone() ?? new JsonObject());
        JsonNode entry = list[0] ?? (list[0] = new JsonObject());
        entry[Messages.RemoteAddress()] = mode.Address.Trim();
        entry[Messages.RemotePort()] = mode.Port;
        entry[Messages.RemoteUser()] = mode.User;
        entry[Messages.pM()] = mode.Password;
        entry[Messages.RemoteChannel()] = mode.RemoteChannel;
        entry[Messages.RemoteEnable()] = mode.IsEnabled;
    }

    /// <summary>Turns the remote channel config's device on.</summary>
    public static void B(JsonNode config)
    {
        if (Items(config[Messages.pl()]).FirstOrDefault() is JsonObject entry) entry[Messages.RemoteEnable()] = true;
    }

    /// <summary>A list node, or the first list inside an object node.</summary>
    private static IEnumerable<JsonNode?> Items(JsonNode? node)
        => node as JsonArray ?? (node as JsonObject)?.Select(pair => pair.Value).OfType<JsonArray>().FirstOrDefault() ?? (IEnumerable<JsonNode?>)[];

    private static bool Flag(JsonNode? node) => node is JsonValue value && value.TryGetValue(out bool flag) ? flag : F(node) != 0;

    private static DateTime? ParseTime(JsonNode? node)
        => DateTime.TryParseExact(D(node), Messages.fD(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out DateTime time) ? time : null;

    private static long Time(JsonNode? node, TimeZoneInfo zone)
        => ParseTime(node) is { } local && DateTime.SpecifyKind(local, DateTimeKind.Unspecified) is var time ? new DateTimeOffset(time, zone.GetUtcOffset(time)).ToUnixTimeSeconds() : 0L;

    private static JsonNode Merge(JsonNode config, JsonNode wanted)
    {
        if (config is not JsonObject current || wanted is not JsonObject changes) return wanted.DeepClone();
        JsonObject merged = (JsonObject)current.DeepClone();
        foreach (KeyValuePair<string, JsonNode?> change in changes) merged[change.Key] = change.Value?.DeepClone();
        return merged;
    }
}
