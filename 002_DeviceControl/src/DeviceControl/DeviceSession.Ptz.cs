/*
 * Drives PTZ movement, preset listing and editing, capability reporting, the device clock, reboot,
 * recording export and time-based playback for a logged-in session, choosing between two native
 * API families on useNewApi. Most public methods first check deviceHandle2 and, where they take a
 * channel, its 1-based range. They then resolve a native export through GetMainExport and turn a
 * zero (or negative) result into an exception from BuildSdkError. StartContinuousMove and StopMove
 * share the last direction and channel through maxChannelIndex and minChannelIndex, so each new
 * move stops the previous one first. Playback start sets nativeSessionId, filter and speed state
 * that SetPaused and FastForward later read and update.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using CaltaRio.Core;
using ChannelInfo = CamDiscovery.NamedToken;
using JsonNodeParser = d.JsonNodeParser;
using Messages = Resources.Messages;

namespace DeviceControl;

public sealed partial class DeviceSession : IPlaybackSource, IDisposable
{
    /// <summary>
    /// Picks a direction code by sign alone. Zoom is checked first, then the four diagonals, then
    /// single axes. For example, pan -0.5, tilt 0.3, zoom 0 matches the pan&lt;0 &amp;&amp;
    /// tilt&gt;0 branch and yields 32 on the new API or 25 on the legacy one.
    /// </summary>
    public void StartContinuousMove(int channel, float pan, float tilt, float zoom)
    {
        // Channels are 1-based up to Channels, and an out-of-range channel raises the same
        // NotConnected message as a missing login.
        if (deviceHandle2 < 0 || channel < 1 || channel > Channels)
            throw new InvalidOperationException(Messages.NotConnected());
        // An all-zero request is rejected here because the final fallback branch of the chain
        // below would otherwise select a pan-right code.
        if (pan == 0 && tilt == 0 && zoom == 0)
            throw new InvalidOperationException(Messages.NoPtzDirection());
        int direction = zoom > 0 ? useNewApi ? 4 : 11
            : zoom < 0 ? useNewApi ? 5 : 12
            : pan < 0 && tilt > 0 ? useNewApi ? 32 : 25
            : pan > 0 && tilt > 0 ? useNewApi ? 33 : 26
            : pan < 0 && tilt < 0 ? useNewApi ? 34 : 27
            : pan > 0 && tilt < 0 ? useNewApi ? 35 : 28
            : tilt > 0 ? useNewApi ? 0 : 21
            : tilt < 0 ? useNewApi ? 1 : 22
            : pan < 0 ? useNewApi ? 2 : 23
            : useNewApi ? 3 : 24;
        // Speed comes from the largest magnitude scaled to 1..7 and rounded up. Pan 0.3 with tilt
        // -0.6 gives 0.6*7=4.2, then 5. A value of 0.01 gives 0.07, which rounds up to 1. A value
        // of 2 gives 14, which clamps to 7.
        int speed = Math.Clamp((int)Math.Ceiling(Math.Max(Math.Abs(zoom), Math.Max(Math.Abs(pan), Math.Abs(tilt))) * 7), 1, 7);
        // Any move still recorded in maxChannelIndex/minChannelIndex is stopped before the new one
        // starts, which also resets those fields to -1.
        StopMove();
        // The new API takes a zero-based channel, the speed twice and a trailing flag of 0. The
        // legacy call takes ToNativeChannel, a 0 flag and the speed. StopMove sends the same
        // direction with the flag set to 1.
        if ((useNewApi ? GetMainExport<PtzControlV2>(Messages.PtzControlV2Name()).Invoke(deviceHandle2, channel - 1, direction, speed, speed, 0, 0) : GetMainExport<NativePtzMove>(Messages.PtzControlLegacyName()).Invoke((int)deviceHandle2, ToNativeChannel(channel), (uint)direction, 0, (uint)speed)) == 0)
            throw BuildSdkError(Messages.PtzControlFailed());
        // The direction and channel are recorded only after the native call succeeds, so a failed
        // start leaves StopMove with nothing to stop.
        maxChannelIndex = direction;
        minChannelIndex = channel;
    }

    public void StopMove()
    {
        // Returns without a call when no move is recorded or no device handle exists.
        if (maxChannelIndex < 0 || minChannelIndex < 1 || deviceHandle2 < 0)
            return;

        int direction = maxChannelIndex;
        int channel = minChannelIndex;
        // The fields are cleared before the native call, so a stop that throws is not repeated by
        // the next StopMove.
        maxChannelIndex = -1;
        minChannelIndex = -1;
        if ((useNewApi ? GetMainExport<PtzControlV2>(Messages.PtzControlV2Name()).Invoke(deviceHandle2, channel - 1, direction, 0, 0, 0, 1) : GetMainExport<NativePtzMove>(Messages.PtzControlLegacyName()).Invoke((int)deviceHandle2, ToNativeChannel(channel), (uint)direction, 1, 1)) == 0)
            throw BuildSdkError(Messages.PtzStopFailed());
    }

    /// <summary>
    /// On the new API, a channel without PTZ gets an empty list. Otherwise the list read from the
    /// device is used, with its own JSON fallback, or else 32 generated entries. On the legacy API,
    /// the XML preset list is tried first, then a slot count from the device.
    /// </summary>
    public IReadOnlyList<ChannelInfo> GetPresets(int channel)
    {
        if (deviceHandle2 < 0 || channel < 1 || channel > Channels)
            throw new InvalidOperationException(Messages.NotConnected());
        if (useNewApi)
        {
            if (!SupportsPtz(channel))
                return Array.Empty<ChannelInfo>();
            IReadOnlyList<ChannelInfo>? presets = ReadPresetsFromDevice(channel);
            // A null result means both the device buffer and JSON reads failed, so entries for
            // numbers 1 through 32 are built with BuildEntry.
            return presets ?? Enumerable.Range(1, 32).Select(DelegateCache.Instance.BuildEntry).ToArray();
        }
        IReadOnlyList<ChannelInfo>? xmlPresets = ReadPresetsFromXml(channel);
        if (xmlPresets != null)
            return xmlPresets;
        int slots = GetMaxPresetCount(channel);
        // A reported count of 0 becomes 300 slots when PTZ is supported. Without PTZ support it
        // stays 0, and Enumerable.Range(1, 0) yields an empty array.
        if (slots == 0 && SupportsPtz(channel))
            slots = 300;
        return Enumerable.Range(1, slots).Select(DelegateCache.Instance.BuildDefaultEntry).ToArray();
    }

    private bool SupportsPtz(int channel)
    {
        return GetPtzSupport(channel) != PtzSupport.NotSupported;
    }

    /// <summary>
    /// Returns one of three states. Legacy devices are probed with an 8-byte config query: success
    /// means Supported, and a last error of 23 means NotSupported. New-API devices are judged from
    /// JSON capability objects, and anything that cannot be read gives VerificationUnavailable.
    /// </summary>
    public PtzSupport GetPtzSupport(int channel)
    {
        if (deviceHandle2 < 0 || channel < 1 || channel > Channels)
            return PtzSupport.NotSupported;

        if (!useNewApi)
        {
            nint output = Marshal.AllocHGlobal(8);
            try
            {
                // The unmanaged buffer is zeroed before the query because AllocHGlobal does not
                // clear memory.
                Marshal.Copy(new byte[8], 0, output, 8);
                uint returned = 0;
                if (GetMainExport<DeviceIoctl>(Messages.GetConfigName()).Invoke((int)deviceHandle2, 293u, ToNativeChannel(channel), output, 8, ref returned) != 0)
                    return PtzSupport.Supported;
                return GetMainExport<NativeInit>(Messages.LastErrorName()).Invoke() == 23 ? PtzSupport.NotSupported : PtzSupport.VerificationUnavailable;
            }
            finally
            {
                Marshal.FreeHGlobal(output);
            }
        }

        // Single-channel devices need at least one of three boolean ability keys set in the
        // advanced capability object.
        if (Channels == 1)
        {
            JsonObject? advanced = QueryJson(Messages.AdvancedPtzCapabilityPath(), channel)?[Messages.AdvancedPtzCapabilityKey()] as JsonObject;
            if (advanced == null)
                return PtzSupport.VerificationUnavailable;
            if (!ReadBoolValue(advanced, Messages.PtzAbilityKeyA())
                && !ReadBoolValue(advanced, Messages.PtzAbilityKeyB())
                && !ReadBoolValue(advanced, Messages.PtzAbilityKeyC()))
                return PtzSupport.NotSupported;
            return PtzSupport.Supported;
        }

        // On multi-channel devices only the presence of the capability object is checked, not its
        // contents.
        if (QueryJson(Messages.PtzCapabilityPath(), channel)?[Messages.PtzCapabilityKey()] is not JsonObject)
            return PtzSupport.VerificationUnavailable;
        return PtzSupport.Supported;
    }

    /// <summary>
    /// Runs a JSON config query on the zero-based channel with a 64 KiB buffer and a 3000 timeout
    /// argument. It returns the data object only when the status key holds the boolean true. A
    /// native failure, a parse error, a non-object root or a missing or false status all give null.
    /// </summary>
    private JsonObject? QueryJson(string path, int channel)
    {
        byte[] buffer = new byte[65536];
        int returned = 0;
        if (GetMainExport<NativeGetConfig>(Messages.JsonQueryName()).Invoke(deviceHandle2, path, channel - 1, buffer, buffer.Length, ref returned, 3000) == 0)
            return null;

        // The returned byte count is not used. The whole zero-initialized buffer is decoded and
        // trailing NULs are trimmed to recover the text.
        string text = Encoding.UTF8.GetString(buffer).TrimEnd('\0');
        try
        {
            if (JsonNodeParser.Parse(text) is not JsonObject root ||
                root[Messages.ResponseStatusKey()] is not JsonValue response ||
                !response.TryGetValue<bool>(out bool responseOk) ||
                !responseOk)
                return null;
            return root[Messages.ResponseDataKey()] as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Only the legacy API reports a preset count. The first four bytes of the block receive its
    /// own size, and the header's Offset is read back as the count. Values outside 1..300 become 0,
    /// so an Offset of 512 returns 0 and GetPresets falls back to 300 slots when PTZ is supported.
    /// </summary>
    private int GetMaxPresetCount(int channel)
    {
        if (useNewApi)
            return 0;

        int capabilitySize = Marshal.SizeOf<NativeBlockHeader>();
        nint output = Marshal.AllocHGlobal(capabilitySize);
        try
        {
            Marshal.Copy(new byte[capabilitySize], 0, output, capabilitySize);
            Marshal.WriteInt32(output, capabilitySize);
            uint returned = 0;
            if (GetMainExport<DeviceIoctl>(Messages.GetConfigName()).Invoke((int)deviceHandle2, 3226u, ToNativeChannel(channel), output, capabilitySize, ref returned) == 0)
                return 0;
            NativeBlockHeader header = Marshal.PtrToStructure<NativeBlockHeader>(output);
            return header.Offset is > 0 and <= 300 ? (int)header.Offset : 0;
        }
        finally
        {
            Marshal.FreeHGlobal(output);
        }
    }

    /// <summary>
    /// Builds a 24-byte request holding its size at offset 0, the capacity of 256 at offset 4, the
    /// count returned at offset 8 and a pointer to the entry array at offset 16. Each 392-byte
    /// entry holds an int id, a 64-byte short name at offset 4 and a 256-byte long name at offset
    /// 84. Any native failure falls back to the JSON preset list.
    /// </summary>
    private IReadOnlyList<ChannelInfo>? ReadPresetsFromDevice(int channel)
    {
        const int requestSize = 24;
        const int commandSize = 256;
        const int entrySize = 392;
        nint request = Marshal.AllocHGlobal(requestSize);
        nint entries = Marshal.AllocHGlobal(entrySize * commandSize);
        try
        {
            Marshal.Copy(new byte[requestSize], 0, request, requestSize);
            Marshal.Copy(new byte[entrySize * commandSize], 0, entries, entrySize * commandSize);
            Marshal.WriteInt32(request, 0, requestSize);
            Marshal.WriteInt32(request, 4, commandSize);
            Marshal.WriteIntPtr(request, 16, entries);
            int returned = 0;
            // Single-channel devices use the read-buffer export without a channel argument.
            // Multi-channel devices use the transfer export with a zero-based channel, and both
            // send command 87.
            if ((Channels == 1 ? GetMainExport<NativeReadBuffer>(Messages.ReadBufferName()).Invoke(deviceHandle2, 87, request, requestSize, ref returned, 3000) : GetMainExport<NativeTransfer>(Messages.TransferName()).Invoke(deviceHandle2, 87, channel - 1, request, requestSize, ref returned, 3000)) == 0)
                return ReadPresetsFromJson(channel);

            // The count is clamped to the 256 allocated entries, so a reported 300 reads only 256
            // and the loop never leaves the buffer.
            int count = Math.Clamp(Marshal.ReadInt32(request, 8), 0, commandSize);
            List<ChannelInfo> presets = [];
            for (int index = 0; index < count; index++)
            {
                // Entry addresses step by the entry size, so index 3 starts at entries + 1176.
                nint entry = entries + (index * entrySize);
                int preset = Marshal.ReadInt32(entry);
                // Ids outside 1..300 are skipped, matching the range the preset setters accept.
                if (preset is < 1 or > 300)
                    continue;
                byte[] values = new byte[256];
                // The long name is preferred, and the 64-byte short name is read only when the
                // long name decodes to nothing.
                Marshal.Copy(entry + 4 + 64 + 16, values, 0, values.Length);
                string name = DecodeBytes(values);
                if (name.Length == 0)
                {
                    byte[] shortName = new byte[64];
                    Marshal.Copy(entry + 4, shortName, 0, shortName.Length);
                    name = DecodeBytes(shortName);
                }
                presets.Add(new ChannelInfo(preset.ToString(CultureInfo.InvariantCulture), FormatPresetName(name, preset)));
            }
            // When any entry fails DelegateCache's HasInvalidName check, a non-empty JSON list
            // replaces the whole buffer result. Otherwise the buffer result is kept.
            if (presets.Any(DelegateCache.Instance.HasInvalidName))
            {
                IReadOnlyList<ChannelInfo>? jsonPresets = ReadPresetsFromJson(channel);
                if (jsonPresets != null && jsonPresets.Count > 0)
                    return jsonPresets;
            }
            return presets;
        }
        catch (EntryPointNotFoundException)
        {
            // A missing export in the loaded native library is handled the same way as a failed
            // call, by using the JSON list.
            return ReadPresetsFromJson(channel);
        }
        finally
        {
            // Both unmanaged blocks are freed on every path, including the JSON fallbacks.
            Marshal.FreeHGlobal(entries);
            Marshal.FreeHGlobal(request);
        }
    }

    /// <summary>
    /// An empty name, or one equal to PresetNamePrefix followed by the id, is replaced by
    /// PresetLabelPrefix followed by the id. For preset 5, a stored name of the prefix plus "5"
    /// becomes the label prefix plus "5".
    /// </summary>
    private static string FormatPresetName(string name, int preset) =>
        name.Length != 0 && name != $"{Messages.PresetNamePrefix()}{preset}" ? name : $"{Messages.PresetLabelPrefix()}{preset}";

    /// <summary>
    /// Returns null when the query fails or the list key is not an array, which lets callers tell
    /// "no data" apart from an empty list. Non-object items and ids outside 1..300 are skipped, and
    /// a missing name falls back to EmptyText before FormatPresetName.
    /// </summary>
    private IReadOnlyList<ChannelInfo>? ReadPresetsFromJson(int channel)
    {
        JsonArray? presetItems = QueryJson(Messages.PresetsPath(), channel)?[Messages.PresetListKey()] as JsonArray;
        if (presetItems is null)
            return null;

        List<ChannelInfo> presets = [];
        foreach (JsonObject presetObject in presetItems.OfType<JsonObject>())
        {
            if (presetObject[Messages.PresetIdKey()] is not JsonValue idValue || !idValue.TryGetValue<int>(out int preset) || preset is < 1 or > 300)
                continue;

            string name = presetObject[Messages.PresetNameKey()] is JsonValue nameValue && nameValue.TryGetValue<string>(out string? value)
                ? value.Trim()
                : Messages.EmptyText();
            presets.Add(new ChannelInfo(preset.ToString(CultureInfo.InvariantCulture), FormatPresetName(name, preset)));
        }
        return presets;
    }

    /// <summary>
    /// Saves preset number preset on channel channel, stored on the ProbeCommand as slot and
    /// channel respectively. The new API sends command 10 directly. The legacy path asks
    /// ResolveRoute to try two route commands through command.Execute.
    /// </summary>
    public void SavePreset(int channel, int preset)
    {
        ProbeCommand command = new ProbeCommand();
        command.owner = this;
        command.slot = channel;
        command.channel = preset;
        // Checks the channel range and the 1..300 preset range before any native call.
        if (deviceHandle2 < 0 || command.slot < 1 || command.slot > Channels || command.channel is < 1 or > 300)
            throw new InvalidOperationException(Messages.InvalidPreset());
        if (useNewApi)
        {
            if (GetMainExport<PtzControlV2>(Messages.PtzControlV2Name()).Invoke(deviceHandle2, command.slot - 1, 10, 0, command.channel, 0, 0) != 0)
                return;
            throw BuildSdkError(Messages.PresetCommandFailed());
        }
        // lastError is cleared so the exception thrown below reflects only this attempt, with a
        // generic SDK error when none was recorded.
        command.lastError = null;
        if (ResolveRoute(Messages.PresetRouteName(), new ReadOnlyArrayList<string>(new[] { Messages.PresetRouteCommand(), Messages.PresetRouteFallbackCommand() }), command.Execute, null) == null)
            throw command.lastError ?? BuildSdkError(Messages.PresetCommandFailed());
    }

    /// <summary>
    /// Builds the request path from a single-channel or multi-channel prefix plus the 1-based
    /// channel.
    /// </summary>
    private string FormatChannelKey(int channel)
    {
        if (Channels <= 1)
            return $"{Messages.SingleChannelPath()}{channel}";
        return $"{Messages.MultiChannelPath()}{channel}";
    }

    /// <summary>
    /// Fetches the preset XML over an HTTP GET with a 4000 timeout and maps matching elements
    /// through DelegateCache helpers. InvalidOperationException and XmlException give null so
    /// GetPresets falls back to the slot count, while other exceptions propagate.
    /// </summary>
    private IReadOnlyList<ChannelInfo>? ReadPresetsFromXml(int channel)
    {
        try
        {
            string xml = SendCommandText(Messages.HttpGet(), FormatChannelKey(channel) + Messages.PresetsXmlSuffix(), null, 4000, false);
            return XDocument.Parse(xml).Descendants()
                .Where(DelegateCache.Instance.IsLocalNamed)
                .Select(DelegateCache.Instance.ReadTriple)
                .Where(DelegateCache.Instance.IsValidChannel)
                .Select(DelegateCache.Instance.ToEntry)
                .ToArray();
        }
        catch (Exception exception) when (exception is InvalidOperationException or XmlException)
        {
            return null;
        }
    }

    /// <summary>
    /// Setting uses command 11 on the new API or 8 on the legacy one, and clearing uses 12 or 9.
    /// The precondition includes SupportsPtz, so each call first performs a capability query.
    /// </summary>
    public void SetPresetEnabled(int channel, int preset, bool clear)
    {
        if (deviceHandle2 < 0 || channel < 1 || channel > Channels || preset is < 1 or > 300 || !SupportsPtz(channel))
            throw new InvalidOperationException(Messages.InvalidPreset());
        if ((useNewApi ? GetMainExport<PtzControlV2>(Messages.PtzControlV2Name()).Invoke(deviceHandle2, channel - 1, clear ? 12 : 11, 0, preset, 0, 0) : SendPresetCommand(channel, clear ? 9u : 8u, preset)) == 0)
            throw BuildSdkError(clear ? Messages.PresetClearFailed() : Messages.PresetSetFailed());
    }

    /// <summary>
    /// When the per-channel legacy call returns 0 and an export handle is open on this same
    /// channel, the command is sent again through the handle-based export, and that second result
    /// is returned. For example, with activeChannel 2, channel 2 and exportHandle 0 or above, a
    /// failed first call leads to the handle call.
    /// </summary>
    private int SendPresetCommand(int channel, uint command, int preset)
    {
        int result = GetMainExport<PtzPresetControl>(Messages.PresetControlName()).Invoke((int)deviceHandle2, ToNativeChannel(channel), command, (uint)preset);
        if (result != 0 || exportHandle < 0 || activeChannel != channel)
            return result;
        return GetMainExport<PtzPresetControlByHandle>(Messages.PresetControlByHandleName()).Invoke((int)exportHandle, command, (uint)preset);
    }

    /// <summary>
    /// Returns six fixed capability items, two PTZ items when any of the first 16 channels supports
    /// PTZ, and a time item when the device clock can be read. The second tuple element is the
    /// formatted device time or null.
    /// </summary>
    public (IReadOnlyList<ChannelInfo2>, string?) GetCapabilities(bool includePtz = true)
    {
        if (deviceHandle2 < 0)
            throw new InvalidOperationException(Messages.NotLoggedIn());

        // A clock read that fails yields null, which both omits the time item and leaves the
        // second tuple element null.
        DateTime? deviceTime = GetDeviceTime();
        string? serialized = deviceTime.HasValue ? deviceTime.GetValueOrDefault().ToString(Messages.DateTimeFormat()) : null;
        List<ChannelInfo2> items = new List<ChannelInfo2>
        {
            new ChannelInfo2(Messages.CapabilityKey1(), Messages.CapabilityTitle1(), Messages.CapabilityDetail1(), false),
            new ChannelInfo2(Messages.CapabilityKey2(), Messages.CapabilityTitle2(), Messages.CapabilityDetail2(), true),
            new ChannelInfo2(Messages.CapabilityKey3(), Messages.CapabilityTitle3(), Messages.CapabilityDetail3(), false),
            new ChannelInfo2(Messages.CapabilityKey4(), Messages.CapabilityTitle4(), Messages.SharedCapabilityDetail(), false),
            new ChannelInfo2(Messages.CapabilityKey5(), Messages.CapabilityTitle5(), Messages.SharedCapabilityDetail(), false),
            new ChannelInfo2(Messages.CapabilityKey6(), Messages.CapabilityTitle6(), Messages.SharedCapabilityDetail(), false),
        };
        // Only channels 1..min(Channels, 16) are probed, and Any stops at the first supported one,
        // so a 32-channel device is never queried beyond channel 16.
        if (includePtz && Enumerable.Range(1, Math.Min(Channels, 16)).Any(SupportsPtz))
        {
            items.Add(new ChannelInfo2(Messages.PtzCapabilityItemKey(), Messages.PtzCapabilityTitle(), Messages.PtzCapabilityDetail(), true));
            items.Add(new ChannelInfo2(Messages.PresetListKey(), Messages.PresetCapabilityTitle(), Messages.PtzCapabilityDetail(), true));
        }
        if (serialized != null)
            items.Add(new ChannelInfo2(Messages.TimeCapabilityKey(), Messages.TimeCapabilityTitle(), Messages.TimeCapabilityDetail(), true));
        return (items, serialized);
    }

    /// <summary>
    /// Reads the device clock directly on the new API, or through legacy config command 118 into a
    /// zeroed unmanaged buffer. A failed call, an unconvertible time, a missing export or an
    /// InvalidOperationException all give null.
    /// </summary>
    private DateTime? GetDeviceTime()
    {
        try
        {
            TimeFields time = default;
            if (useNewApi)
            {
                if (GetMainExport<DeviceTimeGetter>(Messages.GetTimeName()).Invoke(deviceHandle2, ref time, 3000) == 0 || !time.TryToDateTime(out DateTime value))
                    return null;
                return value;
            }

            int size = Marshal.SizeOf<TimeFields>();
            nint buffer = Marshal.AllocHGlobal(size);
            try
            {
                uint returned = 0;
                Marshal.Copy(new byte[size], 0, buffer, size);
                if (GetMainExport<DeviceIoctl>(Messages.GetConfigName()).Invoke((int)deviceHandle2, 118u, 0, buffer, size, ref returned) == 0)
                    return null;
                TimeFields legacyTime = Marshal.PtrToStructure<TimeFields>(buffer);
                if (!legacyTime.TryToDateTime(out DateTime legacyValue))
                    return null;
                return legacyValue;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        catch (Exception exception) when (exception is InvalidOperationException or EntryPointNotFoundException)
        {
            return null;
        }
    }

    /// <summary>
    /// The offset is converted to local time fields. The legacy API makes one attempt through
    /// config command 119, and the new API runs the retry loop below.
    /// </summary>
    public void SetDeviceTime(DateTimeOffset time)
    {
        if (deviceHandle2 < 0)
            throw new InvalidOperationException(Messages.NotLoggedIn());

        TimeFields fields = TimeFields.FromDateTime(time.LocalDateTime);
        if (useNewApi)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            int attempt = 1;
            while (true)
            {
                if (GetMainExport<NativeSetTime>(Messages.SetTimeName()).Invoke(deviceHandle2, ref fields) != 0)
                    return;
                InvalidOperationException error = BuildSdkError(Messages.SetTimeFailed());
                // Only the specific last-error value checked here lets the loop continue, and any
                // other failure throws immediately.
                if (GetMainExport<NativeInit>(Messages.LastErrorNameV2()).Invoke() != -2147483646)
                    throw error;
                TimeFields current = default;
                if (GetMainExport<DeviceTimeGetter>(Messages.GetTimeName()).Invoke(deviceHandle2, ref current, 3000) != 0 && current.TryToDateTime(out DateTime deviceTime))
                {
                    // If the device clock already reads within 3 seconds of the target advanced by
                    // elapsed time, the set is treated as done. For a target of 12:00:00 with 1.6
                    // s elapsed and a device reading of 12:00:02, the gap is 0.4 s, so the method
                    // returns.
                    if (Math.Abs((deviceTime - (time + stopwatch.Elapsed).LocalDateTime).TotalSeconds) <= 3d)
                        return;
                }
                // At most two set attempts are made before the first attempt's error is thrown.
                if (attempt >= 2)
                    throw error;
                Thread.Sleep(1500);
                // The retry re-targets the requested time plus the time elapsed so far, so the
                // clock is not set 1.5 seconds behind.
                fields = TimeFields.FromDateTime((time + stopwatch.Elapsed).LocalDateTime);
                attempt++;
            }
        }

        int size = Marshal.SizeOf<TimeFields>();
        nint buffer = Marshal.AllocHGlobal(size);
        try
        {
            Marshal.StructureToPtr(fields, buffer, false);
            if (GetMainExport<NativeSetCommand>(Messages.SetConfigName()).Invoke((int)deviceHandle2, 119u, 0, buffer, size) == 0)
                throw BuildSdkError(Messages.SetTimeFailed());
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    public void Reboot()
    {
        if (deviceHandle2 < 0)
            throw new InvalidOperationException(Messages.NotLoggedIn());
        if (useNewApi ? GetMainExport<NativeReboot>(Messages.RebootNameV2()).Invoke(deviceHandle2) == 0 : GetMainExport<NativeIntCall>(Messages.RebootName()).Invoke((int)deviceHandle2) == 0)
            throw BuildSdkError(Messages.RebootFailed());
    }

    /// <summary>
    /// Spans must be positive and at most 24 hours, and the legacy API exports only the native
    /// video extension. Output goes first to a temporary file in workDirectory. The current
    /// directory is switched there because the native exporters receive only the file name.
    /// </summary>
    public void ExportRecording(int channel, DateTimeOffset from, DateTimeOffset to, string path, Action<int>? reportProgress = null)
    {
        if (deviceHandle2 < 0 || channel < 1 || channel > Channels || to <= from || to - from > TimeSpan.FromHours(24))
            throw new InvalidOperationException(Messages.InvalidTimeRange());

        string extension = Path.GetExtension(path).ToLowerInvariant();
        if (!useNewApi && extension != Messages.NativeVideoExtension())
            throw new InvalidOperationException(Messages.UnsupportedExportFormat());

        string fileName = PathUtil.BuildFileName(Messages.ExportFilePrefix(), extension);
        string temporaryPath = Path.Combine(workDirectory, fileName);
        PathUtil.PrepareFile(temporaryPath);
        string previousDirectory = Directory.GetCurrentDirectory();
        try
        {
            Directory.SetCurrentDirectory(workDirectory);
            reportProgress?.Invoke(0);
            if (useNewApi)
                WaitForExport(channel, from, to, temporaryPath, extension == Messages.NativeVideoExtension() ? 3 : 0, reportProgress);
            else
                ExportViaHandle(channel, from, to, temporaryPath, reportProgress);
            // A missing or zero-length temporary file is treated as a failed export even if the
            // native calls reported success.
            if (!File.Exists(temporaryPath) || new FileInfo(temporaryPath).Length == 0)
                throw new InvalidOperationException(Messages.ExportFileEmpty());
            // FileMode.CreateNew throws when the destination already exists, so an existing file
            // is never overwritten. The empty file it creates is then replaced by the copy.
            using (new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
            }
            File.Copy(temporaryPath, path, true);
            reportProgress?.Invoke(100);
        }
        finally
        {
            // The previous working directory is restored and the temporary file removed on every
            // path. A delete that fails with IOException is ignored.
            Directory.SetCurrentDirectory(previousDirectory);
            try
            {
                if (File.Exists(temporaryPath))
                    File.Delete(temporaryPath);
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>
    /// Makes up to three calls. A retry happens only when the result is 0 and GetLoginHandle
    /// returns the one value compared here, with a 1500 ms pause between attempts, and any other
    /// result is returned at once.
    /// </summary>
    private long InvokeWithSession(Func<long> call)
    {
        int attempt = 0;
        while (true)
        {
            long result = call();
            if (result != 0 || attempt == 2 || GetLoginHandle() != 2147483650u)
                return result;
            Thread.Sleep(1500);
            attempt++;
        }
    }

    /// <summary>
    /// Starts a new-API export through DeviceQueryCall, whose OnRequest callback updates firstValue
    /// (the total), secondValue (the amount done) and finished. The loop polls every 200 ms until
    /// finished is set or secondValue reaches a positive firstValue. Progress stays within 0..99,
    /// so 100 is reported by ExportRecording only after the file check.
    /// </summary>
    private void WaitForExport(int channel, DateTimeOffset from, DateTimeOffset to, string path, int format, Action<int>? reportProgress)
    {
        DeviceQueryCall call = new DeviceQueryCall();
        call.owner = this;
        call.channelIndex = channel;
        call.flags = format;
        call.firstValue = 0;
        call.secondValue = 0;
        call.finished = false;
        // The callback delegate is kept on call.options and held by GC.KeepAlive until the export
        // is stopped, so native code never calls a collected delegate.
        call.options = new NativeIdleCallback(call.OnRequest);
        call.bufferA = TimeFields.FromDateTime(from.LocalDateTime);
        call.bufferB = TimeFields.FromDateTime(to.LocalDateTime);
        call.name = Path.GetFileName(path);
        long handle = InvokeWithSession(call.Execute);
        if (handle == 0)
            throw BuildSdkError(Messages.ExportStartFailed());
        try
        {
            StateWatchdog watchdog = new StateWatchdog();
            int lastPercent = -1;
            while (!call.finished && (call.firstValue <= 0 || call.secondValue < call.firstValue))
            {
                // The product is computed as a long before dividing. With firstValue 2000 and
                // secondValue 500, the percentage is 25.
                int percent = call.firstValue > 0 ? Math.Clamp((int)(call.secondValue * 100L / call.firstValue), 0, 99) : 0;
                if (percent != lastPercent)
                {
                    lastPercent = percent;
                    reportProgress?.Invoke(percent);
                }
                // The watchdog is fed the progress counter on every poll.
                watchdog.CheckValue(call.secondValue);
                Thread.Sleep(200);
            }
        }
        finally
        {
            // The export handle is stopped in finally, whether the loop ended normally or the
            // watchdog threw.
            GetMainExport<NativeHandleCall>(Messages.StopExportName()).Invoke(handle);
            GC.KeepAlive(call.options);
        }
    }

    /// <summary>
    /// Opens a legacy download by time, starts it with control code 1, and polls the progress
    /// export every 200 ms. A reading of 100 ends the download, a negative value or 200 throws, and
    /// other values are reported clamped to 0..99.
    /// </summary>
    private void ExportViaHandle(int channel, DateTimeOffset from, DateTimeOffset to, string path, Action<int>? reportProgress)
    {
        NativeRecordHeader header = default;
        header.Kind = (uint)ToNativeChannel(channel);
        header.Start = TimeFields.FromDateTime(from.LocalDateTime);
        header.End = TimeFields.FromDateTime(to.LocalDateTime);
        header.Data = new byte[63];
        int handle = GetMainExport<NativeOpenRecord>(Messages.DownloadByTimeName()).Invoke((int)deviceHandle2, Path.GetFileName(path), ref header);
        if (handle < 0)
            throw BuildSdkError(Messages.ExportStartFailed());
        try
        {
            uint returned = 0;
            if (GetMainExport<NativeWait>(Messages.PlayControlName()).Invoke(handle, 1u, IntPtr.Zero, 0u, IntPtr.Zero, ref returned) == 0)
                throw BuildSdkError(Messages.ExportControlFailed());
            StateWatchdog watchdog = new StateWatchdog();
            int lastPosition = -1;
            while (true)
            {
                int position = GetMainExport<NativeIntCall>(Messages.DownloadProgressName()).Invoke(handle);
                if (position == 100)
                    return;
                if (position < 0 || position == 200)
                    throw new InvalidOperationException(Messages.ExportInterrupted());
                if (position != lastPosition)
                {
                    lastPosition = position;
                    reportProgress?.Invoke(Math.Clamp(position, 0, 99));
                }
                // The watchdog value combines the file length with the position, so growth in
                // either one counts as activity.
                watchdog.CheckValue(File.Exists(path) ? new FileInfo(path).Length + position : position);
                Thread.Sleep(200);
            }
        }
        finally
        {
            // The download handle is stopped on every exit, including after an exception.
            GetMainExport<NativeIntCall>(Messages.StopDownloadName()).Invoke(handle);
        }
    }

    private static string DecodeBytes(byte[] data)
    {
        return TextDecoder.Decode(data);
    }

    /// <summary>
    /// The window handle must be non-zero and the span must be at most 24 hours. Any previous
    /// session is closed and stopped before the new one starts. The new API streams through
    /// StartStreaming, while the legacy API plays by time into the window and then issues control
    /// code 1.
    /// </summary>
    public void StartRecording(int channel, DateTimeOffset from, DateTimeOffset to, nint window)
    {
        if (deviceHandle2 < 0 || channel < 1 || channel > Channels || to <= from || to - from > TimeSpan.FromHours(24) || window == IntPtr.Zero)
            throw new InvalidOperationException(Messages.InvalidTimeRange());

        Close();
        Stop();
        // The legacy record structure must marshal to exactly 168 bytes before it is passed to
        // native code.
        if (!useNewApi && Marshal.SizeOf<ScheduleRecord>() != 168)
            throw new InvalidOperationException(Messages.InvalidRecordLayout());

        if (useNewApi)
        {
            StartStreaming(channel, from, to, window);
        }
        else
        {
            ScheduleRecord record = ScheduleRecord.Create(
                (uint)ToNativeChannel(channel),
                TimeFields.FromDateTime(from.LocalDateTime),
                TimeFields.FromDateTime(to.LocalDateTime));
            record.Handle = window;
            uint returned = 0;
            NativeHelper.Prepare();
            nativeSessionId = GetMainExport<NativeInfoBlock>(Messages.PlayByTimeName()).Invoke((int)deviceHandle2, ref record);
            // The && short-circuits, so the control call is never made with a negative session id.
            bool started = nativeSessionId >= 0 && GetMainExport<NativeWait>(Messages.PlayControlName()).Invoke((int)nativeSessionId, 1u, IntPtr.Zero, 0u, IntPtr.Zero, ref returned) != 0;
            if (nativeSessionId < 0)
                throw BuildSdkError(Messages.PlaybackStartFailed());
            // A session that opened but would not start is stopped before the error is thrown.
            if (!started)
            {
                Stop();
                throw BuildSdkError(Messages.PlaybackControlFailed());
            }
            if (autoReconnect)
            {
                try
                {
                    // When autoReconnect is set, sound is enabled, and an
                    // InvalidOperationException from SetSound does not abort playback.
                    SetSound(true);
                }
                catch (InvalidOperationException)
                {
                }
            }
        }
        // The session state is reset after a successful start: pause clears, speed returns to 1,
        // and the time range, channel and window are recorded.
        lastAliveAt = from;
        endTime = to;
        hasPendingChannels = false;
        playbackSpeed = 1d;
        pendingChannelCount = channel;
        alarmHandle = window;
        lastChannelIndex = -1;
    }

    /// <summary>
    /// Creates the FrameGrabber for the window before the native call, fills the request with the
    /// time range, dataSource/dataSink, a 1024-byte payload and a Status of 5000, and starts it
    /// through InvokeWithSession. A zero session id disposes and clears filter before throwing
    /// BuildRecordingError.
    /// </summary>
    private void StartStreaming(int channel, DateTimeOffset from, DateTimeOffset to, nint window)
    {
        ChannelQueryCall call = new ChannelQueryCall();
        call.owner = this;
        call.channelIndex = channel;
        filter = new FrameGrabber(decoderDirectory, window, false);
        CounterState state = default;
        state.Input = TimeFields.FromDateTime(from.LocalDateTime);
        state.Output = TimeFields.FromDateTime(to.LocalDateTime);
        state.InputPointer = IntPtr.Zero;
        state.Mode = dataSource;
        state.Flags = dataSink;
        state.Payload = new byte[1024];
        state.Status = 5000;
        call.bufferA = state;
        call.bufferB = new CounterBuffer { Bytes = new byte[1024] };
        nativeSessionId = InvokeWithSession(call.Invoke4);
        if (nativeSessionId == 0)
        {
            filter.Dispose();
            filter = null;
            throw BuildRecordingError(call.channelIndex, from, to);
        }
    }

    /// <summary>
    /// On the new API the native pause is applied first, and then filter.SetHoldOpen. If the filter
    /// call throws, the opposite native pause is sent to undo the first step before rethrowing.
    /// hasPendingChannels records the paused state only after success.
    /// </summary>
    public void SetPaused(bool paused)
    {
        EnsureActive();
        if (useNewApi)
        {
            if (GetMainExport<NativeClose>(Messages.PauseName()).Invoke(nativeSessionId, paused ? 1 : 0) == 0)
                throw BuildSdkError(paused ? Messages.PauseFailed() : Messages.ResumeFailed());
            try
            {
                filter?.SetHoldOpen(paused);
            }
            catch
            {
                GetMainExport<NativeClose>(Messages.PauseName()).Invoke(nativeSessionId, !paused ? 1 : 0);
                throw;
            }
        }
        else
        {
            // The legacy API uses control code 3 to pause and 4 to resume.
            ControlOrThrow(paused ? 3u : 4u, paused ? Messages.PauseFailed() : Messages.ResumeFailed());
        }
        hasPendingChannels = paused;
    }

    /// <summary>
    /// The legacy API uses control code 5. playbackSpeed doubles with each call and is capped at 8,
    /// so successive calls give 2, 4, 8, 8.
    /// </summary>
    public void FastForward()
    {
        EnsureActive();
        if (useNewApi)
        {
            if (GetMainExport<NativeHandleCall>(Messages.FastForwardName()).Invoke(nativeSessionId) == 0)
                throw BuildSdkError(Messages.FastForwardFailed());
            filter?.Start();
        }
        else
        {
            ControlOrThrow(5u, Messages.FastForwardFailed());
        }
        playbackSpeed = Math.Min(8d, playbackSpeed * 2d);
    }
}
