using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using App.Devices;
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
    /// <summary>
    /// The remote-device configs as the session names them: each member is the one of
    /// App.Devices.DeviceConfigMapper (001) on its ConfigDocument (devices object, channels list).
    /// </summary>
    private static partial class ChannelListBuilder
    {
        /// <summary>The device of every slot, named from <paramref name="names"/>; the running-camera names have no place in BuildDeviceEntries (its last set marks slots by number).</summary>
        internal static IReadOnlyList<RecordEntry> BuildDeviceEntries(ConfigDocument snapshot, Dictionary<int, string> names, Dictionary<int, bool> online, HashSet<string> running)
            => DeviceConfigMapper.BuildDeviceEntries(snapshot, names, online).Select(RecordEntry.From).ToArray();

        internal static ConfigDocument ApplyDeviceConfig(ConfigDocument snapshot, ScheduleMode mode) => DeviceConfigMapper.ApplyDeviceConfig(snapshot, mode.Endpoint);

        internal static ConfigDocument ApplyChannelMappings(ConfigDocument snapshot, IReadOnlyList<RecordRange> swaps)
            => DeviceConfigMapper.ApplyChannelMappings(snapshot, swaps.Select(swap => new SlotMapping(swap.From, swap.To)).ToArray());

        internal static bool IsApplied(ConfigDocument target, ConfigDocument current, IReadOnlyList<int> slots) => DeviceConfigMapper.SlotsMatch(current, target, slots);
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
            => new(modes.Select((item, index) => (Key: index.ToString(CultureInfo.InvariantCulture), Value: (int)d.LanDeviceJson.AsNumber(item?[Messages.ModeValueKey()])))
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
