using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using D;
using Messages = Resources.Messages;

namespace DeviceControl;

/// <summary>
/// The remote-device configuration of the recorder's JSON interface when its remote-device object
/// is missing (ConnectEndpoint, ReleaseSlot, ApplyRoutes): the devices config (an object of device
/// entries by id) and the channels config (one entry per slot naming its device and channel); and
/// the recording-mode settings of GetStatus / ApplySettings.
/// </summary>
public sealed partial class DeviceSession : IPlaybackSource, IDisposable
{
    private static partial class ChannelListBuilder
    {
        internal sealed record ConfigSnapshot(JsonObject Devices, JsonArray Channels);

        /// <summary>The device of every slot, named from <paramref name="names"/>, enabled when the channel is online or its device runs.</summary>
        internal static IReadOnlyList<RecordEntry> A(ConfigSnapshot snapshot, Dictionary<int, string> names, Dictionary<int, bool> online, HashSet<string> running)
        {
            var entries = new List<RecordEntry>();
            for (int index = 0; index < (snapshot.Channels?.Count ?? 0); index++)
            {
                if (snapshot.Channels![index] is not JsonObject channel || Device(snapshot, channel) is not JsonObject device) continue;
                int slot = index + 1;
                bool enabled = channel[Messages.RemoteEnable()] is JsonValue flag && flag.TryGetValue(out bool on) && on;
                if (online != null && online.TryGetValue(slot, out bool seen)) enabled &= seen || (running?.Contains(d.p.D(device[Messages.Do()])) ?? false);
                entries.Add(new RecordEntry(slot, names?.GetValueOrDefault(slot) ?? d.p.D(device[Messages.Do()]), d.p.D(device[Messages.RemoteAddress()]), d.p.D(device[Messages.pM()]), enabled)
                {
                    Protocol = d.p.D(device[Messages.RemoteProtocol()]),
                    Port = (int)d.p.F(device[Messages.RemotePort()]),
                    User = d.p.D(device[Messages.RemoteUser()]),
                    RemoteChannel = (int)d.p.F(channel[Messages.RemoteChannel()]),
                });
            }
            return entries;
        }

        /// <summary>The configs with the device put on its slot.</summary>
        internal static ConfigSnapshot A(ConfigSnapshot snapshot, ScheduleMode mode)
        {
            ConfigSnapshot copy = Copy(snapshot, mode.Slot);
            string id = DeviceId(mode.Slot);
            copy.Devices[id] = new JsonObject
            {
                [Messages.Do()] = mode.Name.Trim(),
                [Messages.RemoteAddress()] = mode.Address.Trim(),
                [Messages.RemotePort()] = mode.Port,
                [Messages.RemoteUser()] = mode.User,
                [Messages.pM()] = mode.Password,
                [Messages.RemoteProtocol()] = mode.Protocol,
                [Messages.RemoteEnable()] = mode.IsEnabled,
            };
            copy.Channels[mode.Slot - 1] = new JsonObject { [Messages.RemoteDeviceKey()] = id, [Messages.RemoteChannel()] = mode.RemoteChannel, [Messages.RemoteEnable()] = mode.IsEnabled };
            return copy;
        }

        /// <summary>The configs with the slot's device taken off.</summary>
        internal static ConfigSnapshot a(ConfigSnapshot snapshot, int slot)
        {
            ConfigSnapshot copy = Copy(snapshot, slot);
            if (copy.Channels[slot - 1] is JsonObject channel)
            {
                channel[Messages.RemoteDeviceKey()] = string.Empty;
                channel[Messages.RemoteEnable()] = false;
            }
            return copy;
        }

        /// <summary>The configs with each From slot's device moved to its To slot, signing in with the swap's password.</summary>
        internal static ConfigSnapshot A(ConfigSnapshot snapshot, IReadOnlyList<RecordRange> swaps)
        {
            ConfigSnapshot copy = Copy(snapshot, swaps.Select(swap => Math.Max(swap.From, swap.To)).DefaultIfEmpty(0).Max());
            HashSet<int> targets = swaps.Select(swap => swap.To).ToHashSet();
            foreach (RecordRange swap in swaps)
            {
                if (snapshot.Channels.ElementAtOrDefault(swap.From - 1) is not JsonObject source) continue;
                copy.Channels[swap.To - 1] = source.DeepClone();
                if (Device(copy, source) is JsonObject device && swap.Password.Length > 0) device[Messages.pM()] = swap.Password;
                if (!targets.Contains(swap.From) && copy.Channels[swap.From - 1] is JsonObject left)
                {
                    left[Messages.RemoteDeviceKey()] = string.Empty;
                    left[Messages.RemoteEnable()] = false;
                }
            }
            return copy;
        }

        /// <summary>True when the device reports the wanted configs for the given slots.</summary>
        internal static bool IsApplied(ConfigSnapshot target, ConfigSnapshot current, IReadOnlyList<int> slots)
            => slots.All(slot => JsonNode.DeepEquals(target.Channels.ElementAtOrDefault(slot - 1), current.Channels?.ElementAtOrDefault(slot - 1))
                && JsonNode.DeepEquals(Device(target, target.Channels.ElementAtOrDefault(slot - 1) as JsonObject), Device(current, current.Channels?.ElementAtOrDefault(slot - 1) as JsonObject)));

        private static string DeviceId(int slot) => Messages.RemoteDevicePrefix() + slot.ToString(CultureInfo.InvariantCulture);

        private static JsonNode Device(ConfigSnapshot snapshot, JsonObject channel)
            => channel?[Messages.RemoteDeviceKey()]?.ToString() is { Length: > 0 } id ? snapshot.Devices?[id] : null;

        private static ConfigSnapshot Copy(ConfigSnapshot snapshot, int slots)
        {
            var channels = (JsonArray)(snapshot.Channels?.DeepClone() ?? new JsonArray());
            while (channels.Count < slots) channels.Add(new JsonObject());
            return new ConfigSnapshot((JsonObject)snapshot.Devices.DeepClone(), channels);
        }
    }

    /// <summary>Recording modes to set: per channel (0-based index as text) the mode number, and whether recording is on.</summary>
    private sealed class ModeRequest
    {
        public Dictionary<string, int> Modes { get; set; } = new();

        public bool Enabled { get; set; }
    }

    /// <summary>The mode number of a mode page value (the position in ModeNames, or the number itself); -1 when unknown.</summary>
    private static class DigestRecord
    {
        internal static int Parse(string value)
        {
            int index = Array.IndexOf(ModeNames, value.Trim());
            return index >= 0 ? index : int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number) ? number : -1;
        }
    }

    /// <summary>Reading and writing the recording-mode settings.</summary>
    private static class CertificateInfo
    {
        internal sealed record ModeReport(IReadOnlyDictionary<string, int> Modes, IReadOnlyList<JsonNode> Details);

        internal sealed record PageReport(string Document, IReadOnlyDictionary<string, string> Sections);

        internal static ModeReport Create(JsonArray modes, List<(JsonNode, JsonNode)> details)
            => new(modes.Select((item, index) => (Key: index.ToString(CultureInfo.InvariantCulture), Value: (int)d.p.F(item?[Messages.ModeValueKey()])))
                    .ToDictionary(pair => pair.Key, pair => pair.Value),
                details.Select(detail => (JsonNode)new JsonObject { [Messages.df()] = detail.Item1?.DeepClone(), [Messages.KG()] = detail.Item2?.DeepClone() }).ToArray());

        internal static PageReport Create(string document, Dictionary<string, string> sections) => new(document, sections);

        /// <summary>The mode list with the wanted modes set and recording switched as asked.</summary>
        internal static JsonArray Apply(JsonArray current, Dictionary<string, int> modes, bool enabled)
        {
            var updated = (JsonArray)current.DeepClone();
            for (int index = 0; index < updated.Count; index++)
            {
                if (updated[index] is not JsonObject item) continue;
                if (modes.TryGetValue(index.ToString(CultureInfo.InvariantCulture), out int mode)) item[Messages.ModeValueKey()] = mode;
                item[Messages.ModeEnableKey()] = enabled;
            }
            return updated;
        }

        /// <summary>The mode page with the new mode; a mode the page's capability list does not name is refused.</summary>
        internal static string Apply(string document, int setting, string capability)
        {
            if (setting < 0 || setting >= ModeNames.Length) throw new InvalidOperationException(Messages.cG());
            string name = ModeNames[setting];
            if (capability != null && !capability.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).Contains(name)) throw new InvalidOperationException(Messages.Cr());
            XDocument page = XDocument.Parse(document);
            XElement field = page.Descendants().FirstOrDefault(DelegateCache.Instance.IsSecondQvElement) ?? throw new InvalidOperationException(Messages.Cr());
            field.Value = name;
            return page.ToString(SaveOptions.DisableFormatting);
        }
    }
}
