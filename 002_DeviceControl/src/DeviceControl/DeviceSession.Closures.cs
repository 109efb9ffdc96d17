using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Xml.Linq;
using CaltaRio.Core;
using Messages = Resources.Messages;

namespace DeviceControl;

/// <summary>
/// The small state holders the session's native calls and LINQ queries close over: scope structs
/// for native blocks, per-call state of exports, playback and PTZ commands, and the selectors of
/// DelegateCache.
/// </summary>
public sealed partial class DeviceSession : IPlaybackSource, IDisposable
{
    private struct NativeStringScope
    {
        public nint Pointer;
    }

    private struct VolumeScope
    {
        public XElement Element;
    }

    private struct Utf8FieldScope
    {
        public nint Buffer;
    }

    private struct Utf8WriteScope
    {
        public nint Handle;
    }

    private struct ModuleScope
    {
        public nint Module;
    }

    private struct ThreadScope
    {
        public nint Thread;
    }

    /// <summary>A device write and what confirms it: the slots written, the checks per slot and the slots the checks read.</summary>
    private struct SyncScope
    {
        public DeviceSession Owner;
        public IReadOnlyList<int> Ids;
        public IReadOnlyList<(int Slot, Func<DeviceState, bool> Check)> Pairs;
        public int[] Items;
    }

    /// <summary>The JSON-RPC object instance a pair of calls shares.</summary>
    private struct RpcObject
    {
        public long Value;
    }

    /// <summary>The device's idea of a data type in a playback callback (stream data, position, end).</summary>
    private enum RequestKind
    {
        Data,
        Position,
        End,
    }

    /// <summary>
    /// The 416-byte login block of the legacy SDK: host, port, user and password as fixed ANSI
    /// fields, the connect timeout and reserved space.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ConnectionConfig
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
        public byte[] Host;
        public int Port;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public byte[] User;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public byte[] Password;
        public int Timeout;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 152)]
        public byte[] Reserved;

        public static ConnectionConfig FromOptions(ConnectionSettings settings) => new()
        {
            Host = Field(settings.SdkHost, 128),
            Port = settings.SdkPort,
            User = Field(settings.Username, 64),
            Password = Field(settings.Password, 64),
            Timeout = ConnectTimeoutMs,
            Reserved = new byte[152],
        };

        private static byte[] Field(string text, int size)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text ?? string.Empty);
            if (bytes.Length >= size) throw new InvalidOperationException(Messages.cG());
            byte[] field = new byte[size];
            bytes.CopyTo(field, 0);
            return field;
        }
    }

    /// <summary>A date as the record query block holds it: year, month, day, hour, minute, second.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct DateParts
    {
        public ushort Year;
        public byte Month;
        public byte Day;
        public byte Hour;
        public byte Minute;
        public byte Second;
        public byte Reserved;
    }

    /// <summary>The legacy playback-by-time request (168 bytes): channel, start, end and the window to draw into.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ScheduleRecord
    {
        public uint Size;
        public uint Channel;
        public TimeFields Start;
        public TimeFields End;
        public nint Handle;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 104)]
        public byte[] Reserved;

        public static ScheduleRecord Create(uint channel, TimeFields start, TimeFields end) => new()
        {
            Size = 168,
            Channel = channel,
            Start = start,
            End = end,
            Reserved = new byte[104],
        };
    }

    /// <summary>The users, groups and right names of a device, by id.</summary>
    private sealed class AccessDirectory
    {
        public List<GroupMember> Users = new();
        public List<GroupRecord> Groups = new();
        public List<RightEntry> Rights = new();

        internal string GroupNameById(int id) => Groups.FirstOrDefault(group => group.Id == id)?.Name ?? Messages.U();

        internal JsonNode RightNameById(int index) => index >= 0 && index < Rights.Count ? JsonValue.Create(Rights[index].Name) : null;
    }

    private sealed record GroupMember(int Id, string Name, int GroupId, string Password, IReadOnlyList<string> Rights);

    private sealed record GroupRecord(int Id, string Name, IReadOnlyList<string> Rights);

    private sealed record RightEntry(string Name);

    /// <summary>Names of the device's users by position.</summary>
    private sealed class NameResolver2
    {
        public IReadOnlyList<GroupMember> Users;

        internal string ReadName(int index) => index >= 0 && index < Users.Count ? Users[index].Name.Trim() : string.Empty;
    }

    /// <summary>Channel name lookup across the name routes (ResolveRoute kinds DK, Dk, DL).</summary>
    private sealed class ChannelSelector
    {
        public DeviceSession owner;
        public int[] selectedChannels;
        public Dictionary<int, string> channelNames;

        internal bool IsValidChannel(int channel) => channel >= 1 && channel <= owner.Channels;

        internal bool LoadChannelNames(string kind)
        {
            if (selectedChannels.Length == 0)
            {
                channelNames = new Dictionary<int, string>();
                return true;
            }
            if (kind == Messages.DK())
            {
                channelNames = owner.QueryChannelMap(selectedChannels);
                return channelNames != null;
            }
            if (kind == Messages.Dk())
            {
                if (owner.ReadConfigNode(Messages.Dm()) is not JsonArray table) return false;
                channelNames = selectedChannels.Where(channel => channel <= table.Count && table[channel - 1]?[Messages.Do()] is JsonValue)
                    .ToDictionary(channel => channel, channel => table[channel - 1]![Messages.Do()]!.ToString());
                return channelNames.Count == selectedChannels.Length;
            }
            channelNames = selectedChannels.ToDictionary(channel => channel, owner.GetChannelName);
            return true;
        }
    }

    /// <summary>Goes to a PTZ preset on the legacy SDK (ResolveRoute kinds: the device command, else the web page).</summary>
    private sealed class ProbeCommand
    {
        private const uint GotoPreset = 39u;

        public DeviceSession owner;
        public int slot;
        public int channel;
        public InvalidOperationException lastError;

        internal bool Execute(string kind)
        {
            try
            {
                if (kind == Messages.PresetRouteCommand())
                {
                    if (owner.SendPresetCommand(slot, GotoPreset, channel) != 0) return true;
                    lastError = owner.BuildSdkError(Messages.PresetCommandFailed());
                    return false;
                }
                owner.SendCommandText(Messages.@do(), owner.FormatChannelKey(slot) + Messages.PresetsXmlSuffix() + "/" + channel.ToString(CultureInfo.InvariantCulture) + Messages.PresetGotoSuffix(), null, 4000, false);
                return true;
            }
            catch (InvalidOperationException error)
            {
                lastError = error;
                return false;
            }
        }
    }

    /// <summary>An export by time on the new API: the position callback fills total and done.</summary>
    private sealed class DeviceQueryCall
    {
        public DeviceSession owner;
        public int channelIndex;
        public int flags;
        public uint firstValue;
        public uint secondValue;
        public volatile bool finished;
        public NativeIdleCallback options;
        public TimeFields bufferA;
        public TimeFields bufferB;
        public string name;

        /// <summary>A done value of uint.MaxValue marks the end of the export.</summary>
        internal void OnRequest(long handle, uint total, uint done, nint user)
        {
            if (done == uint.MaxValue)
            {
                finished = true;
                return;
            }
            firstValue = total;
            secondValue = done;
        }

        internal long Execute()
        {
            nint path = Marshal.StringToHGlobalAnsi(name);
            try
            {
                return owner.GetMainExport<NativeCopyFrame>(Messages.ExportByTimeName())(owner.deviceHandle2, channelIndex - 1, ref bufferA, ref bufferB, path, options, IntPtr.Zero);
            }
            finally
            {
                Marshal.FreeHGlobal(path);
            }
        }
    }

    /// <summary>Playback by time on the new API, with the session's data and position callbacks.</summary>
    private sealed class ChannelQueryCall
    {
        public DeviceSession owner;
        public int channelIndex;
        public CounterState bufferA;
        public CounterBuffer bufferB;

        internal long Invoke4() => owner.GetMainExport<DeviceCounterRead>(Messages.Qx())(owner.deviceHandle2, channelIndex - 1, ref bufferA, ref bufferB);
    }

    /// <summary>Fails a transfer whose progress value stops moving for longer than the stall limit.</summary>
    private sealed class StateWatchdog
    {
        private static readonly TimeSpan StallLimit = TimeSpan.FromSeconds(30);
        private long last = long.MinValue;
        private DateTime changed = DateTime.UtcNow;

        internal void CheckValue(long value)
        {
            if (value != last)
            {
                last = value;
                changed = DateTime.UtcNow;
                return;
            }
            if (DateTime.UtcNow - changed > StallLimit) throw new InvalidOperationException(Messages.ExportInterrupted());
        }
    }

    /// <summary>What the web interface's text is in: UTF-8, else the Latin-1 bytes as they are.</summary>
    private static class TextDecoder
    {
        internal static string Decode(byte[] data)
        {
            int end = Array.IndexOf(data, (byte)0);
            var span = data.AsSpan(0, end >= 0 ? end : data.Length);
            try
            {
                return new UTF8Encoding(false, true).GetString(span).Trim();
            }
            catch (DecoderFallbackException)
            {
                return Encoding.Latin1.GetString(span).Trim();
            }
        }
    }

    /// <summary>Errors that mean the device has no such page or list (the "not found" family), as opposed to a failure.</summary>
    private static class ExceptionFilter
    {
        internal static bool IsNotFound(InvalidOperationException error)
            => error.Message.StartsWith(Messages.qK(), StringComparison.Ordinal) || error.Message.StartsWith(Messages.Qv(), StringComparison.Ordinal);
    }

    private static class SerializerDefaults
    {
        internal static readonly System.Text.Json.JsonSerializerOptions Options = global::App.Devices.CameraConfig.JsonOptions;
    }

    private sealed partial class ChannelIndex
    {
        public Dictionary<int, DeviceState> DeviceStates;
    }

    private sealed partial class ConcurrentCounter
    {
        /// <summary>Each search answer holds one or more 492-byte device records.</summary>
        internal void A(long handle, nint data, int length, nint user)
        {
            for (int offset = 0; data != IntPtr.Zero && offset + ConfigBlockSize <= length; offset += ConfigBlockSize)
            {
                if (ReadAdapterInfo(data + offset) is { } item) Entries[item.Address] = item;
            }
        }
    }

    private sealed partial class CacheKeyClosure
    {
        internal void A(long handle, nint data, int length, nint user)
        {
            ConcurrentDictionary<string, global::D.SlotListItem> cache = Parent.Caches[Key];
            for (int offset = 0; data != IntPtr.Zero && offset + ConfigBlockSize <= length; offset += ConfigBlockSize)
            {
                if (ReadAdapterInfo(data + offset) is { } item) cache[item.Address] = item;
            }
        }
    }

    private sealed partial class DelegateCache
    {
        internal static Func<ConcurrentDictionary<string, global::D.SlotListItem>, int> DictionarySelector01;

        internal static Func<XElement, bool> ElementFilter;

        internal int ReturnZero(long session) => 0;

        internal int FormatKeyLabel(KeyValuePair<int, string> entry) => entry.Key;

        internal int FormatKeyLabel(KeyValuePair<int, global::D.RecordEntry> entry) => entry.Key;

        /// <summary>A slot whose camera runs (state 2 with a name).</summary>
        internal bool FormatKeyLabel(KeyValuePair<int, DeviceState> entry) => entry.Value.Running != null;

        internal string FormatKeyValueLine(KeyValuePair<int, string> entry) => entry.Value.Trim();

        internal string FormatKeyValueLine(KeyValuePair<int, DeviceState> entry) => entry.Value.Running;

        internal int GetNumber(global::D.ChannelInfo channel) => channel.Number;

        internal string GetName(global::D.ChannelInfo channel) => channel.Name;

        internal bool IsStateKnown(global::D.ChannelInfo channel) => channel.StateKnown;

        internal int GetNumberAlt(global::D.ChannelInfo channel) => channel.Number;

        internal bool IsOnline(global::D.ChannelInfo channel) => channel.Online;

        internal int GetFrom(global::D.RecordRange range) => range.From;

        internal int GetTo(global::D.RecordRange range) => range.To;

        internal IEnumerable<int> GetFromToPair(global::D.RecordRange range) => [range.From, range.To];

        internal int GetCheckItem((int Slot, Func<DeviceState, bool> Check) pair) => pair.Slot;

        internal JsonNode GetCheckItem((bool, JsonNode) check) => check.Item1 ? check.Item2 : null;

        internal DateTime GetTime(global::D.EventRecord record) => record.Time;

        internal bool HasCjkCharacter(global::D.EventRecord record) => (record.Type + record.Text).Any(character => character is >= '\u2E80' and <= '\u9FFF' or >= '\uF900' and <= '\uFAFF');

        /// <summary>An IPv4 address as a number, so addresses sort as 10.0.0.2 before 10.0.0.10.</summary>
        internal long GetNormalizedHAddress(global::D.SlotListItem item)
            => IPAddress.TryParse(item.Address, out IPAddress address) && address.GetAddressBytes() is { Length: 4 } b ? (long)b[0] << 24 | (long)b[1] << 16 | (long)b[2] << 8 | b[3] : long.MaxValue;

        internal bool HasSpanValue((DateTime, DateTime)? span) => span.HasValue;

        internal (DateTime Start, DateTime End) GetSpanValue((DateTime, DateTime)? span) => span.GetValueOrDefault();

        internal string GetStringOrDefault(JsonNode node) => node is JsonValue value && value.TryGetValue(out string text) ? text.Trim() : string.Empty;

        internal bool HasLength(string text) => text.Length > 0;

        internal bool IsOtherProtocol(global::D.RecordEntry entry) => Devices.ChannelConfigs.ParseChannelId(entry.Protocol) > 0;

        internal string FormatIntText(int value) => value.ToString(CultureInfo.InvariantCulture);

        internal bool HasIntKey(JsonObject item) => item[Messages.ke()] is JsonValue value && value.TryGetValue(out int _);

        internal int NextIndexValue(JsonObject item) => (int)item[Messages.ke()]! + 1;

        internal int FirstAOfGroup(IGrouping<int, JsonObject> group) => group.Key;

        /// <summary>A slot counts as connected when its first entry is enabled and names an address.</summary>
        internal bool FirstTripleOfGroup(IGrouping<int, JsonObject> group)
        {
            JsonObject first = group.First();
            return first[Messages.RemoteEnable()] is JsonValue enabled && enabled.TryGetValue(out bool on) && on
                && first[Messages.RemoteAddress()]?.ToString() is { Length: > 0 };
        }

        internal bool IsEwOrQoTag(XElement element) => element.Name.LocalName == Messages.Ew() || element.Name.LocalName == Messages.Qo();

        internal bool IsQuestionMark(char character) => character == '?';

        internal int GetDictionaryCount(ConcurrentDictionary<string, global::D.SlotListItem> cache) => cache.Count;

        internal bool IsQlTag(XElement element) => element.Name.LocalName == Messages.ql();

        internal bool IsDmTag(XElement element) => element.Name.LocalName == Messages.Dm();

        internal bool IsPrimaryTag(XElement element) => element.Name.LocalName == Messages.DetectionChannelTag();

        internal bool IsSecondaryTag(XElement element) => element.Name.LocalName == Messages.Dn();

        internal bool IsTagWithValue(XElement element) => element.Name.LocalName == Messages.DetectionStateTag() && element.Value.Trim() == Messages.en();

        internal bool IsNonEmptyTagValue(XElement element) => element.Name.LocalName == Messages.DetectionStateTag() && element.Value.Trim().Length > 0;

        internal bool IsAlternateTag(XElement element) => element.Name.LocalName == Messages.ChannelNameTag();

        internal bool IsSecondaryTagB(XElement element) => element.Name.LocalName == Messages.Dn();
    }

    private static string FindElementValue(XElement element, string path)
    {
        var holder = new XmlElementHolder { Element = element };
        return FindElementValue(path, ref holder);
    }
}
