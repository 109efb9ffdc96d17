/*
 * Opens and closes live video streams from the device, reads and writes its mode settings, and
 * supplies small helpers for native buffers, XML and JSON. Each stream and settings method picks
 * its route from the useNewApi flag: either a JSON method API with token-based native
 * subscriptions, or an XML command API with an index-based native player. decoderLock guards the
 * pending and active stream fields, the poll timer and allowedNames, and syncRoot guards cache
 * clearing. The status and settings methods require deviceHandle2 to be non-negative. The
 * fixed-width string helpers copy a byte range from unmanaged memory and cut it at the first zero
 * byte.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using TimeRangeSearch = D.TimeRangeSearch;

namespace DeviceControl;

public sealed partial class DeviceSession : IPlaybackSource, IDisposable
{
    /// <summary>
    /// Builds a StreamResult that bundles the decoder handle, a frame-read delegate, a release
    /// delegate, the native callback delegate and a display or looping setter. Handing the callback
    /// to the result gives it a managed reference that lasts beyond this method. Any native failure
    /// disposes the decoder handle before throwing.
    /// </summary>
    private StreamResult OpenStream(int channel, bool primary)
    {
        // Primary streams take their decoder name from FindDecoder(), and other streams use a
        // fixed name. Hardware decoding is requested only when that name equals
        // Resources.Messages.Ih().
        bool hardware = (primary ? FindDecoder() : Resources.Messages.Cq()) == Resources.Messages.Ih();

        if (useNewApi)
        {
            var subscription = new EventSubscription { Owner = this };

            subscription.Handle = FrameGrabber.OpenStill(decoderDirectory, hardware);
            // The handle may not grant the hardware decoding that was asked for. In that case the
            // handle is discarded, the name is recorded in allowedNames under decoderLock, the
            // route value is changed, and the whole open is retried so the decoder choice is
            // evaluated again.
            if (hardware && !subscription.Handle.HardwareDecoding)
            {
                subscription.Handle.Dispose();
                lock (decoderLock) { _ = allowedNames.Add(Resources.Messages.Ih()); }
                SetRouteValue(Resources.Messages.IH(), Resources.Messages.Cq());

                return OpenStream(channel, primary);
            }

            var callback = new NativeNotifyCallback(subscription.OnNotify);

            // Callers pass a 1-based channel, and the native call takes it 0-based: channel 1 is
            // sent as 0. The last argument is 2 for a primary stream and 3 otherwise. A zero token
            // means the call failed.
            subscription.Token = GetMainExport<NativeQueryLong>(Resources.Messages.ip()).Invoke(deviceHandle2, channel - 1, IntPtr.Zero, primary ? 2 : 3);
            if (subscription.Token == 0L)
            {
                subscription.Handle.Dispose();
                throw BuildSdkError(Resources.Messages.iQ());
            }
            // An attach result of 0 is a failure. The error is built before the token-release
            // call, so it is captured before any further native call runs, and then the token and
            // handle are both released.
            if (GetMainExport<NativeAttach>(Resources.Messages.iq()).Invoke(subscription.Token, callback, IntPtr.Zero, 1) == 0)
            {
                var error = BuildSdkError(Resources.Messages.cs());

                GetMainExport<NativeHandleCall>(Resources.Messages.jo()).Invoke(subscription.Token);
                subscription.Handle.Dispose();
                throw error;
            }
            NotifyChannel(channel, primary);

            var result = new StreamResult(subscription.Handle, subscription.ReadBuffer, subscription.Unsubscribe, callback, subscription.Handle.SetDisplayMode, hardware ? Resources.Messages.Ih() : Resources.Messages.Cq(), null);

            // Primary streams opened while isStopping is set start in key-frame mode.
            if (primary && isStopping) { result.SetKeyFrameMode(true); }
            return result;
        }

        // Legacy path: the player is created first so that the refusal monitor can own it before
        // the native registration.
        var monitor = new DeviceRefusalMonitor { Owner = this, Player = VideoPlayer.Open(decoderDirectory, hardware) };
        var statusCallback = new NativeCompletionCallback(monitor.OnStatusChanged);
        // Kind is 0 for primary and 1 for other streams, which is the reverse of the 2/3
        // convention on the token path.
        var info = new NativeDeviceInfo
        {
            Id2 = ToNativeChannel(channel),
            Kind = (uint)(!primary ? 1 : 0),
            Handle = IntPtr.Zero,
            Capacity = 0u,
            Address = 1u,
            Name2 = new byte[32],
            Extra = new byte[213],
        };

        // A negative index is the failure signal here, unlike the zero token above. deviceHandle2
        // is narrowed to int for this call.
        monitor.Index = GetMainExport<NativeGetInfo>(Resources.Messages.iR()).Invoke((int)deviceHandle2, ref info, statusCallback, IntPtr.Zero);
        if (monitor.Index < 0)
        {
            monitor.Player.Dispose();
            throw BuildSdkError(Resources.Messages.iQ());
        }
        NotifyChannel(channel, primary);

        // The refusal check is supplied only when hardware decoding was requested, and is null
        // otherwise.
        var stream = new StreamResult(monitor.Player, monitor.Player.TryGetSnapshot, monitor.Reset, statusCallback, monitor.Player.SetLooping, hardware ? Resources.Messages.Ih() : Resources.Messages.Cq(), hardware ? new Func<bool>(monitor.IsRefused) : null);

        if (primary && isStopping) { stream.SetKeyFrameMode(true); }
        return stream;
    }

    /// <summary>
    /// Clears the caller's field before scheduling disposal, so the field stops pointing at a
    /// stream being torn down. The result is disposed when its task completes, without blocking the
    /// caller.
    /// </summary>
    private static void ReleaseStream(ref PendingStream pending)
    {
        PendingStream current = pending;
        if (current == null) { return; }

        pending = null;
        _ = current.Stream.ContinueWith(DelegateCache.Instance.DisposeResult, TaskContinuationOptions.ExecuteSynchronously);
    }

    private void CloseStreams()
    {
        Task<StreamResult>[] streams;
        lock (decoderLock)
        {
            isClosing = true;
            // The tasks are captured before the fields are released, so the method can still wait
            // on them after leaving the lock. isClosing is set inside the same lock that guards
            // the stream fields.
            streams = new[] { pendingStream, activeStream }.OfType<PendingStream>().Select(DelegateCache.Instance.GetStream).ToArray();
            ReleaseStream(ref pendingStream);
            ReleaseStream(ref activeStream);
            pollTimer?.Dispose();
            pollTimer = null;
        }

        // The waiting happens outside decoderLock, so the lock is not held for up to 10 seconds
        // per stream.
        foreach (var task in streams)
        {
            try
            {
                // A task that has not finished within 10 seconds is skipped. An AggregateException
                // from a faulted task is swallowed, so one failed stream does not stop the others
                // from being disposed.
                if (!task.Wait(TimeSpan.FromSeconds(10L))) { continue; }
                task.Result.Dispose();
            }
            catch (AggregateException)
            {
            }
        }
    }

    /// <summary>
    /// Returns the device's mode list plus per-index detail records serialized as JSON on the new
    /// API. On the XML API it returns the main document plus one fetched section per named element.
    /// </summary>
    public string GetStatus()
    {
        if (deviceHandle2 < 0L) { throw new InvalidOperationException(Resources.Messages.Dh()); }

        if (useNewApi)
        {
            string method = Resources.Messages.Dl();
            string typeKey = Resources.Messages.DM();

            var query = new JsonObject { [typeKey] = Resources.Messages.Ke() };
            string listKey = Resources.Messages.Dk();

            JsonNode? response = CallMethod(method, query, 8000, null, null);
            JsonArray modes = response?[listKey] as JsonArray ?? throw new InvalidOperationException(Resources.Messages.Cr());
            int count;
            try
            {
                string countKey = Resources.Messages.Jj();
                int? value = CallMethod(Resources.Messages.KF(), null, 5000, null, null)?[countKey]?.GetValue<int>();
                // A missing count value, or a failing count query, falls back to 1.
                count = value ?? 1;
            }
            catch (InvalidOperationException)
            {
                count = 1;
            }

            var details = new List<(JsonNode?, JsonNode?)>();

            string firstKey = Resources.Messages.df();
            string secondKey = Resources.Messages.KG();
            string indexKey = Resources.Messages.DN();
            // Math.Max ensures at least one pass; a reported count of 0 still queries index 0.
            for (int index = 0; index < Math.Max(1, count); index++)
            {
                JsonNode? first = null, second = null;
                try
                {
                    var builder = new JsonRecordBuilder { Owner = this, Channel3 = index };
                    JsonNode? record = CallWithSession(Resources.Messages.Kf(), new JsonObject { [indexKey] = builder.Channel3 }, builder.BuildRecord);

                    first = record?[firstKey];
                    second = record?[secondKey];
                }
                catch (InvalidOperationException)
                {
                }

                // The pair is added even when the record call failed, leaving both values null. As
                // a result, details always has one entry per index in order.
                details.Add((first, second));
            }

            return JsonSerializer.Serialize(CertificateInfo.Create(modes, details));
        }
        else
        {
            string document = SendCommandText(Resources.Messages.Di(), Resources.Messages.Kg(), null, 8000, false);
            var sections = new Dictionary<string, string>();

            // Only non-empty names from matching elements are fetched. A failed fetch leaves that
            // name out, and a repeated name overwrites the earlier section.
            foreach (string name in XDocument.Parse(document).Descendants()
                         .Where(DelegateCache.Instance.IsSecondaryElement)
                         .Select(DelegateCache.Instance.ReadFirstChildText)
                         .Where(DelegateCache.Instance.IsNonEmpty))
            {
                try { sections[name] = SendCommandText(Resources.Messages.Di(), Resources.Messages.KH() + name + Resources.Messages.EG(), null, 8000, false); } catch (InvalidOperationException)
                {
                }
            }

            return JsonSerializer.Serialize(CertificateInfo.Create(document, sections));
        }
    }

    /// <summary>
    /// The input JSON must deserialize to a ModeRequest, otherwise the method throws.
    /// </summary>
    public void ApplySettings(string json)
    {
        if (deviceHandle2 < 0L) { throw new InvalidOperationException(Resources.Messages.Dh()); }

        var request = JsonSerializer.Deserialize<ModeRequest>(json) ?? throw new InvalidOperationException(Resources.Messages.cG());

        if (useNewApi)
        {
            string method = Resources.Messages.Dl();
            string typeKey = Resources.Messages.DM();

            var query = new JsonObject { [typeKey] = Resources.Messages.Ke() };
            string listKey = Resources.Messages.Dk();

            JsonNode? response = CallMethod(method, query, 8000, null, null);

            JsonArray? current = response?[listKey] as JsonArray;
            if (current == null) { throw new InvalidOperationException(Resources.Messages.Cr()); }

            JsonArray updated = CertificateInfo.Apply(current, request.Modes, request.Enabled);

            // When applying the request leaves the mode list unchanged, no write call is made.
            if (JsonNode.DeepEquals(current, updated)) { return; }

            string setMethod = Resources.Messages.dZ();
            string setTypeKey = Resources.Messages.DM();
            string setTypeValue = Resources.Messages.Ke();
            string setListKey = Resources.Messages.Dk();
            string extraKey = Resources.Messages.EP();

            // The write sends the updated list together with an empty array under a further key,
            // using a longer 15-second timeout.
            CallMethod(setMethod, new JsonObject { [setTypeKey] = setTypeValue, [setListKey] = updated, [extraKey] = new JsonArray() }, 15000, null, null);
        }
        else
        {
            foreach (var (mode, setting) in request.Modes)
            {
                string path = Resources.Messages.KH() + mode;
                string? capability = null;

                // Reading the capability is optional: if the request fails it stays null and is
                // still passed to CertificateInfo.Apply.
                try { capability = XDocument.Parse(SendCommandText(Resources.Messages.Di(), path + Resources.Messages.EG(), null, 8000, false)).Descendants().FirstOrDefault(DelegateCache.Instance.IsQvElement)?.Attribute(Resources.Messages.EX())?.Value; } catch (InvalidOperationException)
                {
                }

                string document = SendCommandText(Resources.Messages.Di(), path, null, 8000, false);
                string value = XDocument.Parse(document).Descendants().FirstOrDefault(DelegateCache.Instance.IsSecondQvElement)?.Value ?? Resources.Messages.U();

                // A mode whose current parsed value already equals the requested setting is
                // skipped, so only changed modes are written.
                if (DigestRecord.Parse(value) == setting) { continue; }

                string body = CertificateInfo.Apply(document, setting, capability);

                SendCommandText(Resources.Messages.@do(), path, body, 15000, false);
            }
        }
    }

    private static readonly TimeSpan NameCacheLifetime = TimeSpan.FromSeconds(10L);
    private static readonly TimeSpan DetectionCacheLifetime = TimeSpan.FromSeconds(60L);

    private static readonly HashSet<string> KnownTokens = new()
    {
        Resources.Messages.DX(),
        Resources.Messages.Kh(),
        Resources.Messages.KI(),
        Resources.Messages.Ki(),
        Resources.Messages.KJ(),
        Resources.Messages.Kj(),
        Resources.Messages.KK()
    };

    private static readonly string[] ModeNames =
        [Resources.Messages.Kk(), Resources.Messages.KL(), Resources.Messages.Kl(), Resources.Messages.KM(), Resources.Messages.Km()];

    private static readonly TimeSpan SessionLifetime = TimeSpan.FromMinutes(30L);
    /// <summary>
    /// RenewInterval is ten minutes shorter than SessionLifetime.
    /// </summary>
    private static readonly TimeSpan RenewInterval = TimeSpan.FromMinutes(20L);

    private static readonly string[] FeatureNames =
    [
        Resources.Messages.Ho(),
        Resources.Messages.KN(),
        Resources.Messages.Kn(),
        Resources.Messages.KO(),
        Resources.Messages.Ko(),
        Resources.Messages.KP(),
        Resources.Messages.Kp(),
        Resources.Messages.KQ(),
        Resources.Messages.Kq(),
        Resources.Messages.KR(),
        Resources.Messages.Kr(),
        Resources.Messages.KS(),
        Resources.Messages.Ks(),
        Resources.Messages.KT(),
        Resources.Messages.Kt(),
        Resources.Messages.KU(),
        Resources.Messages.Fs(),
        Resources.Messages.Ku(),
        Resources.Messages.KV()
    ];

    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(30L);

    private static readonly string ClientIdPrefix = string.Concat(Resources.Messages.Hl(), 2147483672u.ToString());
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(6L);
    private static readonly TimeSpan RetryTimeout = TimeSpan.FromSeconds(12L);

    /// <summary>
    /// Copies exactly length bytes starting at offset from the scope's pointer and decodes them
    /// with DecodeBytes.
    /// </summary>
    private static string ReadNativeString(int offset, int length, ref NativeStringScope scope)
    {
        byte[] bytes = new byte[length];
        System.Runtime.InteropServices.Marshal.Copy(scope.Pointer + offset, bytes, 0, length);
        return DecodeBytes(bytes);
    }

    private Dictionary<int, bool> GetChannelStates(long session)
    {
        // Only JSON objects that pass the integer-key check are grouped. Each group then
        // contributes one dictionary entry.
        return this.QueryChannelArray(session)
            .OfType<JsonObject>()
            .Where(DelegateCache.Instance.HasIntKey)
            .GroupBy(DelegateCache.Instance.NextIndexValue)
            .ToDictionary(DelegateCache.Instance.FirstAOfGroup, DelegateCache.Instance.FirstTripleOfGroup);
    }

    /// <summary>
    /// Uses a shorter 4-second timeout, and returns the fallback text instead of throwing when the
    /// command fails.
    /// </summary>
    private string FetchText(string path)
    {
        try
        {
            return this.SendCommandText(Resources.Messages.Di(), path, null, 4000, false);
        }
        catch (InvalidOperationException)
        {
            return Resources.Messages.U();
        }
    }

    internal static string SanitizeText(string text)
    {
        // Any U+FFFD replacement character, which marks an invalid decode, causes the whole text
        // to be replaced by the fallback.
        return !text.Contains('�') ? text : Resources.Messages.U();
    }

    internal static long? ReadLongValue(JsonNode? node)
    {
        // Returns null when the node or its value is missing, is not a JsonValue, or cannot be
        // read as a long.
        return (node?[Resources.Messages.Dn()] as JsonValue)?.TryGetValue<long>(out long value) == true ? value : (long?)null;
    }

    internal static XElement CreateVolumeElement(string name, uint level)
    {
        // Maps a 0–10 level onto a 0–100 value, for example 7 to 70 and 15 to 100. A uint above
        // int.MaxValue turns negative in the cast and clamps to 0.
        return new XElement(name, Math.Clamp((int)level, 0, 10) * 10);
    }

    /// <summary>
    /// Inverse of CreateVolumeElement, and returns fallback when the child is missing or not an
    /// integer. Math.Round rounds halves to even, so 65 gives 6, 75 gives 8, and 150 clamps to 10.
    /// </summary>
    private static uint ParseVolume(string name, uint fallback, ref VolumeScope scope)
    {
        var matcher = new LocalNameMatcher { LocalName = name };

        if (!int.TryParse(scope.Element.Elements().FirstOrDefault(matcher.MatchesName)?.Value, out int value))
        {
            return fallback;
        }

        return (uint)Math.Clamp((int)Math.Round(value / 10d), 0, 10);
    }

    private static string ReadUtf8Field(int offset, int length, ref Utf8FieldScope scope)
    {
        byte[] bytes = new byte[length];
        System.Runtime.InteropServices.Marshal.Copy(scope.Buffer + offset, bytes, 0, length);
        // Decodes the whole field, keeps only the text before the first NUL and trims it.
        return System.Text.Encoding.UTF8.GetString(bytes).Split('\0')[0].Trim();
    }

    private static string FindElementValue(string path, ref XmlElementHolder holder)
    {
        XElement current = holder.Element;
        string[] parts = path.Split('/');

        // Each path segment selects the first child with that local name. Once a step finds
        // nothing, every later step stays null. For "a/b", the result is the value of the first b
        // under the first a.
        for (int index = 0; index < parts.Length; index++)
        {
            var filter = new LocalNameFilter { LocalName = parts[index] };
            System.Xml.Linq.XElement? next = current != null
                ? current.Elements().FirstOrDefault(filter.MatchesName)
                : null;

            current = next;
        }

        return current?.Value ?? Resources.Messages.U();
    }

    private static void WriteUtf8Field(int offset, int length, string text, ref Utf8WriteScope scope)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(text);
        // At least one byte of the field must stay free, so a 32-byte field accepts at most 31
        // bytes of text.
        if (bytes.Length >= length) { throw new InvalidOperationException(Resources.Messages.Kv()); }

        // The whole field is zeroed first, so leftover bytes from a longer earlier value cannot
        // follow the new text.
        System.Runtime.InteropServices.Marshal.Copy(new byte[length], 0, scope.Handle + offset, length);
        System.Runtime.InteropServices.Marshal.Copy(bytes, 0, scope.Handle + offset, bytes.Length);
    }

    internal static bool IsEnabledElement(XElement element)
    {
        string name = element.Name.LocalName;
        // Only three element names can qualify. The match is then decided by the trimmed text of
        // the first child that passes the tag check.
        if (name != Resources.Messages.KW() && name != Resources.Messages.Kw() && name != Resources.Messages.KX()) { return false; }

        string? value = element.Elements().FirstOrDefault(DelegateCache.Instance.IsEwOrQoTag)?.Value.Trim();
        return value == Resources.Messages.Ex() || value == Resources.Messages.Kx();
    }

    private static string ReadFixedStringA(int offset, ref NativeHandleHolder holder)
    {
        byte[] bytes = new byte[32];
        System.Runtime.InteropServices.Marshal.Copy(holder.Handle + offset, bytes, 0, 32);
        // Without a zero byte, all 32 bytes are decoded.
        int end = Array.IndexOf(bytes, (byte)0);

        return Encoding.UTF8.GetString(bytes, 0, end >= 0 ? end : 32).Trim();
    }

    private static string ReadFixedStringB(int offset, ref NativePointerHolder holder)
    {
        byte[] bytes = new byte[32];
        System.Runtime.InteropServices.Marshal.Copy(holder.Pointer + offset, bytes, 0, 32);
        int end = Array.IndexOf(bytes, (byte)0);
        return System.Text.Encoding.UTF8.GetString(bytes, 0, end >= 0 ? end : 32).Trim();
    }

    private void SyncDevices(ConfigDocument previous, ConfigDocument target, ref SyncScope scope)
    {
        // Devices are always written. Channels are written only when present and different from
        // the previous document.
        this.WriteConfigNode(Resources.Messages.Fs(), target.Devices);

        if (target.Channels != null && !JsonNode.DeepEquals(previous.Channels, target.Channels))
        {
            this.WriteConfigNode(Resources.Messages.Ft(), target.Channels);
        }

        var stopwatch = Stopwatch.StartNew();

        // Reloads the configuration every 500 ms until the target counts as applied. It throws
        // once more than 6 seconds have passed, which allows about 13 checks.
        while (!ChannelListBuilder.IsApplied(target, this.LoadConfigSnapshot(false), scope.Ids))
        {
            if (stopwatch.Elapsed > TimeSpan.FromSeconds(6L))
            {
                throw new InvalidOperationException(Resources.Messages.KY());
            }

            Thread.Sleep(500);
        }
    }

    private bool HasPendingChanges(ref SyncScope scope)
    {
        // Job information is fetched once for all items, and the method returns true as soon as
        // any pair's check passes.
        var runner = new CheckRunner { JobsById = this.GetCameraInfos(scope.Items) };

        return scope.Pairs.Any(runner.CheckJob);
    }

    private bool IsValidChannelEntry(KeyValuePair<int, string> entry)
    {
        // Keys must lie in 1..Channels, and trimmed names must be 1 to 64 characters long.
        if (entry.Key < 1 || entry.Key > Channels) { return false; }
        int length = entry.Value.Trim().Length;
        return length > 0 && length <= 64;
    }

    private string QueryJson(string method)
    {
        try
        {
            // Returns the response as JSON text, or a fallback string when the response is null.
            return this.CallMethod(method, null, 5000, null, null)?.ToJsonString() ?? Resources.Messages.Ky();
        }
        catch (Exception error) when (error is InvalidOperationException)
        {
            // The error message is wrapped by the same string on both sides.
            return Resources.Messages.KZ() + error.Message + Resources.Messages.KZ();
        }
    }

    private static string ReadNullTerminated(int offset, int length, ref ModuleScope scope)
    {
        byte[] bytes = new byte[length];
        System.Runtime.InteropServices.Marshal.Copy(scope.Module + offset, bytes, 0, length);
        string text = Encoding.UTF8.GetString(bytes);
        // Everything from the first NUL onward is discarded.
        string[] parts = text.Split('\0');

        return parts[0].Trim();
    }

    internal static string NormalizeWhitespace(string text)
    {
        // Applies two regex replacements, turns newlines into spaces and trims the result.
        return Regex.Replace(Regex.Replace(text, Resources.Messages.Kz(), Resources.Messages.U()), Resources.Messages.kA(), Resources.Messages.ka()).Replace('\n', ' ').Trim();
    }

    internal static bool IsMostlyAlphanumeric(string text)
    {
        // Requires at least one letter or digit, and question marks must make up less than half
        // the text. "abc?" passes with 2 < 4, and "ab??" fails with 4 < 4 false.
        if (text.Any(char.IsLetterOrDigit))
        {
            int unknown = text.Count(DelegateCache.Instance.IsQuestionMark);
            return unknown * 2 < text.Length;
        }

        return false;
    }

    internal static string? FindDescendantValue(XElement element, string name)
    {
        var filter = new LocalNameFilter2 { LocalName = name };

        // Returns null when no descendant has the name.
        return element.Descendants().FirstOrDefault(filter.MatchesLocalName)?.Value;
    }

    private static int ReadInt32At(int offset, ref ThreadScope scope)
    {
        return System.Runtime.InteropServices.Marshal.ReadInt32(scope.Thread, offset);
    }

    private static string ReadString(int offset, int length, ref ThreadScope scope)
    {
        byte[] bytes = new byte[length];
        System.Runtime.InteropServices.Marshal.Copy(scope.Thread + offset, bytes, 0, length);
        string text = Encoding.UTF8.GetString(bytes);
        string[] parts = text.Split('\0');

        return parts[0].Trim();
    }

    internal static string FindValueTrimmed(XElement element, string name)
    {
        var checker = new ElementNameChecker { LocalName = name };

        // Returns the trimmed value, or the fallback when no descendant matches.
        return element.Descendants().FirstOrDefault(checker.MatchesLocal)?.Value.Trim() ?? Resources.Messages.U();
    }

    private void CacheDimensions(int cardId, nint info, nint context)
    {
        // Stores the two Int32 values at byte offsets 4 and 8 of the info block, replacing any
        // earlier entry for the same cardId.
        cardStatusById[cardId] = (System.Runtime.InteropServices.Marshal.ReadInt32(info, 4), System.Runtime.InteropServices.Marshal.ReadInt32(info, 8));
    }

    private void RefreshIfStale(object state)
    {
        lock (syncRoot)
        {
            // Clears the caches under syncRoot only when no activity has been recorded for more
            // than 5 seconds.
            if (DateTime.UtcNow - lastActivityUtc > TimeSpan.FromSeconds(5L)) { ClearCaches(); }
        }
    }

    /// <summary>
    /// Turns an InvalidOperationException into a null result, so callers can treat a failed call as
    /// missing data.
    /// </summary>
    private JsonNode? SendRequest(string method, JsonNode? body = null, int timeout = 5000)
    {
        try { return this.CallMethod(method, body, timeout, null, null); }
        catch (InvalidOperationException) { return null; }
    }

    private JsonNode BuildCard((string, string, string, string) card)
    {
        var result = new JsonObject
        {
            [Resources.Messages.Do()] = card.Item1,
            [Resources.Messages.kB()] = card.Item2,
            [Resources.Messages.FH()] = card.Item3,
            [Resources.Messages.Fh()] = card.Item4
        };

        // The extra node is null when the request fails. DeepClone is needed because a JsonNode
        // can belong to only one parent, and attaching one that already has a parent throws.
        result[Resources.Messages.kb()] = SendRequest(Resources.Messages.kC(), new JsonObject { [Resources.Messages.Do()] = card.Item1 }, 5000)?.DeepClone();

        return result;
    }

    private string? FetchOrNull(string path)
    {
        // Also swallows XmlException, so both a failed command and malformed XML give null.
        try { return this.SendCommandText(Resources.Messages.Di(), path, null, 8000, false); } catch (Exception error) when (error is (InvalidOperationException or XmlException)) { return null; }
    }

    /// <summary>
    /// The camera number is formatted with the invariant culture, and the fourth field is the
    /// fallback text.
    /// </summary>
    private JsonNode MapCard((int Cam, string Path, string Text) card) => BuildCard((card.Cam.ToString(System.Globalization.CultureInfo.InvariantCulture), card.Path, card.Text, Resources.Messages.U()));

    private System.Collections.Generic.IReadOnlyList<(DateTime Start, DateTime End)> GetRanges(DateTime from, DateTime to, int limit)
    {
        // Passes -1 as the channel argument to QueryRecordRanges.
        return QueryRecordRanges(-1, from, to, limit);
    }

    private DateTime? GetFirstDate()
    {
        (DateTime, DateTime)? range = TimeRangeSearch.FindFirst(QueryAllChannelRanges, TimeRangeSearch.SearchFloor, TimeRangeSearch.MaxDate, TimeRangeSearch.InitialWindow(DateTime.Now));
        // Searches from the search floor up to the maximum date, starting from a window built
        // around the local time, and returns the start of the first range found.
        return range?.Item1;
    }

    private DateTime GetDateOrNow()
    {
        // Falls back to the local clock when the device time is unavailable.
        return GetDeviceTime() ?? DateTime.Now;
    }

    private System.Collections.Generic.IReadOnlyList<(DateTime Start, DateTime End)> GetRangesUtc(DateTime from, DateTime to, int limit)
    {
        return QueryRecordRanges(-1, from, to, limit);
    }

    private DateTime? GetDateAtOffset(int channel)
    {
        // Converts the 1-based channel to the 0-based form and asks for at most one range over the
        // full date span.
        System.Collections.Generic.IReadOnlyList<(DateTime Start, DateTime End)> ranges = QueryRecordRanges(channel - 1, TimeRangeSearch.MinDate, TimeRangeSearch.MaxDate, 1);

        return ranges is { Count: >= 1 } ? ranges[0].Start : (DateTime?)null;
    }

    /// <summary>
    /// Unlike CallMethod calls elsewhere here, this one passes the given session value.
    /// </summary>
    private JsonNode CallByHandle(long session) => CallMethod(Resources.Messages.kc(), null, 5000, session, null);
}
