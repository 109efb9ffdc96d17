using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using b;
using CaltaRio.Core;
using D;
using ChannelInfo = D.ChannelInfo;
using Messages = Resources.Messages;

namespace DeviceControl;

/// <summary>
/// The IPlaybackSource members DeviceSession lacked, each written over the session's own routes
/// (the JSON interface of the new SDK, the web pages and native calls of the legacy one), and the
/// helpers the other pieces call for them.
/// </summary>
public sealed partial class DeviceSession : IPlaybackSource, IDisposable
{
    private static readonly IReadOnlyList<Devices.ChannelConfigs.CustomProtocol> NoProtocols = [];

    // ---- routes -------------------------------------------------------------------------------

    /// <summary>
    /// Tries the ways (kinds) of doing one thing in order, the one that worked last time first, and
    /// remembers the one that works (except <paramref name="unremembered"/>). Null when none works.
    /// </summary>
    private string ResolveRoute(string route, IReadOnlyList<string> kinds, Func<string, bool> attempt, string unremembered)
    {
        string saved = GetRouteValue(route);
        foreach (string kind in kinds.Where(kind => kind == saved).Concat(kinds.Where(kind => kind != saved)))
        {
            if (!attempt(kind)) continue;
            if (kind != saved && kind != unremembered) SetRouteValue(route, kind);
            return kind;
        }
        if (saved != null) RemoveRouteValue(route);
        return null;
    }

    private static bool ReadBoolValue(JsonObject node, string key)
        => node[key] is JsonValue value && (value.TryGetValue(out bool flag) ? flag : value.TryGetValue(out int number) && number != 0);

    /// <summary>A per-channel path: the template with the channel number in it.</summary>
    private static string ResolveTemplate(ChannelSpec spec, int index) => string.Format(CultureInfo.InvariantCulture, spec.Template, index);

    private static string DescribeChannel(string key, int index) => ResolveTemplate(new ChannelSpec(key, key), index);

    /// <summary>
    /// A device setting of a channel, cached for NameCacheLifetime unless refresh is asked: on the
    /// new SDK the config reply for the key and channel (its params as the device sends them), on
    /// the legacy one the web page of the key, else the name record the session builds itself.
    /// The channel page key also feeds the page cache BuildChannelPageJson reads.
    /// </summary>
    public string GetChannelValue(string key, int channel = 1, bool refresh = false)
    {
        EnsureInitialized();
        if (channel < 1 || channel > Math.Max(1, Channels)) throw new InvalidOperationException(Messages.di());
        lock (cacheLock)
        {
            if (!refresh && valueCache.TryGetValue((key, channel), out var hit) && DateTime.UtcNow - hit.At < NameCacheLifetime) return hit.Value;
        }
        string value;
        if (useNewApi)
        {
            JsonNode reply = CallMethod(Messages.Dl(), new JsonObject { [Messages.DM()] = key, [Messages.DN()] = channel - 1 }, 8000) ?? throw new InvalidOperationException(Messages.Cr());
            value = new JsonObject { [Messages.aR()] = reply.DeepClone() }.ToJsonString(global::App.Devices.CameraConfig.JsonOptions);
        }
        else
        {
            var reader = new ResponseReader { Owner = this, Index = channel, Descriptor = new ChannelSpec(key, key) };
            if (ResolveRoute(key, new ReadOnlyArrayList<string>(new[] { Messages.Eq(), Messages.ER() }), reader.TryRead, Messages.ER()) == null)
                throw reader.Error ?? new InvalidOperationException(Messages.Cr());
            value = reader.Xml;
        }
        lock (cacheLock)
        {
            valueCache[(key, channel)] = (DateTime.UtcNow, value);
            if (key == Messages.Dp()) channelTimestamps[channel] = (DateTime.UtcNow, value);
        }
        return value;
    }

    public IReadOnlyDictionary<string, string> GetLabels(IReadOnlyList<LabelRequest> requests)
    {
        var store = new ResultStore { Owner = this, Results = new ConcurrentDictionary<string, string>() };
        Parallel.ForEach(requests, new ParallelOptions { MaxDegreeOfParallelism = 4 }, store.StoreResult);
        return store.Results;
    }

    /// <summary>Moves devices between slots (each From to its To); an error text, or null.</summary>
    public string GetLabels(IReadOnlyList<RecordRange> ranges)
    {
        EnsureInitialized();
        ClearDetectionCache();
        if (!useNewApi) throw new InvalidOperationException(Messages.Cr());
        return ApplyRoutes(ranges);
    }

    /// <summary>The device info block of a channel (GetDeviceInfoCmd), or null when the device gives none.</summary>
    private byte[] ReadDeviceInfoBlock(int index)
    {
        nint buffer = Marshal.AllocHGlobal(ChannelInfoSize);
        try
        {
            Marshal.Copy(new byte[ChannelInfoSize], 0, buffer, ChannelInfoSize);
            uint returned = 0;
            if (GetMainExport<DeviceIoctl>(Messages.dD())((int)deviceHandle2, GetDeviceInfoCmd, ToNativeChannel(index), buffer, ChannelInfoSize, ref returned) == 0) return null;
            byte[] block = new byte[Math.Min((int)returned, ChannelInfoSize)];
            Marshal.Copy(buffer, block, 0, block.Length);
            return block;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>A channel's description page with the channel number the caller asked for (the page numbers channels from 0 with the suffix form).</summary>
    private string TransformXmlForChannel(string xml, int index, bool suffix)
    {
        XDocument document = XDocument.Parse(xml);
        foreach (XElement id in document.Descendants().Where(element => element.Name.LocalName == Messages.Dn() && !element.HasElements))
            id.Value = (suffix ? index - 1 : index).ToString(CultureInfo.InvariantCulture);
        return document.ToString(SaveOptions.DisableFormatting);
    }

    /// <summary>Description pages built from the native info block when the web page is missing.</summary>
    private static class ConfigSerializer
    {
        internal static string EmptyDescription() => new XElement(Messages.es(), new XElement(Messages.Dn(), 0)).ToString(SaveOptions.DisableFormatting);

        internal static string DescriptionFromBlock(byte[] block, int index)
            => new XElement(Messages.es(),
                new XElement(Messages.Dn(), index),
                new XElement(Messages.Do(), TextDecoder.Decode(block.AsSpan(0, Math.Min(block.Length, MaxNameBytes)).ToArray())),
                new XElement(Messages.qn(), block.Length >= 2 * MaxNameBytes ? TextDecoder.Decode(block.AsSpan(MaxNameBytes, MaxNameBytes).ToArray()) : string.Empty))
                .ToString(SaveOptions.DisableFormatting);
    }

    // ---- JSON interface helpers -----------------------------------------------------------------

    /// <summary>Runs work on a JSON-RPC object of the remote-device manager, which is released afterwards.</summary>
    private T InvokeWithSession<T>(Func<long, T> work)
    {
        EnsureInitialized();
        lastActivityUtc = DateTime.UtcNow;
        long session = (CallMethod(Messages.RemoteDeviceObject() + Messages.hM(), null, 5000) as JsonValue)?.TryGetValue(out long value) == true && value != 0
            ? value
            : throw new InvalidOperationException(Messages.Fr());
        try
        {
            return work(session);
        }
        finally
        {
            try { CallMethod(Messages.RemoteDeviceObject() + Messages.hN(), null, 5000, session); }
            catch (InvalidOperationException) { }
        }
    }

    private JsonNode InvokeRpc(string method, JsonObject arguments, ref RpcObject state)
        => CallMethod(method, arguments, 5000, state.Value == 0 ? null : state.Value);

    /// <summary>The remote channels of the recorder (one object per slot).</summary>
    private JsonArray QueryChannelArray(long session)
        => CallMethod(Messages.RemoteDeviceObject() + Messages.RemoteChannelsGet(), null, 8000, session)?[Messages.Dk()] as JsonArray ?? new JsonArray();

    /// <summary>Writes the changed slot entries into the channel list and sends it back.</summary>
    private void PushChannelUpdates(long session, JsonArray channels, IReadOnlyList<JsonObject> updates)
    {
        var list = (JsonArray)channels.DeepClone();
        foreach (JsonObject update in updates)
        {
            int slot = (int)update[Messages.ke()]!;
            JsonNode existing = list.OfType<JsonObject>().FirstOrDefault(item => item[Messages.ke()] is JsonValue value && value.TryGetValue(out int index) && index == slot);
            if (existing != null) list[list.IndexOf(existing)] = update.DeepClone();
            else list.Add(update.DeepClone());
        }
        CallMethod(Messages.RemoteDeviceObject() + Messages.RemoteChannelsSet(), new JsonObject { [Messages.Dk()] = list }, 15000, session);
    }

    /// <summary>Several calls in one request: per call whether it worked and its result; null when the batch failed.</summary>
    private (bool, JsonNode)[] QueryChannelMap((string, JsonNode)[] entries)
    {
        var requests = new JsonArray();
        var ids = new long[entries.Length];
        for (int index = 0; index < entries.Length; index++)
        {
            ids[index] = Interlocked.Increment(ref nextCallId);
            requests.Add(new JsonObject { [Messages.aQ()] = entries[index].Item1, [Messages.aR()] = entries[index].Item2?.DeepClone(), [Messages.Dn()] = ids[index] });
        }
        JsonArray responses;
        try
        {
            responses = CallMethod(Messages.DO(), requests, 8000) as JsonArray;
        }
        catch (Exception ex) when (ex is InvalidOperationException or JsonException)
        {
            return null;
        }
        if (responses == null) return null;
        var locator = new JsonItemLocator { Items = responses };
        return Enumerable.Range(0, entries.Length).Select(index => index < responses.Count ? locator.FindItem(ids[index], index) : (false, null)).ToArray();
    }

    /// <summary>The devices of the legacy device page by slot (custom protocols as the page stores them).</summary>
    private Dictionary<int, RecordEntry> QueryChannelMap(IReadOnlyList<Devices.ChannelConfigs.CustomProtocol> protocols)
        => ChannelCodec.ParseChannels(SendCommandText(Messages.Di(), Messages.dp(), null, 15000, false), null, null)
            .GroupBy(entry => entry.Slot).ToDictionary(group => group.Key, group => group.First());

    /// <summary>The page of one slot of the legacy device page.</summary>
    private string ResolveChannelName(int slot, int timeout) => SendCommandText(Messages.Di(), Devices.ChannelConfigs.FormatSlotKey(slot), null, timeout, false);

    /// <summary>The name the recorder shows for a slot now.</summary>
    private string ReadChannelLabel(int slot) => GetChannelNames(new SingleItemList<int>(slot)).GetValueOrDefault(slot)?.Trim();

    /// <summary>The remote devices of the JSON interface as a JSON list (Devices.CameraJsonConfig.MergeChannels), named as the recorder names its channels.</summary>
    private string FetchEntriesJson(long session)
    {
        Dictionary<int, string> names = GetChannelNames(null);
        return JsonSerializer.Serialize(Devices.CameraJsonConfig.MergeChannels(QueryChannelArray(session), null).Select(RecordEntry.From)
            .Select(entry => entry with { Name = names.GetValueOrDefault(entry.Slot) ?? entry.Name }).ToArray());
    }

    /// <summary>The devices the recorder finds on its network, as JSON (the search of GetAdaptersJson, waiting up to the given seconds).</summary>
    private string GetDeviceSnapshotJson(int waitSeconds, int[] channels)
    {
        var found = JsonSerializer.Deserialize<SlotListItem[]>(GetAdaptersJson(waitSeconds)) ?? [];
        return JsonSerializer.Serialize(channels == null ? found : found.Where((_, index) => channels.Contains(index + 1)).ToArray());
    }

    /// <summary>The devices of the legacy search page.</summary>
    private static class UserMapper
    {
        internal static IReadOnlyList<SlotListItem> ParseDevices(string xml)
            => FoundDevices.MergeDuplicates(XDocument.Parse(xml).Descendants().Where(element => element.Name.LocalName == Messages.CodecDeviceTag())
                .Select(element => new SlotListItem(Text(element, Messages.RemoteAddress()), int.TryParse(Text(element, Messages.RemotePort()), out int port) ? port : 0,
                    Text(element, Messages.Fi()), Text(element, Messages.RemoteProtocol()), Text(element, Messages.kB()), Text(element, Messages.qn()),
                    Text(element, Messages.FH()), Text(element, Messages.Do()), Text(element, Messages.Fh())))
                .Where(item => item.Address.Length > 0));

        private static string Text(XElement element, string name) => element.Elements().FirstOrDefault(child => child.Name.LocalName == name)?.Value.Trim() ?? string.Empty;
    }

    /// <summary>Writes one channel's part of a configuration through the JSON interface; false when the device has no such call.</summary>
    private bool TrySetMultiChannel(string name, int channelIndex, JsonNode config)
    {
        try
        {
            CallMethod(Messages.ConfigManagerSet(), new JsonObject { [Messages.DM()] = name, [Messages.DN()] = channelIndex, [Messages.aR()] = config?.DeepClone() }, 8000);
            return true;
        }
        catch (InvalidOperationException error) when (error.Message.Contains(Messages.Fr(), StringComparison.Ordinal))
        {
            return false;
        }
    }

    private void RefreshGuide(c.ConfigSource config)
    {
        channelSettings = config;
        pendingLoad = null;
        Interlocked.Exchange(ref notifyFlag, 1);
    }

    // ---- logs -----------------------------------------------------------------------------------

    /// <summary>Log entries from the native log query (12-byte records after a count).</summary>
    private List<EventRecord> ReadRecordsNative(DateTimeOffset from, DateTimeOffset to, int limit)
    {
        nint buffer = Marshal.AllocHGlobal(4 + limit * 12);
        try
        {
            Marshal.Copy(new byte[4 + limit * 12], 0, buffer, 4 + limit * 12);
            int returned = 0;
            if (GetMainExport<NativeReadBuffer>(Messages.DP()).Invoke(deviceHandle2, 75, buffer, 4 + limit * 12, ref returned, 8000) == 0)
                throw BuildSdkError(Messages.Dw());
            var reader = new NativeRecordReader { BufferPointer = buffer };
            int count = Math.Clamp(Marshal.ReadInt32(buffer), 0, Math.Min(limit, (returned - 4) / 12));
            return Enumerable.Range(0, count).Select(reader.ReadRecord)
                .Select(record => new EventRecord(DateTimeOffset.FromUnixTimeSeconds(record.First).LocalDateTime, record.Kind.ToString(CultureInfo.InvariantCulture), JsonSerializer.Serialize(record)))
                .Where(record => record.Time >= from.LocalDateTime && record.Time <= to.LocalDateTime)
                .ToList();
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>Log entries from the legacy log page.</summary>
    private List<EventRecord> QueryXmlRecords(DateTimeOffset from, DateTimeOffset to, int limit)
    {
        string xml = SendCommandText(Messages.fW(), Messages.LogSearchPath(), Devices.DateRangeParser.BuildSearchDescriptionForIds(Guid.NewGuid().ToString(Messages.fP()), [], from.LocalDateTime, to.LocalDateTime, 0, limit), 15000, false);
        return XDocument.Parse(xml).Descendants()
            .Select(element => (Time: DateTime.TryParseExact(element.Elements().FirstOrDefault(child => child.Name.LocalName == Messages.LogTime())?.Value.Trim(), Messages.fD(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out DateTime time) ? time : (DateTime?)null, Element: element))
            .Where(item => item.Time.HasValue)
            .Select(item => new EventRecord(item.Time!.Value, FindValueTrimmed(item.Element, Messages.LogType()), FindValueTrimmed(item.Element, Messages.LogData())))
            .Take(limit)
            .ToList();
    }

    private List<EventRecord> CollectRecords(DateTimeOffset from, DateTimeOffset to, int limit)
    {
        var loader = new DateRangeLoader { Owner = this, Start = from, End = to, Limit = limit };
        return ResolveRoute(Messages.LogRoute(), new ReadOnlyArrayList<string>(new[] { Messages.Eq(), Messages.ER() }), loader.LoadRanges, null) == null ? [] : loader.Ranges ?? [];
    }

    /// <summary>Log entries of the JSON interface (a log-find object paged by limit); null when the device has no such log.</summary>
    private List<EventRecord> FetchJsonRecords(DateTime from, DateTime to, int limit, bool translated)
    {
        try
        {
            JsonNode answer = CallWithSession(Messages.LogObject(), new JsonObject
            {
                [Messages.fG()] = new JsonObject
                {
                    [Messages.RecordStartKey()] = from.ToString(Messages.fD(), CultureInfo.InvariantCulture),
                    [Messages.RecordEndKey()] = to.ToString(Messages.fD(), CultureInfo.InvariantCulture),
                    [Messages.LogTranslate()] = translated,
                },
                [Messages.fh()] = limit,
            }, session => CallMethod(Messages.LogObject() + Messages.LogNext(), new JsonObject { [Messages.fh()] = limit }, 15000, session));
            return d.LanDeviceJson.LogEntries(answer?[Messages.Em()] ?? answer).Take(limit).ToList();
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    // ---- playback, sound ------------------------------------------------------------------------

    /// <summary>
    /// Sound of what is shown: the decoder's sound on the new SDK, the playback's audio on the
    /// legacy one, else the live player's. Remembered, so a restarted stream gets it back.
    /// </summary>
    public void SetSound(bool enabled)
    {
        if (useNewApi) (filter ?? throw new InvalidOperationException(Messages.NoDecoder())).SetEngineState(enabled);
        else if (PlaybackActive) ControlOrThrow(enabled ? 9u : 10u, Messages.SoundFailed());
        else (hardwareDecoder ?? throw new InvalidOperationException(Messages.NoDecoder())).SetPaused(enabled);
        autoReconnect = enabled;
    }

    private InvalidOperationException BuildRecordingError(int channel, DateTimeOffset from, DateTimeOffset to)
        => new(Messages.PlaybackStartFailed() + channel.ToString(CultureInfo.InvariantCulture) + " " + from.ToString(Messages.fD(), CultureInfo.InvariantCulture)
            + " " + to.ToString(Messages.fD(), CultureInfo.InvariantCulture) + " " + (uint)GetMainExport<NativeInit>(useNewApi ? "CLIENT_GetLastError" : "SmartSsGetLastError").Invoke());

    /// <summary>Turns on the device of a slot (as the LAN session does for its remote channels).</summary>
    public void StartPlayback(int channel)
    {
        EnsureInitialized();
        if (channel < 1 || channel > Channels) throw new InvalidOperationException(Messages.di());
        ClearDetectionCache();
        if (useNewApi)
        {
            InvokeWithSession(session =>
            {
                JsonArray channels = QueryChannelArray(session);
                JsonObject current = channels.OfType<JsonObject>().FirstOrDefault(item => item[Messages.ke()] is JsonValue value && value.TryGetValue(out int slot) && slot == channel - 1)
                    ?? throw new InvalidOperationException(Messages.QY());
                var enabled = (JsonObject)current.DeepClone();
                enabled[Messages.RemoteEnable()] = true;
                PushChannelUpdates(session, channels, new SingleItemList<JsonObject>(enabled));
                return 0;
            });
            return;
        }
        RecordEntry entry = QueryChannelMap(NoProtocols).GetValueOrDefault(channel) ?? throw new InvalidOperationException(Messages.QY());
        string page = ResolveChannelName(channel, 15000);
        XDocument document = XDocument.Parse(page);
        document.Descendants().FirstOrDefault(element => element.Name.LocalName == Messages.RemoteEnable())?.SetValue(1);
        SendCommandText(Messages.@do(), Devices.ChannelConfigs.FormatSlotKey(entry.Slot), document.ToString(SaveOptions.DisableFormatting), 15000, false);
    }

    public void SetStreaming(bool enabled)
    {
        if (activeChannel < 1) throw new InvalidOperationException(Messages.FrameUnavailable());
        SetStreamGate(activeChannel, enabled);
    }

    // ---- recordings -----------------------------------------------------------------------------

    /// <summary>The days (Unix seconds of local midnight) between from and to that have recordings on the channel.</summary>
    public IReadOnlyList<long> GetAvailableDays(int channel, DateTimeOffset from, DateTimeOffset to)
    {
        var days = new SortedSet<long>();
        foreach (var (start, end) in RecordedRanges(channel, from, to))
        {
            for (DateTime day = start.Date; day <= end && day < to.LocalDateTime; day = day.AddDays(1))
                if (day.AddDays(1) > from.LocalDateTime) days.Add(new DateTimeOffset(day).ToUnixTimeSeconds());
        }
        return days.ToArray();
    }

    /// <summary>The recorded segments of the channel between from and to, as (start, end, type) Unix-second triples.</summary>
    public IReadOnlyList<long> GetRecordingSegments(int channel, DateTimeOffset from, DateTimeOffset to)
        => RecordedRanges(channel, from, to).SelectMany(span => new[] { new DateTimeOffset(span.Start).ToUnixTimeSeconds(), new DateTimeOffset(span.End).ToUnixTimeSeconds(), 0L }).ToArray();

    private IReadOnlyList<(DateTime Start, DateTime End)> RecordedRanges(int channel, DateTimeOffset from, DateTimeOffset to)
    {
        EnsureInitialized();
        if (channel < 1 || channel > Channels) throw new InvalidOperationException(Messages.di());
        return useNewApi
            ? QueryRecordRanges(channel - 1, from.LocalDateTime, to.LocalDateTime, 500)
            : FindRecordTimes(channel, from.LocalDateTime, to.LocalDateTime).Select(span => (span.Start, span.End)).ToArray();
    }

    // ---- channels, device information -----------------------------------------------------------

    public string GetChannelsJson() => JsonSerializer.Serialize(GetChannels());

    /// <summary>The encoder capabilities of every channel's main stream.</summary>
    public string GetChannelsJson2()
    {
        EnsureInitialized();
        var result = new JsonObject();
        for (int channel = 1; channel <= Channels; channel++)
        {
            try { result[channel.ToString(CultureInfo.InvariantCulture)] = JsonNode.Parse(BuildChannelPageJson(channel, false)); }
            catch (Exception ex) when (ex is InvalidOperationException or JsonException) { }
        }
        return result.ToJsonString(global::App.Devices.CameraConfig.JsonOptions);
    }

    /// <summary>The devices on the recorder's slots (refresh drops the cached channel states first).</summary>
    public string GetLineupJson(bool refresh)
    {
        if (refresh) ClearDetectionCache();
        return GetDeviceInfoJson2();
    }

    /// <summary>True once after the device asked for a restart to apply a configuration.</summary>
    public bool TakePendingFlag() => Interlocked.Exchange(ref notifyFlag, 0) != 0;

    /// <summary>The device's own description pages (legacy) or system information (new SDK).</summary>
    public string GetDeviceInfoJson()
    {
        EnsureInitialized();
        if (useNewApi) return GetStatusSummary();
        var query = new DeviceQuery { Owner = this };
        Parallel.Invoke(query.FetchPrimary, query.FetchSecondary, query.FetchParsed);
        if (query.PrimaryResponse == null) throw query.PrimaryError ?? new InvalidOperationException(Messages.Cr());
        return JsonSerializer.Serialize(new[] { query.PrimaryResponse, query.SecondaryResponse, query.ParsedValue });
    }

    /// <summary>Applies a channel's encoder configuration: {"channel": n, "secondary": bool, "config": {...}} as JSON.</summary>
    public void ApplyConfig(string json)
    {
        EnsureInitialized();
        using JsonDocument document = JsonDocument.Parse(json);
        JsonElement root = document.RootElement;
        int channel = root.TryGetProperty(Messages.DN(), out JsonElement number) ? number.GetInt32() : 1;
        bool secondary = root.TryGetProperty(Messages.ConfigSecondaryKey(), out JsonElement sub) && sub.ValueKind == JsonValueKind.True;
        if (channel < 1 || channel > Channels) throw new InvalidOperationException(Messages.di());
        ApplyChannelConfig(channel, secondary, root.TryGetProperty(Messages.aR(), out JsonElement config) ? config : root);
        lock (cacheLock) channelTimestamps.Remove(channel);
    }

    public string GetDeviceStatusJson() => GetDeviceStatusJson(false);

    public string GetStatusJson() => GetDeviceStatusJson(true);

    public void SetDeviceConfig(string key, int channel, string value)
    {
        EnsureInitialized();
        if (useNewApi)
        {
            CallMethod(Messages.ConfigManagerSet(), new JsonObject { [Messages.DM()] = key, [Messages.DN()] = channel - 1, [Messages.aR()] = JsonNode.Parse(value) }, 15000);
        }
        else
        {
            SendCommandText(Messages.@do(), ResolveTemplate(new ChannelSpec(key, key), channel), value, 15000, false);
        }
        lock (cacheLock) valueCache.Remove((key, channel));
    }

    public void ApplyEnabledChannels(string json)
    {
        Dictionary<int, string> names = JsonSerializer.Deserialize<Dictionary<int, string>>(json) ?? throw new InvalidOperationException(Messages.cG());
        if (SetSlotNames(names) is { } error) throw new InvalidOperationException(error);
    }

    public void ApplyOverride(bool enabled)
    {
        EnsureInitialized();
        if (useNewApi) CallMethod(Messages.ConfigManagerSet(), new JsonObject { [Messages.DM()] = Messages.Ke(), [Messages.aR()] = enabled }, 15000);
        else SendCommandText(Messages.@do(), Messages.Kg(), new XElement(Messages.es(), new XElement(Messages.Ew(), enabled ? Messages.en() : Messages.Ex())).ToString(SaveOptions.DisableFormatting), 15000, false);
    }

    /// <summary>Takes the device off a slot (the setting's id is the slot).</summary>
    public void SaveChannelMapping(c.DeviceSetting setting)
    {
        EnsureInitialized();
        ClearDetectionCache();
        if (!int.TryParse(setting.Id, NumberStyles.Integer, CultureInfo.InvariantCulture, out int slot) || slot < 1) throw new InvalidOperationException(Messages.cG());
        if (useNewApi && !CheckSupport()) ReleaseSlot(slot);
        else if (useNewApi) InvokeWithSession(new SlotIndexUpdater { Owner = this, Slot = slot }.UpdateSlotIndex);
        else
        {
            XDocument page = XDocument.Parse(ResolveChannelName(slot, 15000));
            page.Descendants().FirstOrDefault(element => element.Name.LocalName == Messages.RemoteEnable())?.SetValue(0);
            SendCommandText(Messages.@do(), Devices.ChannelConfigs.FormatSlotKey(slot), page.ToString(SaveOptions.DisableFormatting), 15000, false);
        }
    }

    /// <summary>Sets how many remote (IP) channels the recorder uses.</summary>
    public void SetTunerCount(string value)
    {
        EnsureInitialized();
        if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out int count) || count < 0 || count > 256) throw new InvalidOperationException(Messages.cG());
        if (useNewApi) CallMethod(Messages.ConfigManagerSet(), new JsonObject { [Messages.DM()] = Messages.Ft(), [Messages.fh()] = count }, 15000);
        else SendCommandText(Messages.@do(), Messages.dr(), new XElement(Messages.es(), new XElement(Messages.fh(), count)).ToString(SaveOptions.DisableFormatting), 15000, false);
    }

    /// <summary>Registers the recorder with a platform (name, address, secret); returns what the device answered.</summary>
    public string RegisterDevice(string name, string address, string secret)
    {
        EnsureInitialized();
        if (!useNewApi) throw new InvalidOperationException(Messages.Cr());
        return CallMethod(Messages.ConfigManagerSet(), new JsonObject
        {
            [Messages.DM()] = Messages.DdnsConfigName(),
            [Messages.aR()] = new JsonObject { [Messages.Do()] = name, [Messages.RemoteAddress()] = address, [Messages.pM()] = secret, [Messages.RemoteEnable()] = true },
        }, 15000)?.ToJsonString() ?? string.Empty;
    }

    // ---- configuration files and firmware -------------------------------------------------------

    /// <summary>Sends a firmware file to the device; the device restarts when it is done.</summary>
    public void WriteUnsupported(string path)
    {
        if (useNewApi)
        {
            Upload(0, path, null);
            return;
        }
        EnsureInitialized();
        if (!File.Exists(path)) throw new FileNotFoundException(null, path);
        if (!PathUtil.IsAnsiPath(path)) throw new InvalidOperationException(Messages.cG());
        int handle = GetMainExport<NativeUpgradeStart>(Messages.LegacyUpgradeExport())((uint)deviceHandle2, 0u, path, IntPtr.Zero, 0u);
        if (handle < 0) throw BuildSdkError(Messages.UploadFailed());
        // State 2 is a running upgrade, 1 a finished one; anything else is a failure.
        DateTime end = DateTime.UtcNow + TimeSpan.FromMinutes(30);
        for (int state; (state = GetMainExport<NativeUpgradePoll>(Messages.LegacyUpgradeStateExport())(handle)) != 1; Thread.Sleep(500))
        {
            if (state != 2 || DateTime.UtcNow > end) throw new InvalidOperationException(Messages.UploadFailed() + state.ToString(CultureInfo.InvariantCulture));
        }
    }

    /// <summary>Loads a configuration file into the device (upload type 1).</summary>
    public void StartUnsupported(string path, Action<int> reportProgress) => Upload(1, path, reportProgress);

    /// <summary>Formats the disk with the given id (as the storage report names it, like the LAN session's disk format).</summary>
    public void RunFirmwareUpdate(string path, Action<int> reportProgress)
    {
        EnsureInitialized();
        global::App.Devices.DiskInfo disk = new DiskFinder { Source = this, Id4 = path.Trim() }.FindDisk() ?? throw new InvalidOperationException(Messages.MI());
        reportProgress?.Invoke(0);
        if (useNewApi) CallMethod(Messages.StorageFormatMethod(), new JsonObject { [Messages.Dn()] = disk.Id }, 120000);
        else if (!int.TryParse(disk.Id, NumberStyles.Integer, CultureInfo.InvariantCulture, out int index) || GetMainExport<NativeFormatDisk>(Messages.FormatDiskExport())(index) == 0)
            throw BuildSdkError(Messages.Mi());
        reportProgress?.Invoke(100);
    }

    private void Upload(int type, string path, Action<int> reportProgress)
    {
        EnsureInitialized();
        if (!File.Exists(path)) throw new FileNotFoundException(null, path);
        if (!PathUtil.IsAnsiPath(path)) throw new InvalidOperationException(Messages.cG());
        using var signal = new ManualResetEventSlim();
        var reporter = new ProgressReporter { Signal = signal, LastPercent = -1, OnProgress = reportProgress ?? (_ => { }) };
        progressCallback = reporter.ReportProgress;
        long handle = GetMainExport<NativeFileUploadStart>(Messages.UploadStartExport())(deviceHandle2, type, path, progressCallback, IntPtr.Zero);
        if (handle == 0) throw BuildSdkError(Messages.UploadFailed());
        try
        {
            if (!signal.Wait(TimeSpan.FromMinutes(30))) throw new InvalidOperationException(Messages.ExportInterrupted());
            if (reporter.Cancelled) throw new InvalidOperationException(Messages.UploadFailed());
            reportProgress?.Invoke(100);
        }
        finally
        {
            GetMainExport<NativeFileUploadEnd>(Messages.UploadStopExport())(handle);
            GC.KeepAlive(progressCallback);
        }
    }

    /// <summary>
    /// Every slot with what is known of its device (the recorder's state of the camera on it
    /// filling the blanks), written as JSON to <paramref name="path"/> and returned.
    /// </summary>
    public string RunProbeScan(string path, Action<int> reportProgress)
    {
        EnsureInitialized();
        reportProgress?.Invoke(0);
        IReadOnlyList<RecordEntry> entries = useNewApi
            ? JsonSerializer.Deserialize<RecordEntry[]>(InvokeWithSession<string>(FetchEntriesJson)) ?? []
            : QueryChannelMap(NoProtocols).Values.ToArray();
        reportProgress?.Invoke(30);
        var index = new ChannelIndex { DeviceStates = GetCameraInfos(entries.Select(entry => entry.Slot).ToArray()) };
        reportProgress?.Invoke(70);
        SlotSummary[] summaries = entries.Select(entry => index.Resolve(new SlotSummary { Channel = entry.Slot, Address = entry.Address, Protocol = entry.Protocol })).ToArray();
        string json = JsonSerializer.Serialize(summaries);
        if (!string.IsNullOrEmpty(path))
        {
            PathUtil.PrepareFile(path);
            File.WriteAllText(path, json);
        }
        reportProgress?.Invoke(100);
        return json;
    }

    public void ConfigureChannel(AddressConfig config) => ApplyAddressConfig(config);

    // ---- users (JSON interface) -----------------------------------------------------------------

    private AccessDirectory LoadUsers()
    {
        EnsureInitialized();
        if (!useNewApi) throw new InvalidOperationException(Messages.Cr());
        var directory = new AccessDirectory();
        foreach (JsonObject user in (CallMethod(Messages.UserListMethod(), null, 8000)?[Messages.UserListKey()] as JsonArray ?? []).OfType<JsonObject>())
            directory.Users.Add(new GroupMember((int)d.LanDeviceJson.AsNumber(user[Messages.Dn()]), d.LanDeviceJson.AsText(user[Messages.UserName()]), GroupId(user), d.LanDeviceJson.AsText(user[Messages.pM()]), Strings(user[Messages.UserRightsKey()])));
        foreach (JsonObject group in (CallMethod(Messages.GroupListMethod(), null, 8000)?[Messages.GroupListKey()] as JsonArray ?? []).OfType<JsonObject>())
            directory.Groups.Add(new GroupRecord((int)d.LanDeviceJson.AsNumber(group[Messages.Dn()]), d.LanDeviceJson.AsText(group[Messages.Do()]), Strings(group[Messages.UserRightsKey()])));
        foreach (JsonNode right in CallMethod(Messages.RightListMethod(), null, 8000)?[Messages.RightListKey()] as JsonArray ?? [])
            directory.Rights.Add(new RightEntry(d.LanDeviceJson.AsText(right is JsonObject named ? named[Messages.Do()] : right)));
        return directory;

        int GroupId(JsonObject user)
        {
            string group = d.LanDeviceJson.AsText(user[Messages.UserGroup()]);
            return int.TryParse(group, NumberStyles.Integer, CultureInfo.InvariantCulture, out int id) ? id : directory.Groups.FirstOrDefault(record => C.NameComparer.Matches(record.Name, group))?.Id ?? 0;
        }
    }

    private static IReadOnlyList<string> Strings(JsonNode node) => (node as JsonArray ?? []).Select(item => d.LanDeviceJson.AsText(item)).Where(text => text.Length > 0).ToArray();

    public string ListUsers()
    {
        AccessDirectory directory = LoadUsers();
        var converter = new GroupConverter { Source = directory };
        return JsonSerializer.Serialize(directory.Users.Select(converter.ConvertGroup).ToArray());
    }

    private GroupMember FindUser(AccessDirectory directory, C.SensorState request)
    {
        var resolver = new NameResolverFilter { Target = request, Resolver = new NameResolver2 { Users = directory.Users } };
        var filter = new RecordFilter { Target = request };
        var converter = new GroupConverter { Source = directory };
        return directory.Users.Where(user => filter.MatchesTarget(converter.ConvertGroup(user))).FirstOrDefault()
            ?? Enumerable.Range(0, directory.Users.Count).Where(resolver.MatchesResolvedName).Select(index => directory.Users[index]).FirstOrDefault()
            ?? throw new InvalidOperationException(Messages.QY());
    }

    /// <summary>A user with its rights: per right whether it is granted.</summary>
    public string GetUserDetails(C.SensorState request)
    {
        AccessDirectory directory = LoadUsers();
        GroupMember user = FindUser(directory, request);
        var scopes = new ScopeConverter { Scopes = user.Rights.ToHashSet(StringComparer.Ordinal) };
        return JsonSerializer.Serialize(new
        {
            User = new GroupConverter { Source = directory }.ConvertGroup(user),
            Rights = directory.Rights.Select(scopes.ConvertScope).ToArray(),
        });
    }

    public void AddUser(C.SensorState request)
    {
        AccessDirectory directory = LoadUsers();
        if (directory.Users.Any(user => C.NameComparer.Matches(user.Name, request.Name))) throw new InvalidOperationException(Messages.FW());
        CallMethod(Messages.UserAddMethod(), new JsonObject { [Messages.UserListKey()] = UserNode(directory, request, directory.Users.Select(user => user.Id).DefaultIfEmpty(0).Max() + 1, RightNames(request) ?? []) }, 8000);
    }

    public void RemoveUser(C.SensorState request)
    {
        GroupMember user = FindUser(LoadUsers(), request);
        CallMethod(Messages.UserDeleteMethod(), new JsonObject { [Messages.UserName()] = user.Name }, 8000);
    }

    public void ChangePassword(C.SensorState request)
    {
        GroupMember user = FindUser(LoadUsers(), request);
        if (request.Password.Length == 0) throw new InvalidOperationException(Messages.cG());
        CallMethod(Messages.UserPasswordMethod(), new JsonObject { [Messages.UserName()] = user.Name, [Messages.pM()] = request.Password }, 8000);
    }

    public void UpdateUser(C.SensorState request)
    {
        AccessDirectory directory = LoadUsers();
        GroupMember user = FindUser(directory, request);
        CallMethod(Messages.UserModifyMethod(), new JsonObject { [Messages.UserName()] = user.Name, [Messages.UserListKey()] = UserNode(directory, request, user.Id, RightNames(request) ?? user.Rights) }, 8000);
    }

    /// <summary>Gives the user exactly the rights named in the request.</summary>
    public void SetUserRights(C.SensorState request)
    {
        AccessDirectory directory = LoadUsers();
        GroupMember user = FindUser(directory, request);
        var wanted = (RightNames(request) ?? []).Select(name => C.AccessFactory.FromRightName(name, true)).ToArray();
        var checker = new AccessRuleChecker { Rules = wanted, ReadOnlyRules = user.Rights.Select(name => C.AccessFactory.FromRightName(name, true)).ToArray() };
        if (wanted.Length == checker.ReadOnlyRules.Count && !wanted.Any(checker.HasDifferentGrant) && wanted.All(rule => user.Rights.Contains(rule.Key))) return;
        CallMethod(Messages.UserModifyMethod(), new JsonObject
        {
            [Messages.UserName()] = user.Name,
            [Messages.UserListKey()] = UserNode(directory, request with { Name = user.Name }, user.Id, wanted.Where(checker.NoOtherScope).Select(rule => rule.Key).ToArray()),
        }, 8000);
    }

    /// <summary>The granted permission names of a request's per-channel rights; null when it names none.</summary>
    private static IReadOnlyList<string>? RightNames(C.SensorState request) =>
        request.Rights?.SelectMany(channel => channel.b.Where(flag => flag.Enabled).Select(flag => flag.Permission)).Distinct().ToArray();

    private static JsonObject UserNode(AccessDirectory directory, C.SensorState request, int id, IReadOnlyList<string> rights) => new()
    {
        [Messages.Dn()] = id,
        [Messages.UserName()] = request.Name.Trim(),
        [Messages.pM()] = request.Password,
        [Messages.UserGroup()] = directory.Groups.FirstOrDefault(group => C.NameComparer.Matches(group.Name, request.Role))?.Name ?? request.Role,
        [Messages.UserRightsKey()] = new JsonArray(rights.Select(right => (JsonNode)JsonValue.Create(right)).ToArray()),
    };
}
