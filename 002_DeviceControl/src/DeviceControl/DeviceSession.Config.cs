/*
 * Talks to a device through native exports and a JSON method channel to find network adapters,
 * change an adapter's address, and read and write named configuration tables. Configuration edits
 * share one cycle: LoadConfigSnapshot takes a before-image, ChannelListBuilder builds the
 * after-image, and WaitForChanges pushes it and then polls live camera state, rolling back if the
 * expected state never appears. CallMethod builds each request with BuildRequest and turns a false
 * result flag in the reply into an InvalidOperationException. ReadConfigNode and WriteConfigNode
 * move whole configuration tables as zero-terminated UTF-8 JSON through fixed-size byte buffers.
 */
namespace DeviceControl;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

using b;
using D;

public sealed partial class DeviceSession : IPlaybackSource, IDisposable
{
    public string GetAdaptersJson(int waitSeconds = 8)
    {
        // The counter collects adapters that the native scan reports through the callback, keyed
        // case-insensitively, so an adapter reported twice under differently cased keys is stored
        // once.
        var counter = new ConcurrentCounter();
        counter.Owner = this;
        if (deviceHandle2 < 0) throw new InvalidOperationException(Resources.Messages.Dh());

        counter.Entries = new ConcurrentDictionary<string, SlotListItem>(StringComparer.OrdinalIgnoreCase);
        var callback = new RangeProvider(counter.A);
        // A positive id from the extra login is used as the scan session and logged out in the
        // finally block; otherwise the scan runs on the main handle, which is not closed here.
        var subId = OpenAdapterHandle();
        var keepAlive = subId > 0;
        var session = keepAlive ? subId : deviceHandle2;
        long scanId = 0;
        try
        {
            // scanId stays 0 if StartScanSession throws, so the finally block only closes a scan
            // that was actually opened.
            scanId = StartScanSession(session, 0, waitSeconds, callback);

            // Polls the entry count for up to waitSeconds, so the scan can end before the full
            // wait once the count stops changing.
            Poller.WaitForStableValue(
                counter.GetEntryCount,
                TimeSpan.FromSeconds(waitSeconds), CancellationToken.None,
                TimeSpan.FromSeconds(2), TimeSpan.FromMilliseconds(1500)
            );
        }
        finally
        {
            if (scanId != 0)
            {
                CloseScanSession(session, 0, scanId);
            }

            if (keepAlive)
            {
                GetMainExport<NativeHandleCall>(Resources.Messages.Fe())(subId);
            }

            // Keeps the callback reachable until the scan has been closed, because the native side
            // holds it in the open request and may still call it while the scan runs.
            GC.KeepAlive(callback);
        }

        // Sorting by the normalized address gives the same output order for the same set of
        // adapters, whatever order the callbacks arrived in.
        return JsonSerializer.Serialize(value: counter.Entries.Values
            .OrderBy(keySelector: DelegateCache.Instance.GetNormalizedHAddress).ToArray());
    }

    public void ApplyAddressConfig(AddressConfig config)
    {
        // An adapter is addressed by its MAC, so an empty MAC is rejected before any session is
        // opened.
        if (config.Mac.Length == 0)
            throw new InvalidOperationException(Resources.Messages.FF() + config.Address + Resources.Messages.Ff());
        var ticket = CallMethod(
            method: Resources.Messages.Bc(),
            parameters: new JsonObject { [Resources.Messages.FG()] = Resources.Messages.Bj() }
        ) as JsonValue;
        // The first call must return a non-zero numeric session; a missing value, a non-number or
        // 0 all fail here, before anything is changed.
        if (ticket == null || !ticket.TryGetValue(value: out long session) || session == 0)
            throw new InvalidOperationException(Resources.Messages.Fg());

        try
        {
            var address = new JsonObject
            {
                [Resources.Messages.FH()] = config.NewAddress, [Resources.Messages.Fh()] = config.Mask
            };
            // The gateway key is only sent when a gateway is given; an empty string leaves it out
            // of the request.
            if (config.Gateway.Length > 0) address[Resources.Messages.FI()] = config.Gateway;
            var method = new JsonObject
            {
                [Resources.Messages.Fi()] = config.Mac, [Resources.Messages.FJ()] = Resources.Messages.Fj(),
                [Resources.Messages.aS()] = config.Password,
                [Resources.Messages.FK()] = new JsonObject { [Resources.Messages.Fk()] = address }
            };

            // Uses a longer 15-second timeout than the 5-second default.
            CallMethod(
                method: Resources.Messages.FL(),
                parameters: method,
                timeout: 15000,
                sessionId: session
            );
        }
        finally
        {
            // The session is always released, even when the change fails, and an
            // InvalidOperationException from the release is swallowed so it cannot hide the
            // change's own exception.
            try
            {
                CallMethod(
                    method: Resources.Messages.Fl(),
                    sessionId: session
                );
            }
            catch (InvalidOperationException)
            {
            }
        }
    }

    private long OpenAdapterHandle()
    {
        // A 4096-byte unmanaged block is zero-filled before the call and freed in the finally
        // block whether or not the login succeeds.
        var buffer = Marshal.AllocHGlobal(cb: 4096);
        try
        {
            Marshal.Copy(new byte[4096], 0, buffer, 4096);
            var searchHandle = 0;
            var subId = GetMainExport<NativeLogin>(Resources.Messages.FM())(deviceId, (ushort)failureCount,
                hardwareId, adapterGuid, 0, IntPtr.Zero, buffer, ref searchHandle);
            // A zero or negative result becomes 0, which GetAdaptersJson reads as "no separate
            // session, use the main handle".
            return subId > 0 ? subId : 0;
        }
        finally
        {
            Marshal.FreeHGlobal(hglobal: buffer);
        }
    }

    private long StartScanSession(long session, int kind, int waitSeconds, RangeProvider callback)
    {
        // The Size and Flags fields carry each struct's marshalled size, which is set before every
        // native call in this file.
        var options = new OpenRequest
        {
            Size = (uint)Marshal.SizeOf<OpenRequest>(),
            Depth = kind,
            Range = callback,
            Handle = IntPtr.Zero
        };
        var failure = new RequestOptions { Flags = (uint)Marshal.SizeOf<RequestOptions>() };

        var scanId = GetMainExport<NativeOpenRequest>(Resources.Messages.Fm())(session, ref options, ref failure, 5000);
        // A zero scan id is a failure; two specific error codes share one message, and every other
        // code is added to the message as a number.
        if (scanId == 0)
        {
            var error = (uint)GetMainExport<NativeInit>(Resources.Messages.FN())();
            if (error == 2147483727u || error == 2147484033u)
                throw new InvalidOperationException(Resources.Messages.BD());
            throw new InvalidOperationException($"{Resources.Messages.Fn()}{error}");
        }

        var sendParam = new ControlRequest
        {
            Size = (uint)Marshal.SizeOf<ControlRequest>(),
            Code = kind,
            Result = waitSeconds
        };
        var response = new RequestOptions { Flags = (uint)Marshal.SizeOf<RequestOptions>() };

        // The control call only counts as failed when it returns 0 and the last error differs from
        // -2147483627; with that code the scan goes on.
        if (GetMainExport<NativeControlRequest>(Resources.Messages.FO())(session, ref sendParam, ref response, 5000) == 0 &&
            GetMainExport<NativeInit>(Resources.Messages.FN())() != -2147483627)
        {
            var error = BuildSdkError(Resources.Messages.Fo());
            // The scan opened above is closed before the exception is thrown, so the caller never
            // gets a failure with a handle still open.
            GetMainExport<NativeCloseRequest>(Resources.Messages.FP())(scanId);
            throw error;
        }

        return scanId;
    }

    private void CloseScanSession(long session, int kind, long scanId)
    {
        var request = new CountRequest { Size = (uint)Marshal.SizeOf<CountRequest>(), Total = kind };
        var response = new RequestOptions { Flags = (uint)Marshal.SizeOf<RequestOptions>() };
        // The return value of the count request is ignored, so the scan handle is closed even if
        // that request fails.
        GetMainExport<NativeCountRequest>(Resources.Messages.Fp())(session, ref request, ref response, 5000);
        GetMainExport<NativeCloseRequest>(Resources.Messages.FP())(scanId);
    }

    private static SlotListItem? ReadAdapterInfo(nint block)
    {
        // Each ReadFixedStringB call reads a fixed-length field at the given byte offset of the
        // native record.
        var holder = new NativePointerHolder { Pointer = block };
        var address = ReadFixedStringB(260, ref holder);
        // Records whose address is not an IPv4 literal give null, so IPv6 or unparsable entries
        // are dropped.
        if (!IPAddress.TryParse(ipString: address, address: out var parsedIp) ||
            parsedIp.AddressFamily != AddressFamily.InterNetwork)
            return null;

        var rawMac = ReadFixedStringB(460, ref holder);
        // An empty MAC, or one equal to the sentinel text, is replaced by a fixed placeholder; any
        // other MAC is upper-cased.
        var mac = rawMac == "" || rawMac == Resources.Messages.Bj()
            ? Resources.Messages.Bk()
            : ReadFixedStringB(460, ref holder).ToUpperInvariant();

        var proto = ReadFixedStringB(224, ref holder);
        var netPort = Marshal.ReadInt32(holder.Pointer, 220);
        // Only a port from 1 to 65535 is kept; otherwise the placeholder MAC picks 37777 and a
        // real MAC picks 80, so netPort 0 with MAC "aa-bb" gives port 80.
        var port = netPort is > 0 and < 65536
            ? netPort
            : mac == Resources.Messages.Bk() ? 37777 : 80;
        // A protocol that is empty or equal to one of two sentinel values is replaced by the
        // default text.
        var useDefaultProtocol = proto == "" || proto == Resources.Messages.Bj() || proto == Resources.Messages.FQ();

        return new SlotListItem(
            address,
            port,
            mac,
            useDefaultProtocol ? Resources.Messages.U() : proto,
            ReadFixedStringB(68, ref holder),
            ReadFixedStringB(100, ref holder),
            ReadFixedStringB(164, ref holder),
            ReadFixedStringB(132, ref holder),
            ReadFixedStringB(4, ref holder)
        );
    }

    private bool CheckSupport()
    {
        // The answer is cached for the lifetime of the instance; only a stored negative route
        // value skips the probe, while a stored positive value still probes once.
        if (cachedSupport != null) return cachedSupport.Value;
        var saved = GetRouteValue(Resources.Messages.Fq());
        if (saved == Resources.Messages.FR())
        {
            cachedSupport = false;
            return false;
        }

        try
        {
            // The probe's result is ignored; only whether it throws matters.
            InvokeWithSession<int>(DelegateCache.Instance.ReturnZero);
            cachedSupport = true;
        }
        catch (InvalidOperationException ex) when (ex.Message.Contains(value: Resources.Messages.Fr(),
                                                       comparisonType: StringComparison.Ordinal))
        {
            cachedSupport = false;
        }

        // The result is written back so a later session that reads the negative value does not
        // need to probe.
        SetRouteValue(Resources.Messages.Fq(), cachedSupport.Value ? Resources.Messages.FS() : Resources.Messages.FR());
        return cachedSupport.Value;
    }

    private string GetConfigJson()
    {
        // The non-strict snapshot lets this read-only view decode text that is not valid UTF-8
        // instead of failing.
        var snapshot = LoadConfigSnapshot(false);
        var states = GetCameraInfos(null);
        var channels = BuildChannelList(states);
        var enabledSlots = states.Where(predicate: DelegateCache.Instance.FormatKeyLabel)
            .Select(selector: DelegateCache.Instance.FormatKeyValueLine)
            .ToHashSet();
        // The online map only covers channels whose state is known, so unknown channels are
        // missing from it instead of showing as offline.
        return JsonSerializer.Serialize(value: ChannelListBuilder.BuildDeviceEntries(snapshot,
            channels.ToDictionary(DelegateCache.Instance.GetNumber, DelegateCache.Instance.GetName),
            channels.Where(predicate: DelegateCache.Instance.IsStateKnown)
                .ToDictionary(DelegateCache.Instance.GetNumberAlt, DelegateCache.Instance.IsOnline),
            enabledSlots));
    }

    private string? ConnectEndpoint(ScheduleMode endpoint)
    {
        var filter = new SlotFilter();
        filter.Slot = endpoint;
        var snapshot = LoadConfigSnapshot(true);
        var pairs = new List<(int Slot, Func<DeviceState, bool> Check)>();

        // A null filter on the builder lists entries without live names or state, only to compare
        // the stored address for this slot.
        var existing = ChannelListBuilder.BuildDeviceEntries(snapshot, null, null, null).FirstOrDefault(predicate: filter.MatchesSlot);
        // When the slot already holds a different address, the running stream name is recorded,
        // and the wait below holds until that name stops running.
        if (existing != null && !existing.Address.Equals(filter.Slot.Address.Trim(),
                comparisonType: StringComparison.OrdinalIgnoreCase))
        {
            filter.RunningName = GetCameraInfos(new SingleItemList<int>(filter.Slot.Slot))
                .GetValueOrDefault(filter.Slot.Slot).Running;

            if (filter.RunningName != null)
                pairs.Add(item: (filter.Slot.Slot, filter.IsNotRunning));
        }

        WaitForChanges(snapshot, ChannelListBuilder.ApplyDeviceConfig(snapshot, filter.Slot),
            new SingleItemList<int>(filter.Slot.Slot), pairs);
        return TryGetAddressConflict(filter.Slot.Slot, filter.Slot.Name);
    }

    private void ReleaseSlot(int slot)
    {
        var filter = new RunningFilter();
        var snapshot = LoadConfigSnapshot(true);
        var pairs = new List<(int Slot, Func<DeviceState, bool> Check)>();

        // The removal only waits on state when a stream is running on the slot; an idle slot adds
        // no checks, so WaitForChanges returns right after syncing.
        filter.RunningName = GetCameraInfos(new SingleItemList<int>(slot)).GetValueOrDefault(slot).Running;
        if (filter.RunningName != null)
            pairs.Add(item: (slot, filter.IsNotRunningNamed));
        WaitForChanges(snapshot, global::App.Devices.DeviceConfigMapper.RemoveChannel(snapshot, slot), new SingleItemList<int>(slot), pairs);
    }

    private string? ApplyRoutes(IReadOnlyList<RecordRange> swaps)
    {
        var lookup = new FromNameLookup();
        var snapshot = LoadConfigSnapshot(true);

        // Names are read for the source slots before the mapping changes, because afterwards the
        // sources may no longer hold them.
        lookup.NameByFrom = GetChannelNames(swaps.Select(selector: DelegateCache.Instance.GetFrom).ToArray());
        // Both the source and target of every swap are queried and synced, with duplicates
        // removed, so a slot that appears in several swaps is handled once.
        var newSlots = swaps.SelectMany(selector: DelegateCache.Instance.GetFromToPair).Distinct().ToArray();
        var states = GetCameraInfos(newSlots);
        var pairs = new List<(int Slot, Func<DeviceState, bool> Check)>();

        foreach (var swap in swaps)
        {
            var matcher = new RunningMatcher();
            matcher.RunningName = states.GetValueOrDefault(swap.From).Running;
            // A check is only added when the source has a running stream and the target does not
            // already show the same one, so a no-op swap adds no wait.
            if (matcher.RunningName != null &&
                matcher.RunningName != states.GetValueOrDefault(swap.To).Running)
                pairs.Add(item: (swap.To, matcher.IsRunning));
        }

        WaitForChanges(snapshot, ChannelListBuilder.ApplyChannelMappings(snapshot, swaps), newSlots, pairs);
        // Names move to the target slots, and only for sources whose name was found.
        return SetSlotNames(swaps.Where(predicate: lookup.HasNameFor)
            .ToDictionary(DelegateCache.Instance.GetTo, lookup.GetNameFor));
    }

    private ConfigDocument LoadConfigSnapshot(bool strict = false)
    {
        // The main configuration is required and must be a JSON object; the devices table is
        // optional.
        var config = ReadConfigNode(Resources.Messages.Fs(), strict) as JsonObject
                     ?? throw new InvalidOperationException(Resources.Messages.FT());
        JsonArray? devices = null;
        try
        {
            devices = ReadConfigNode(Resources.Messages.Ft(), strict) as JsonArray;
        }
        catch (InvalidOperationException ex) when (!ex.Message.StartsWith(Resources.Messages.FU(),
                                                       StringComparison.Ordinal))
        {
        }

        return new ConfigDocument(config, devices);
    }

    private void WaitForChanges(ConfigDocument before, ConfigDocument after,
        IReadOnlyList<int> slots, IReadOnlyList<(int Slot, Func<DeviceState, bool> Check)> checks)
    {
        SyncScope state = default;
        state.Owner = this;
        state.Ids = slots;
        state.Pairs = checks;
        SyncDevices(before, after, ref state);
        // With no state checks there is nothing to observe, so the sync alone is enough.
        if (state.Pairs.Count == 0)
        {
            return;
        }

        state.Items = state.Pairs.Select(selector: DelegateCache.Instance.GetCheckItem).Distinct().ToArray();
        var stopwatch = Stopwatch.StartNew();
        // Polls every 500 ms for up to 8 seconds, then gives one more 10-second grace period
        // before the final check, so the worst case is about 18 seconds.
        while (stopwatch.Elapsed < TimeSpan.FromSeconds(8))
        {
            if (HasPendingChanges(ref state))
            {
                return;
            }

            Thread.Sleep(500);
        }

        Thread.Sleep(TimeSpan.FromSeconds(10));
        if (HasPendingChanges(ref state))
        {
            return;
        }

        try
        {
            // Swapping the argument order pushes the before-image back; a failed rollback gets its
            // own message so the caller knows the device may be left half-changed.
            SyncDevices(after, before, ref state);
        }
        catch (InvalidOperationException)
        {
            throw new InvalidOperationException(Resources.Messages.Fu());
        }

        throw new InvalidOperationException(Resources.Messages.FV());
    }

    private JsonNode? ReadConfigNode(string name, bool strict = false)
    {
        // A 4 MiB buffer is allocated per call, and the text ends at the first zero byte, or at
        // the end of the buffer if none is found.
        var buffer = new byte[4194304];
        var returned = 0;
        try
        {
            if (GetMainExport<NativeGetConfigEx>(Resources.Messages.Ep())(deviceHandle2, name, -1, buffer, buffer.Length,
                    ref returned, 5000, IntPtr.Zero) == 0)
                throw BuildSdkError(Resources.Messages.El());

            var end = Array.IndexOf(array: buffer, value: byte.MinValue);
            string text;
            try
            {
                // When strict is true, invalid UTF-8 throws and is turned into an
                // InvalidOperationException; when false, bad bytes are replaced during decoding.
                text = new UTF8Encoding(false, strict).GetString(buffer, 0, end < 0 ? buffer.Length : end);
            }
            catch (DecoderFallbackException)
            {
                throw new InvalidOperationException(Resources.Messages.Fv());
            }

            var node = JsonNode.Parse(json: text);
            if (node is not JsonObject root)
            {
                return node;
            }

            // Looks for the table under the params-style key first, then at the top level, then
            // takes the whole root, so all three reply shapes give the same node.
            var table = root[Resources.Messages.aR()]?[Resources.Messages.Dk()]
                        ?? root[Resources.Messages.Dk()]
                        ?? root;
            // DeepClone detaches the node from its parent, so callers can edit it or attach it to
            // another JSON tree.
            return table.DeepClone();
        }
        finally
        {
            Array.Clear(array: buffer);
        }
    }

    private string? SetSlotNames(IReadOnlyDictionary<int, string> devices)
    {
        Dictionary<int, string> dictionary = devices.Where(IsValidChannelEntry)
            .ToDictionary(DelegateCache.Instance.FormatKeyLabel, DelegateCache.Instance.FormatKeyValueLine);
        if (dictionary.Count == 0) return null;

        try
        {
            var check = new JsonObjectIndexCheck();
            var node = ReadConfigNode(Resources.Messages.Dm(), true);
            check.Items = node as JsonArray;
            // The bulk path only runs when every key, read as a 1-based index, points at an object
            // in the array; for example key 3 needs Items[2] to be an object.
            if (check.Items != null && dictionary.Keys.All(check.IsObjectAt))
            {
                foreach (var (index, value) in dictionary)
                {
                    check.Items[index - 1]![Resources.Messages.Do()] = value;
                }

                WriteConfigNode(Resources.Messages.Dm(), check.Items);
                // Even when the write succeeds, names that cannot be read back send the work to
                // the slot-by-slot path below instead of returning.
                if (WaitForChannelNames(dictionary))
                {
                    return null;
                }
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException || ex is JsonException)
        {
        }

        var warnings = new List<int>();
        var conflict = false;

        foreach (var (num, value) in dictionary)
        {
            try
            {
                SetChannelName(num, value);
            }
            catch (InvalidOperationException ex)
            {
                warnings.Add(item: num);
                // One failure with the specific conflict message is enough to set the flag for the
                // combined error.
                conflict |= ex.Message == Resources.Messages.FW();
            }
        }

        return BuildSlotError(warnings, conflict);
    }

    private void WriteConfigNode(string name, JsonNode value)
    {
        var json = value.ToJsonString(options: global::App.Devices.CameraConfig.JsonOptions);
        // The buffer is at least 1 MiB and always one byte longer than the encoded JSON, so a new
        // zero-filled array always ends with a zero terminator.
        var pin = new byte[Math.Max(val1: 1048576, val2: Encoding.UTF8.GetByteCount(json) + 1)];
        try
        {
            _ = Encoding.UTF8.GetBytes(chars: json.AsSpan(), bytes: pin);
            var pErr = 0;
            var pOut = 0;
            if (GetMainExport<NativeSetConfig>(Resources.Messages.DY())(deviceHandle2, name, -1, pin, pin.Length,
                    ref pErr, ref pOut, 5000) == 0)
                throw BuildSdkError(Resources.Messages.Fw());
        }
        finally
        {
            Array.Clear(array: pin);
        }
    }

    private string BuildRequest(string method, JsonNode? parameters,
        long? sessionId, string? subClass = null)
    {
        var jsonObject = new JsonObject
        {
            [Resources.Messages.aQ()] = method,
            [Resources.Messages.aR()] = parameters,
            [Resources.Messages.Dn()] = Interlocked.Increment(location: ref nextCallId)
        };
        // The session and sub-class keys are only added when given, so a plain call carries only
        // method, params and id.
        if (sessionId is { } session)
            jsonObject[Resources.Messages.FX()] = session;
        if (subClass != null)
            jsonObject[Resources.Messages.FG()] = subClass;
        return jsonObject.ToJsonString(options: global::App.Devices.CameraConfig.JsonOptions);
    }

    public string GetStatusSummary()
    {
        return Resources.Messages.Fx() + QueryJson(Resources.Messages.FY()) + Resources.Messages.Fy() +
               QueryJson(Resources.Messages.FZ()) + Resources.Messages.Fz();
    }

    public JsonNode? CallMethod(string method, JsonNode? parameters = null, int timeout = 5000,
        long? sessionId = null, string? subClass = null)
    {
        // Works only on the new API with an open handle; otherwise it throws before any buffer is
        // built.
        if (!useNewApi || deviceHandle2 < 0)
            throw new InvalidOperationException(Resources.Messages.Dh());

        var json = BuildRequest(method, parameters, sessionId, subClass);
        // A fixed suffix is appended to the JSON before encoding, and the input bytes are cleared
        // after the exchange whether it succeeds or fails.
        var inputBytes = Encoding.UTF8.GetBytes(s: json + Resources.Messages.Dx());
        var responseBytes = new byte[262144];
        try
        {
            if (GetMainExport<NativeExchangeBuffers>(Resources.Messages.fA())(deviceHandle2, inputBytes, (uint)inputBytes.Length,
                    responseBytes, (uint)responseBytes.Length, IntPtr.Zero, timeout) == 0)
                throw BuildSdkError(Resources.Messages.fa());
        }
        finally
        {
            Array.Clear(array: inputBytes);
        }

        // The reply text ends at the first zero byte of the 256 KiB buffer; the buffer is cleared
        // once decoded.
        var i = Array.IndexOf(array: responseBytes, value: byte.MinValue);
        var responseString = Encoding.UTF8.GetString(bytes: responseBytes, index: 0,
            count: i >= 0 ? i : responseBytes.Length);
        Array.Clear(array: responseBytes);
        var toNode = JsonNode.Parse(json: responseString) ??
                     throw new InvalidOperationException(Resources.Messages.fB());
        // Only a result field that is the boolean false counts as an error; a missing or
        // non-boolean result is passed on as data.
        if (toNode[Resources.Messages.aY()] is JsonValue result && result.TryGetValue<bool>(out var ok) && !ok)
        {
            // Takes the error detail from the nested error object, and uses a generic text when
            // that detail is empty.
            var detail = toNode[Resources.Messages.ay()]?[Resources.Messages.aZ()]?.ToString() ?? Resources.Messages.U();
            throw new InvalidOperationException(Resources.Messages.fb() +
                                                (detail.Length > 0 ? detail : Resources.Messages.cI()) +
                                                Resources.Messages.Cd());
        }

        // Returns params when present, otherwise the result value, so a reply that is only an
        // acknowledgement gives back its result field.
        return toNode[Resources.Messages.aR()] ?? toNode[Resources.Messages.aY()];
    }

    public string GetSamplesJson(DateTimeOffset from, DateTimeOffset to, int limit = 200)
    {
        if (deviceHandle2 < 0) throw new InvalidOperationException(Resources.Messages.Dh());
        // The limit is kept between 1 and 500, so 0 becomes 1 and 1000 becomes 500.
        limit = Math.Clamp(value: limit, min: 1, max: 500);
        var logs = !useNewApi
            ? CollectRecords(from, to, limit)
            : QuerySamples(from.LocalDateTime, to.LocalDateTime, limit) ??
              ReadRecordsNative(from.LocalDateTime, to.LocalDateTime, limit);
        return JsonSerializer.Serialize(
            value: logs.OrderByDescending(keySelector: DelegateCache.Instance.GetTime).ToArray());
    }

    private List<EventRecord>? QuerySamples(DateTime from, DateTime to, int limit)
    {
        var result = FetchJsonRecords(from, to, limit, true);
        // If any record contains CJK characters, the records are fetched again with the flag off,
        // and the first result is kept if that second fetch returns null.
        return result?.Any(predicate: DelegateCache.Instance.HasCjkCharacter) == true
            ? FetchJsonRecords(from, to, limit, false) ?? result
            : result;
    }
}
