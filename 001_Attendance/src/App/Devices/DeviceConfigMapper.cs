/*
 * Maps a camera configuration held as JSON (an object of devices keyed by string plus an optional
 * channel array) to and from numbered slots that start at 1. The read paths resolve each slot to a
 * device key, either through enabled channel entries or by parsing numeric key suffixes, and then
 * turn the usable devices into CameraChannel or ChannelInfo records. The write paths deep-clone
 * both collections, edit the clones and return a new ConfigDocument, leaving the input untouched.
 * Enable flags are written in the form the existing devices already use. SlotsMatch compares two
 * documents after blanking the volatile fields.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using CaltaRio.Core;
using Devices;
using Messages = Resources.Messages;

namespace App.Devices
{
    /// <summary>
    /// CONFIG_NETCAMERA_INFO 的读写层：设备节点与通道表之间的映射、设备写入、停用与槽位迁移。
    /// 所有写操作都在深拷贝上进行，返回新的 <see cref="ConfigDocument"/>。
    /// </summary>
    public static class DeviceConfigMapper
    {
        private const string NetCameraInfoUuid = "uuid:System_CONFIG_NETCAMERA_INFO_";

        /// <summary>设备集合 + 可选的通道表。</summary>
        public sealed record ConfigDocument(JsonObject Devices, JsonArray? Channels);

        /// <summary>
        /// 通道号（从 1 起）→ 设备键。有通道表时取其中已启用且指向现存设备的条目；
        /// 否则从设备键的数字后缀推出槽位。
        /// </summary>
        public static Dictionary<int, string> ActiveDeviceSlots(ConfigDocument document)
        {
            // Keys are 1-based slots and values are device keys.
            var map = new Dictionary<int, string>();
            var channels = document.Channels;
            if (channels != null)
            {
                // With a channel table, the slot is the array index plus one, and this branch
                // returns without falling back to key suffixes even if the map ends up empty.
                // Entries that are not objects, are disabled, have no key or name a missing device
                // are skipped, which leaves gaps.
                for (var i = 0; i < channels.Count; i++)
                {
                    if (channels[i] is JsonObject channel && IsEnabled(channel[Messages.OM()]))
                    {
                        var key = Scalar(channel[Messages.YO()]);
                        if (!string.IsNullOrEmpty(key) && document.Devices.ContainsKey(key)) map[i + 1] = key;
                    }
                }
                return map;
            }
            foreach (var (key, _) in document.Devices)
            {
                // Without a table, the slot comes from the key suffix: a key of the Messages.Yo()
                // prefix followed by "3" gives slot 4. For the Messages.YP() prefix, five
                // characters are skipped. NumberStyles.None rejects signs and whitespace, suffixes
                // of 256 or more are dropped, and a later key with the same slot overwrites an
                // earlier one.
                var digits = key.StartsWith(Messages.Yo(), StringComparison.Ordinal) ? key.Substring(Messages.Yo().Length)
                    : key.StartsWith(Messages.YP(), StringComparison.Ordinal) ? key.Substring(5)
                    : Messages.aW();
                if (int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out var slot) && slot < 256)
                    map[slot + 1] = key;
            }
            return map;
        }

        /// <summary>
        /// Returns the key named by the table entry when that device exists, whether or not the
        /// entry is enabled. Otherwise it builds a key from the prefix already in use, so channel 5
        /// yields the prefix plus "4". The channel is expected to be at least 1.
        /// </summary>
        public static string DeviceKeyForChannel(ConfigDocument document, int channel)
        {
            var channels = document.Channels;
            if (channels != null && channel <= channels.Count && channels[channel - 1] is JsonObject entry)
            {
                var key = Scalar(entry[Messages.YO()]);
                if (!string.IsNullOrEmpty(key) && document.Devices.ContainsKey(key)) return key;
            }
            var prefix = document.Devices.Any(d => d.Key.StartsWith(Messages.Yo(), StringComparison.Ordinal)) ? Messages.Yo() : Messages.YP();
            return prefix + (channel - 1).ToString();
        }

        /// <summary>
        /// Only enabled devices with a real address are included. The optional slot-keyed inputs
        /// supply display names, online state and the detect marker. The result is sorted by slot.
        /// </summary>
        public static IReadOnlyList<CameraChannel> BuildDeviceEntries(ConfigDocument document,
            IReadOnlyDictionary<int, string>? names = null, IReadOnlyDictionary<int, bool>? online = null, IReadOnlySet<int>? poe = null)
            => ActiveDeviceSlots(document)
                .Where(e => document.Devices[e.Value] is JsonObject device && IsUsableDevice(device))
                .Select(e => CreateDeviceEntry(document, e, names, online, poe))
                .OrderBy(c => c.Slot)
                .ToArray();

        /// <summary>
        /// Uses the same slot resolution and usability filter as BuildDeviceEntries, but projects
        /// into ChannelInfo.
        /// </summary>
        public static IReadOnlyList<ChannelInfo> BuildChannelInfos(ConfigDocument document)
            => ActiveDeviceSlots(document)
                .Where(e => document.Devices[e.Value] is JsonObject device && IsUsableDevice(device))
                .Select(e => CreateChannelInfo(document, e))
                .OrderBy(c => c.Channel)
                .ToArray();

        /// <summary>把一台设备的连接参数写入其槽位（槽位不存在时按现有设备或默认模板新建）。</summary>
        public static ConfigDocument ApplyDeviceConfig(ConfigDocument document, CameraEndpoint endpoint)
        {
            // Validation runs before any cloning, so an invalid endpoint throws with nothing
            // changed.
            TransportRouter.ValidateEndpoint(CameraTransport.DahuaSdk, endpoint);
            var devices = document.Devices.DeepClone().AsObject();
            var channels = document.Channels?.DeepClone().AsArray();
            // The key is resolved against the clones; a slot with no device object gets a template
            // built from the existing devices.
            var key = DeviceKeyForChannel(new ConfigDocument(devices, channels), endpoint.Slot);
            var device = devices[key] as JsonObject ?? CreateDeviceTemplate(devices);
            var address = endpoint.Address.Trim();
            // The old address is captured before it is overwritten, so the change check below can
            // clear stale identification fields.
            var previousAddress = Scalar(device[Messages.ru()]);
            var protocol = ResolveProtocolValue(devices, endpoint.Protocol);
            device[Messages.ru()] = address;
            device[Messages.Yp()] = protocol;
            // The second protocol field is updated only if it is already present, so no new field
            // is added.
            if (device.ContainsKey(Messages.YQ())) device[Messages.YQ()] = protocol;
            device[CameraJsonConfig.PortKeyName(endpoint.Protocol)] = endpoint.Port;
            device[Messages.TE()] = endpoint.User.Trim();
            // An empty password keeps the stored one.
            if (endpoint.Password.Length > 0) device[Messages.Te()] = endpoint.Password;
            device[Messages.OM()] = EnabledValue(devices, true);
            if (!previousAddress.Equals(address, StringComparison.OrdinalIgnoreCase))
            {
                // 地址变更后旧设备的识别信息不再可信
                if (device.ContainsKey(Messages.Yq())) device[Messages.Yq()] = Messages.aW();
                if (device.ContainsKey(Messages.YR())) device[Messages.YR()] = Messages.aW();
            }
            // Stream URLs are written only for the Messages.YN() protocol. They go into the first
            // stream object, and into the device itself when there is no stream object or the
            // device carries the Messages.YS() field directly.
            if (endpoint.Protocol == Messages.YN())
            {
                var stream = (device[Messages.Yr()] as JsonArray)?.OfType<JsonObject>().FirstOrDefault();
                if (stream != null) CameraJsonConfig.WriteStreams(stream, endpoint);
                if (stream == null || device.ContainsKey(Messages.YS())) CameraJsonConfig.WriteStreams(device, endpoint);
            }
            devices[key] = device;
            if (channels != null)
            {
                // The remote channel is stored zero-based, so endpoint value 1 is written as 0;
                // values of 0 or below leave the entry's current value.
                var entry = EnsureChannelEntry(channels, devices, endpoint.Slot, key);
                if (endpoint.RemoteChannel > 0) entry[Messages.XE()] = endpoint.RemoteChannel - 1;
            }
            return new ConfigDocument(devices, channels);
        }

        /// <summary>停用一个通道上的设备（及其通道表条目）。</summary>
        public static ConfigDocument RemoveChannel(ConfigDocument document, int channel)
        {
            var devices = document.Devices.DeepClone().AsObject();
            var channels = document.Channels?.DeepClone().AsArray();
            // A slot that is not active throws, and so does a slot whose device is disabled or has
            // a placeholder address.
            var key = ActiveDeviceSlots(new ConfigDocument(devices, channels)).GetValueOrDefault(channel)
                ?? throw new InvalidOperationException(Messages.Ys());
            var device = devices[key]!.AsObject();
            if (!IsUsableDevice(device)) throw new InvalidOperationException(Messages.Ys());
            device[Messages.OM()] = EnabledValue(devices, false);
            // The channel entry is disabled too, so ActiveDeviceSlots no longer maps this slot.
            if (channels?[channel - 1] is JsonObject entry) entry[Messages.OM()] = EnabledValue(devices, false);
            return new ConfigDocument(devices, channels);
        }

        /// <summary>按映射把设备从源槽位迁到目标槽位；不再被任何映射占用的源槽位被停用。</summary>
        public static ConfigDocument ApplyChannelMappings(ConfigDocument document, IReadOnlyList<SlotMapping> mappings)
        {
            var devices = document.Devices.DeepClone().AsObject();
            var channels = document.Channels?.DeepClone().AsArray();
            var slotToKey = ActiveDeviceSlots(new ConfigDocument(devices, channels));
            // Every source is checked before any write, so one bad mapping aborts the whole batch.
            foreach (var mapping in mappings)
            {
                if (slotToKey.TryGetValue(mapping.From, out var key) && devices[key] is JsonObject source && IsUsableDevice(source))
                    continue;
                throw new InvalidOperationException(Messages.Ys());
            }
            // Sources are snapshotted before any write so that swaps such as 1→2 with 2→1 copy the
            // original devices. A repeated From makes ToDictionary throw.
            var sourceDevices = mappings.ToDictionary(m => m.From, m => devices[slotToKey[m.From]]!.DeepClone());
            var sourceRemoteChannels = mappings.ToDictionary(m => m.From, m => (channels?[m.From - 1] as JsonObject)?[Messages.XE()]?.DeepClone());
            var targets = mappings.Select(m => m.To).ToHashSet();
            // Sources that are not also targets are disabled; for example, mapping 1→2 disables
            // slot 1. A source that is also a target is overwritten below anyway.
            foreach (var mapping in mappings.Where(m => !targets.Contains(m.From)))
            {
                devices[slotToKey[mapping.From]]!.AsObject()[Messages.OM()] = EnabledValue(devices, false);
                if (channels?[mapping.From - 1] is JsonObject entry) entry[Messages.OM()] = EnabledValue(devices, false);
            }
            foreach (var mapping in mappings)
            {
                // The target key is resolved against the partly updated state, reusing a table
                // entry's key or building one from the prefix.
                var key = DeviceKeyForChannel(new ConfigDocument(devices, channels), mapping.To);
                devices[key] = sourceDevices[mapping.From].DeepClone();
                if (channels != null)
                {
                    var entry = EnsureChannelEntry(channels, devices, mapping.To, key);
                    var remote = sourceRemoteChannels[mapping.From];
                    // The source's remote channel is copied only if it had one; otherwise the
                    // target keeps its current value.
                    if (remote != null) entry[Messages.XE()] = remote;
                }
            }
            return new ConfigDocument(devices, channels);
        }

        /// <summary>两份配置在给定槽位上的设备是否一致（忽略名称、在线与探测状态）。</summary>
        public static bool SlotsMatch(ConfigDocument current, ConfigDocument target, IEnumerable<int> slots)
        {
            var currentEntries = BuildDeviceEntries(current).ToDictionary(c => c.Slot);
            var targetEntries = BuildDeviceEntries(target).ToDictionary(c => c.Slot);
            // A slot missing from both documents compares null with null and counts as a match.
            return slots.All(slot => CloneAsOffline(currentEntries.GetValueOrDefault(slot)) == CloneAsOffline(targetEntries.GetValueOrDefault(slot)));
        }

        private static CameraChannel CreateDeviceEntry(ConfigDocument document, KeyValuePair<int, string> entry,
            IReadOnlyDictionary<int, string>? names, IReadOnlyDictionary<int, bool>? online, IReadOnlySet<int>? poe)
        {
            // The cast relies on callers having already filtered to JsonObject devices.
            var device = (JsonObject)document.Devices[entry.Value]!;
            var protocol = CameraJsonConfig.NormalizeVendorProtocol(Scalar(device[Messages.Yp()]));
            // A blank custom name falls back to the name stored on the device.
            var custom = names?.GetValueOrDefault(entry.Key)?.Trim();
            var name = !string.IsNullOrEmpty(custom) ? custom : Scalar(device[Messages.rs()]);
            bool? isOnline = online != null && online.TryGetValue(entry.Key, out var state) ? state : null;
            var remoteChannel = RemoteChannelOf(document.Channels, entry.Key);
            // Takes the first stream object whose Messages.YS() field is not blank; if there is
            // none, URLs are read from the device object.
            var stream = (device[Messages.Yr()] as JsonArray)?.OfType<JsonObject>().FirstOrDefault(s => Scalar(s[Messages.YS()]).Length > 0);
            string mainStream, subStream;
            if (protocol == Messages.YN())
                (mainStream, subStream) = CameraJsonConfig.ReadStreamUrls(stream ?? device);
            else
            {
                mainStream = Messages.aW();
                subStream = Messages.aW();
            }
            return new CameraChannel(entry.Key, name, protocol, Scalar(device[Messages.ru()]), CameraJsonConfig.ReadPort(device, protocol),
                Scalar(device[Messages.TE()]), isOnline, poe?.Contains(entry.Key) ?? false ? Messages.aiN() : Messages.aW(),
                remoteChannel, mainStream, subStream, 0);
        }

        private static ChannelInfo CreateChannelInfo(ConfigDocument document, KeyValuePair<int, string> entry)
        {
            var device = (JsonObject)document.Devices[entry.Value]!;
            var rawProtocol = Scalar(device[Messages.Yp()]);
            // An empty primary protocol falls back to the Messages.YQ() field before
            // normalization.
            var protocol = CameraJsonConfig.NormalizeVendorProtocol(!string.IsNullOrEmpty(rawProtocol) ? rawProtocol : Scalar(device[Messages.YQ()]));
            var model = Scalar(device[Messages.Yq()]);
            // The maker lookup depends on whether the protocol is Messages.Eu().
            return new ChannelInfo(entry.Key, Scalar(device[Messages.ru()]), CameraJsonConfig.ReadPort(device, protocol), protocol,
                protocol == Messages.Eu() ? ProtocolCatalog.MakerOrRecorderMaker(model) : ProtocolCatalog.MakerOf(model), model,
                Scalar(device[Messages.YV()]), Scalar(device[Messages.YR()]), Messages.aW(), null)
            {
                RemoteChannel = RemoteChannelOf(document.Channels, entry.Key)
            };
        }

        /// <summary>
        /// Converts the stored zero-based index to 1-based (stored 2 returns 3). An entry that is
        /// missing, not an object or not a number returns 0.
        /// </summary>
        private static int RemoteChannelOf(JsonArray? channels, int slot)
            => channels?.ElementAtOrDefault(slot - 1) is JsonObject entry && int.TryParse(Scalar(entry[Messages.XE()]), out var index)
                ? index + 1
                : 0;

        private static bool IsUsableDevice(JsonObject device)
        {
            // Usable means enabled, with an address that is not empty and not either placeholder
            // value.
            if (!IsEnabled(device[Messages.OM()])) return false;
            var address = Scalar(device[Messages.ru()]);
            return !string.IsNullOrEmpty(address) && address != Messages.ta() && address != Messages.YT();
        }

        private static string ResolveProtocolValue(JsonObject devices, string protocol)
        {
            // The SDK protocol reuses the first SDK-type value already present among the devices,
            // defaulting to Messages.Yt(). Any protocol not handled here throws.
            if (protocol == Messages.Eu())
                return devices.Select(d => Scalar(d.Value?[Messages.Yp()])).FirstOrDefault(IsSdkProtocolValue) ?? Messages.Yt();
            if (protocol == Messages.bN()) return Messages.Pf();
            if (protocol == Messages.YN()) return Messages.nl();
            throw new ArgumentException(Messages.YU());
        }

        private static bool IsSdkProtocolValue(string value)
            => value == Messages.Yt() || value == Messages.aJP() || value == Messages.aJo();

        /// <summary>按库里现有 enable 的序列化形态（数值或布尔）生成启用标记。</summary>
        private static JsonNode EnabledValue(JsonObject devices, bool enabled)
        {
            // Uses the first device whose flag is a JsonValue. A number is chosen only when that
            // sample reads as an int and not as a bool; with no sample, a bool is used.
            var sample = devices.Select(d => d.Value?[Messages.OM()]).OfType<JsonValue>().FirstOrDefault();
            if (sample == null || !sample.TryGetValue<int>(out _) || sample.TryGetValue<bool>(out _))
                return JsonValue.Create(enabled);
            return JsonValue.Create(enabled ? 1 : 0);
        }

        private static JsonObject EnsureChannelEntry(JsonArray channels, JsonObject devices, int slot, string key)
        {
            // Pads the table with disabled placeholder entries: with 2 entries and slot 5, three
            // entries are added at indexes 2, 3 and 4.
            while (channels.Count < slot)
            {
                channels.Add(new JsonObject
                {
                    [Messages.Yu()] = 200,
                    [Messages.XE()] = 0,
                    [Messages.YO()] = Messages.aW(),
                    [Messages.OM()] = EnabledValue(devices, false),
                });
            }
            // A null or non-object entry at the slot is replaced before the key is assigned.
            if (channels[slot - 1] is not JsonObject entry)
            {
                entry = new JsonObject { [Messages.Yu()] = 200, [Messages.XE()] = 0 };
                channels[slot - 1] = entry;
            }
            entry[Messages.YO()] = key;
            // The entry is always enabled and pointed at the key, even if it already existed.
            entry[Messages.OM()] = EnabledValue(devices, true);
            return entry;
        }

        /// <summary>以现有首台设备为模板（清空身份与凭据字段），没有设备时用默认端口 80/37777/554。</summary>
        private static JsonObject CreateDeviceTemplate(JsonObject devices)
        {
            // Clears identity and credential fields only where the sample has them, so the
            // template keeps the sample's shape.
            var sample = devices.Select(d => d.Value).OfType<JsonObject>().FirstOrDefault();
            if (sample != null)
            {
                var template = sample.DeepClone().AsObject();
                foreach (var field in new[] { Messages.ru(), Messages.TE(), Messages.Te(), Messages.Yq(), Messages.YR(), Messages.YV(), Messages.YS(), Messages.Yv() })
                {
                    if (template.ContainsKey(field)) template[field] = Messages.aW();
                }
                if (template[Messages.Yr()] is JsonArray streams)
                {
                    // Every stream object gets its Messages.YS() and Messages.Yv() fields cleared.
                    foreach (var stream in streams.OfType<JsonObject>())
                    {
                        stream[Messages.YS()] = Messages.aW();
                        stream[Messages.Yv()] = Messages.aW();
                    }
                }
                if (template.ContainsKey(Messages.rs())) template[Messages.rs()] = Messages.BD();
                return template;
            }
            // With no devices, fixed defaults are used. Its literal true enable flag is
            // overwritten by ApplyDeviceConfig right afterwards.
            return new JsonObject
            {
                [Messages.ru()] = Messages.aW(),
                [Messages.OM()] = true,
                [Messages.YW()] = 80,
                [Messages.rs()] = Messages.BD(),
                [Messages.Te()] = Messages.aW(),
                [Messages.rV()] = 37777,
                [Messages.Yp()] = Messages.Yt(),
                [Messages.Yw()] = 554,
                [Messages.TE()] = Messages.aW(),
                [Messages.YX()] = 1,
            };
        }

        private static bool IsEnabled(JsonNode? node)
        {
            // A missing or non-value node counts as disabled; a bool is read directly, otherwise
            // any nonzero int counts as enabled.
            if (node is not JsonValue value) return false;
            if (value.TryGetValue<bool>(out var flag)) return flag;
            return value.TryGetValue<int>(out var number) && number != 0;
        }

        /// <summary>
        /// Trims the node's string form, and null maps to Messages.aW(), so callers can compare and
        /// check length without null checks.
        /// </summary>
        private static string Scalar(JsonNode? node) => node?.ToString().Trim() ?? Messages.aW();

        /// <summary>
        /// Blanks name, online state and detect so that record equality in SlotsMatch compares only
        /// connection settings.
        /// </summary>
        internal static CameraChannel? CloneAsOffline(CameraChannel? channel)
            => channel is null ? null : channel with { Name = Messages.aW(), Online = null, Detect = Messages.aW() };
    }
}
