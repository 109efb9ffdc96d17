using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

using Messages = Resources.Messages;
using b;

namespace DeviceControl;

public sealed partial class DeviceSession : IPlaybackSource, IDisposable
{
    private sealed partial class ChannelIndex
    {
        internal SlotSummary Resolve(SlotSummary item)
        {
            DeviceState state = DeviceStates.GetValueOrDefault(item.Channel);
            // Only a device in state 2 supplies fallback details. In any other state the item is
            // returned unchanged.
            if (state.State != 2)
            {
                return item;
            }

            // Values already on the item take precedence; the device state only fills in blanks.
            // The lookup below uses the resolved model, which may come from the device.
            string model = item.Model.Length > 0 ? item.Model : SanitizeText(state.Model);
            SlotSummary result = item.A();
            result.Model = model;
            result.Serial = item.Serial.Length > 0 ? item.Serial : SanitizeText(state.Serial);
            // The manufacturer is kept only when the item had its own model. Otherwise it is
            // looked up from the resolved model, with a different lookup for one protocol.
            result.Manufacturer = item.Model.Length > 0
                ? item.Manufacturer
                : item.Protocol == Messages.Bk()
                    ? global::App.Devices.ProtocolCatalog.MakerOrRecorderMaker(model)
                    : global::App.Devices.ProtocolCatalog.MakerOf(model);
            return result;
        }
    }

    private sealed class ControlInvoker
    {
        public NativeOpenChannel ControlCallback;
        public DeviceSession Owner;
        public bool RaiseOnFailure;
        public NativeRelease NotifyCallback;
        public NativeFlush DisposeCallback;

        internal void Acquire(nint buffer)
        {
            if (ControlCallback(Owner.deviceHandle2, 2, buffer) == 0)
            {
                throw Owner.BuildSdkError(Messages.qg());
            }
        }

        internal void Release(nint buffer)
        {
            if (ControlCallback(Owner.deviceHandle2, 7, buffer) == 0)
            {
                throw Owner.BuildSdkError(Messages.qH());
            }
        }

        internal void Unlock(nint buffer)
        {
            // Unlock failure is only raised when RaiseOnFailure is set; otherwise it is ignored.
            // Acquire and Release always throw on failure.
            if (ControlCallback(Owner.deviceHandle2, 11, buffer) == 0 && RaiseOnFailure)
            {
                throw Owner.BuildSdkError(Messages.qh());
            }
        }

        /// <summary>
        /// This runs on the native callback thread. Any exception is swallowed so it never unwinds
        /// into native code. Empty or null buffers are ignored.
        /// </summary>
        internal void Dispatch(long session, nint data, uint length, byte kind, nint user)
        {
            if (length == 0u || data == IntPtr.Zero)
            {
                return;
            }

            try
            {
                if (kind == 0)
                {
                    // Kind 0 data is forwarded only while the session is running, so late
                    // callbacks after stop are dropped.
                    if (Owner.isRunning)
                    {
                        NotifyCallback(session, data, length);
                    }
                }
                else if (kind == 1)
                {
                    DisposeCallback(data, length);
                }
            }
            catch (Exception)
            {
            }
        }
    }

    private sealed class DeviceQuery
    {
        public string PrimaryResponse;
        public DeviceSession Owner;
        public InvalidOperationException PrimaryError;
        public string SecondaryResponse;
        public string ParsedValue;

        internal void FetchPrimary()
        {
            try
            {
                PrimaryResponse = Owner.SendCommandText(Messages.Di(), Messages.dz(), null, 4000, false);
            }
            catch (InvalidOperationException ex)
            {
                // Only the primary query records its error. Secondary and parsed failures just
                // leave their fields null.
                PrimaryError = ex;
            }
        }

        internal void FetchSecondary()
        {
            try
            {
                SecondaryResponse = Owner.SendCommandText(Messages.Di(), Messages.EA(), null, 4000, false);
            }
            catch (InvalidOperationException)
            {
            }
        }

        internal void FetchParsed()
        {
            try
            {
                // Returns the value of the first matching descendant, or null when none matches.
                // Invalid XML is treated like a failed query.
                ParsedValue = XDocument
                    .Parse(Owner.SendCommandText(Messages.Di(), Messages.qI(), null, 4000, false))
                    .Descendants()
                    .FirstOrDefault(DelegateCache.Instance.IsQlTag)?.Value;
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is XmlException)
            {
            }
        }
    }

    private sealed class CacheExpiry
    {
        public DeviceSession Owner;
        public int Slot;
        public bool Force;

        internal StreamResult ContinueLoad(Task task)
        {
            return Owner.OpenStream(Slot, Force);
        }

        internal void ExpireEntries(object state)
        {
            lock (Owner.decoderLock)
            {
                PendingStream pending = Owner.pendingStream;
                // A pending request expires after DefaultTimeout. An active stream that this
                // session owns uses readTimeout instead. Both checks run under decoderLock so they
                // cannot race with OpenStream or release.
                if (pending != null && DateTime.UtcNow - pending.Asked > DefaultTimeout)
                {
                    ReleaseStream(ref Owner.pendingStream);
                }

                PendingStream active = Owner.activeStream;
                if (active != null &&
                    DateTime.UtcNow - active.Asked > (active.Own ? Owner.readTimeout : DefaultTimeout))
                {
                    ReleaseStream(ref Owner.activeStream);
                }
            }
        }
    }

    private sealed class JsonEntryMapper
    {
        public DeviceSession Owner;
        public (string, JsonNode)[] Entries;
        public JsonNode[] Results;
        public Func<(string, JsonNode), JsonNode> ReadCallback;

        internal bool ApplyFilter(string mode)
        {
            if (mode == Messages.DK())
            {
                (bool, JsonNode)[] checks = Owner.QueryChannelMap(Entries);
                // A null map means the batch check failed, and the caller gets false instead of
                // partial results.
                if (checks == null)
                {
                    return false;
                }

                Results = checks.Select(DelegateCache.Instance.GetCheckItem).ToArray();
                return true;
            }

            // The read delegate is created once and cached, so repeated calls reuse it.
            Results = Entries.Select(ReadCallback ??= ReadEntry).ToArray();
            return true;
        }

        internal JsonNode ReadEntry((string, JsonNode) read)
        {
            try
            {
                // Arguments are deep-cloned so the same node can be sent again without being
                // reparented. A failed call yields null for that entry and does not abort the
                // batch.
                return Owner.CallMethod(read.Item1, read.Item2?.DeepClone(), 5000, null, null);
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }
    }

    private sealed class EventSubscription
    {
        public FrameGrabber Handle;
        public long Token;
        public DeviceSession Owner;

        internal void OnNotify(long session, int kind, nint data, int length, int reserved, nint user)
        {
            // Only kind 0 notifications carry frame data for the grabber.
            if (kind == 0)
            {
                Handle.A(data, length);
            }
        }

        internal byte[] ReadBuffer()
        {
            return Handle.CaptureJpeg(Owner.workDirectory);
        }

        internal void Unsubscribe()
        {
            Owner.GetMainExport<NativeHandleCall>(Messages.jo())(Token);
        }
    }

    private sealed class DeviceRefusalMonitor
    {
        public VideoPlayer Player;
        public int Index;
        public DeviceSession Owner;

        internal void OnStatusChanged(int port, uint status, nint data, uint length, nint user)
        {
            // Only statuses 1 and 2 are forwarded to the player; all others are ignored.
            if (status is 1u or 2u)
            {
                Player.A(status, data, length);
            }
        }

        internal void Reset()
        {
            Owner.GetMainExport<NativeStopSearch>(Messages.jP())(Index);
        }

        internal bool IsRefused()
        {
            return Player.HardwareRefused;
        }
    }

    private sealed class JsonRecordBuilder
    {
        public int Channel3;
        public DeviceSession Owner;

        internal JsonNode BuildRecord(long handle)
        {
            var state = new RpcObject { Value = handle };
            var record = new JsonObject();
            var arguments = new JsonObject();
            arguments[Messages.DN()] = Channel3;
            // Both calls share one state value passed by ref, so the second call sees any update
            // the first made. A missing response leaves that field null.
            record[Messages.df()] = Owner.InvokeRpc(Messages.qi(), arguments, ref state)?[Messages.df()]?.DeepClone();
            record[Messages.KG()] = Owner.InvokeRpc(Messages.qJ(), null, ref state)?[Messages.qj()]?.DeepClone();
            return record;
        }
    }

    private sealed class JsonItemLocator
    {
        public JsonArray Items;

        internal (bool, JsonNode) FindItem(long channel, int index)
        {
            var matcher = new ChannelMatcher { TargetChannel = channel };
            // The item is chosen by channel match first. Failing that, the positional item is used
            // only when it carries no channel number of its own. The index must be within Items.
            JsonNode item = Items.FirstOrDefault(matcher.Matches)
                ?? (!ReadLongValue(Items[index]).HasValue ? Items[index] : null);
            var flag = item?[Messages.aY()] as JsonValue;
            // The entry counts as enabled only when the flag is a real JSON boolean true; missing
            // or non-boolean values mean disabled.
            bool enabled = flag != null && flag.TryGetValue(out bool value) && value;
            return (enabled, enabled ? item[Messages.aR()] : null);
        }
    }

    private sealed class ChannelMatcher
    {
        public long TargetChannel;

        internal bool Matches(JsonNode node)
        {
            return ReadLongValue(node) == TargetChannel;
        }
    }

    private sealed class NativeRecordReader
    {
        public nint BufferPointer;

        internal NativeLogEntry<byte, uint, uint, int, int, byte> ReadRecord(int index)
        {
            // Each record is 12 bytes after a 4-byte header; index 2 starts at 4 + 2*12 = 28. The
            // caller must keep index within the count the buffer holds, since nothing here checks
            // bounds.
            int offset = 4 + index * 12;
            // Tuple order does not follow byte order: byte 9 comes first, then the two 32-bit
            // words at offsets 0 and 4, then the low and high nibbles of byte 8, then byte 11.
            // Byte 10 is never read.
            return new NativeLogEntry<byte, uint, uint, int, int, byte>(
                Marshal.ReadByte(BufferPointer, offset + 9),
                (uint)Marshal.ReadInt32(BufferPointer, offset),
                (uint)Marshal.ReadInt32(BufferPointer, offset + 4),
                Marshal.ReadByte(BufferPointer, offset + 8) & 15,
                Marshal.ReadByte(BufferPointer, offset + 8) >> 4,
                Marshal.ReadByte(BufferPointer, offset + 11));
        }
    }

    private sealed class ResultStore
    {
        public ConcurrentDictionary<string, string> Results;
        public DeviceSession Owner;

        internal void StoreResult(LabelRequest request)
        {
            try
            {
                // Each failure except running out of memory is swallowed, so one bad label leaves
                // its key absent and does not stop the others.
                Results[request.Key] = Owner.GetChannelValue(request.Resource, request.Channel, request.Capabilities);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
            }
        }
    }

    private sealed class ValueMatcher
    {
        public Dictionary<int, string> Values;

        internal bool MatchesValue(KeyValuePair<int, string> entry)
        {
            // Comparison ignores surrounding whitespace on both sides. A key missing from Values
            // compares as null and does not match.
            return Values.GetValueOrDefault(entry.Key)?.Trim() == entry.Value.Trim();
        }
    }

    private sealed class ResponseReader
    {
        public string Xml;
        public int Index;
        public DeviceSession Owner;
        public ChannelSpec Descriptor;
        public InvalidOperationException Error;

        internal bool TryRead(string kind)
        {
            if (kind == Messages.ER())
            {
                Xml = new XElement(
                    Messages.eR(),
                    new XElement(Messages.Dn(), Index),
                    new XElement(Messages.DM(), Owner.GetChannelName(Index))).ToString(SaveOptions.DisableFormatting);
                return true;
            }

            try
            {
                Xml = Owner.SendCommandText(Messages.Di(), ResolveTemplate(Descriptor, Index), null, 4000, false);
                return true;
            }
            catch (InvalidOperationException ex) when (ex.Message.StartsWith(Messages.qK(), StringComparison.Ordinal))
            {
                Error = ex;
                return false;
            }
        }
    }

    private sealed class StatusQuery
    {
        public string Xml;
        public DeviceSession Owner;
        public ChannelSpec Descriptor;
        public int Index;
        public InvalidOperationException Error;

        internal bool TryQuery(string kind)
        {
            if (kind == Messages.Eq())
            {
                try
                {
                    Xml = Owner.SendCommandText(Messages.Di(), ResolveTemplate(Descriptor, Index), null, 4000, false);
                    return true;
                }
                catch (InvalidOperationException ex) when (ex.Message.StartsWith(Messages.qK(), StringComparison.Ordinal))
                {
                    Error = ex;
                    return false;
                }
            }

            uint first = 0u;
            uint second = 0u;
            uint third = 0u;
            uint fourth = 0u;
            // A zero return means the native query failed. Only the first three values are
            // emitted; fourth is read but not used.
            if (Owner.GetMainExport<NativeGetStreamStats>(Messages.ES())(
                    (int)Owner.deviceHandle2,
                    Owner.ToNativeChannel(Index),
                    ref first,
                    ref second,
                    ref third,
                    ref fourth) == 0)
            {
                return false;
            }

            Xml = new XElement(
                Messages.eS(),
                CreateVolumeElement(Messages.Et(), first),
                CreateVolumeElement(Messages.EU(), second),
                CreateVolumeElement(Messages.Eu(), third)).ToString(SaveOptions.DisableFormatting);
            return true;
        }
    }

    private sealed class LocalNameMatcher
    {
        public string LocalName;

        internal bool MatchesName(XElement element)
        {
            return element.Name.LocalName == LocalName;
        }
    }

    private sealed class NameResolver
    {
        public string Prefix;
        public string PrimaryName;
        public string FallbackName;
        public DeviceSession Owner;
        public string Sentinel;

        internal string Qualify(string name)
        {
            // The suffix is appended only for prefixes starting with the given marker.
            if (!Prefix.StartsWith(Messages.Eg(), StringComparison.Ordinal))
            {
                return name;
            }

            return name + Messages.EG();
        }

        internal string SelectName(string kind)
        {
            return kind == Messages.eI() ? PrimaryName : FallbackName;
        }

        internal bool TryInvoke(string kind)
        {
            try
            {
                Owner.SendCommandText(Messages.Di(), Qualify(SelectName(kind)), null, 4000, false);
                return true;
            }
            catch (InvalidOperationException ex) when (ex.Message.StartsWith(Messages.qK(), StringComparison.Ordinal) || kind == Sentinel)
            {
                return false;
            }
        }
    }

    private sealed class SerialQuery
    {
        public string Response;
        public DeviceSession Owner;
        public bool UseSuffix;
        public InvalidOperationException Error;
        public int Index;
        public ChannelSpec Descriptor;
        public string Value;

        internal string Query(string path)
        {
            try
            {
                Response = Owner.SendCommandText(Messages.Di(), string.Concat(path, UseSuffix ? Messages.EG() : Messages.U()), null, 4000, false);
            }
            catch (InvalidOperationException ex)
            {
                // Only the first error is kept, so later attempts do not mask the original cause.
                Error ??= ex;
                return null;
            }

            // A response without the expected marker counts as no result, and the path is not
            // cached.
            if (!Response.Contains(Messages.qk(), StringComparison.Ordinal))
            {
                return null;
            }

            // The successful path is remembered per channel under the cache lock, so later lookups
            // can reuse it.
            lock (Owner.channelNameCache)
            {
                Owner.channelNameCache[(Messages.Ed(), Index)] = path;
            }

            return Owner.TransformXmlForChannel(Response, Index, UseSuffix);
        }

        internal bool TryLoad(string kind)
        {
            string result;
            if (kind == Messages.eh())
            {
                result = Query(ResolveTemplate(Descriptor, Index));
            }
            else if (kind == Messages.ER())
            {
                byte[] block = Owner.ReadDeviceInfoBlock(Index);
                // A null info block gives a null result. With the suffix, the serializer ignores
                // the block contents.
                result = block != null
                    ? Owner.TransformXmlForChannel(UseSuffix ? ConfigSerializer.EmptyDescription() : ConfigSerializer.DescriptionFromBlock(block, Index), Index, UseSuffix)
                    : null;
            }
            else
            {
                result = Query(DescribeChannel(Messages.Ed(), Index));
            }

            Value = result;
            // True only when some source produced a value; the caller can then stop trying further
            // kinds.
            return Value != null;
        }
    }

    private sealed class DeviceDescriptionReader
    {
        public string Xml;
        public DeviceSession Owner;
        public ChannelSpec Descriptor;
        public int Index;
        public InvalidOperationException Error;

        internal bool TryDescribe(string kind)
        {
            if (kind == Messages.Eq())
            {
                try
                {
                    Xml = Owner.SendCommandText(Messages.Di(), ResolveTemplate(Descriptor, Index), null, 4000, false);
                    return true;
                }
                catch (InvalidOperationException ex) when (ex.Message.StartsWith(Messages.qK(), StringComparison.Ordinal))
                {
                    Error = ex;
                    return false;
                }
            }

            // The buffer is zeroed before the call so that fields the device leaves unwritten read
            // as zero rather than leftover heap memory.
            nint buffer = Marshal.AllocHGlobal(1900);
            try
            {
                Marshal.Copy(new byte[1900], 0, buffer, 1900);
                uint returned = 0u;
                // A zero return from the native call means failure. Xml is then left unset and the
                // caller tries the next kind.
                if (Owner.GetMainExport<DeviceIoctl>(Messages.dD())((int)Owner.deviceHandle2, 1010u, 0, buffer, 1900, ref returned) == 0)
                {
                    return false;
                }

                // The mode byte is clamped to 0..9 so the entry pointer below stays inside the
                // 1900-byte buffer: 4 + 9*188 + 188 = 1884, which fits.
                int mode = Math.Clamp((int)Marshal.ReadByte(buffer, 1), 0, 9);
                // Entries are 188 bytes each and start after a 4-byte header, so mode 3 selects
                // the entry at offset 4 + 3*188 = 568.
                var entry = new Utf8FieldScope { Buffer = buffer + 4 + mode * 188 };
                Xml = new XElement(
                    Messages.es(),
                    new XElement(
                        Messages.qL(),
                        new XElement(Messages.Ew(), Marshal.ReadByte(buffer, 0) == 1 ? Messages.en() : Messages.Ex()),
                        new XElement(Messages.ql(), mode < ModeNames.Length ? ModeNames[mode] : Messages.KL()),
                        new XElement(Messages.qM(), new XElement(Messages.qm(), ReadUtf8Field(112, 64, ref entry))),
                        new XElement(Messages.qN(), ((ushort)Marshal.ReadInt16(entry.Buffer, 176)).ToString()),
                        new XElement(Messages.qn(), ReadUtf8Field(48, 64, ref entry)),
                        new XElement(Messages.ar(), ReadUtf8Field(0, 32, ref entry)),
                        new XElement(Messages.aS(), ReadUtf8Field(32, 16, ref entry)))).ToString(SaveOptions.DisableFormatting);
                return true;
            }
            finally
            {
                // The buffer is zeroed again before it is freed, on both the success and the
                // failure path.
                Marshal.Copy(new byte[1900], 0, buffer, 1900);
                Marshal.FreeHGlobal(buffer);
            }
        }
    }

    private sealed class LocalNameFilter
    {
        public string LocalName;

        internal bool MatchesName(XElement element)
        {
            return element.Name.LocalName == LocalName;
        }
    }

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int NativeSendCommand(long session, int command, nint input, nint output, nint extra, int size);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int NativeSendExtended(long session, int command, int channel, nint buffer, int size, int flags, nint user);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int NativeReadBuffer(long session, int command, nint buffer, int size, ref int returned, int timeout);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate long NativeQueryLong(long session, int command, nint buffer, int size);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int NativeGetInfo(int device, ref NativeDeviceInfo info, NativeCompletionCallback callback, nint user);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate long NativeCopyFrame(long session, int channel, ref TimeFields start, ref TimeFields end, nint buffer, NativeIdleCallback mode, nint user);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int NativeSetMode(int device, NativeSessionCallback mode, nint user);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int NativeGetStatus(int device, uint command, uint channel, ref uint status);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int NativeEnumerate(long session, ref TimeFields first, ref TimeFields second, ref TimeFields third);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int NativeGetRecord(int device, ref TimeFields time);

    [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Ansi)]
    private delegate int NativeOpenDevice(int device, string address);

    private struct CounterState
    {
        internal TimeFields Input;
        internal TimeFields Output;
        internal nint InputPointer;
        internal NativeIdleCallback Mode;
        internal nint OutputPointer;
        internal NativeSetChannelData Flags;
        internal nint Context;
        internal int Reserved;
        internal int Status;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1024)]
        internal byte[] Payload;
    }

    private struct NativeSnapshotHeader
    {
        internal uint Version;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        internal byte[] Signature;
        internal uint Size;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        internal byte[] Digest;
    }

    private struct NativeDeviceInfo
    {
        internal int Id2;
        internal uint Kind;
        internal uint Revision;
        internal nint Handle;
        internal uint Capacity;
        internal uint Count;
        internal byte Mode;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        internal byte[] Name2;
        internal byte Channel2;
        internal byte Region;
        internal byte Tier;
        internal uint Address;
        internal byte Parity;
        internal byte Sequence;
        internal byte Reserved;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 213)]
        internal byte[] Extra;
    }

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int NativeControl(int device, uint command, int channel, nint input, nint output);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate void NativeEventCallback(long session, nint data, uint length, byte kind, nint user);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int NativeRelease(long session, nint data, uint length);

    private struct NativeStatusBlock
    {
        public int Code;
        public int Detail;
        public uint Flags;
        public int Length;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 60)]
        public byte[] Message;
    }

    private struct NativeCounter
    {
        public uint Value;
        public int Total;
    }

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int NativeWriteOption(long session, int option, int value);

    /// <summary>
    /// Auto layout is only valid because this holder is never marshalled to native code.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct NativeHandleHolder
    {
        public nint Handle;
    }

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int NativeTransfer(long session, int command, int channel, nint buffer, int size, ref int returned, int timeout);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int NativeAttach(long session, NativeNotifyCallback callback, nint user, int flags);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate long DeviceCounterRead(long session, int channel, ref CounterState state, ref CounterBuffer buffer);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int NativeInfoBlock(int device, ref ScheduleRecord record);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int NativeWait(int device, uint command, nint input, uint inputSize, nint output, ref uint returned);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int NativeClose(long session, int channel);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate uint NativeGetLastError(int device);

    [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Ansi)]
    private delegate int NativeFindDevice(long session, string name, int flags);

    private struct NativeBlockHeader
    {
        internal uint Size;
        internal uint Offset;
        internal uint Count;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        internal byte[] Padding;
    }

    private struct NativeRecordHeader
    {
        internal uint Kind;
        internal TimeFields Start;
        internal TimeFields End;
        internal byte Flag;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 63)]
        internal byte[] Data;
    }

    private struct CounterBuffer
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1024)]
        internal byte[] Bytes;
    }

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int NativeOpenChannel(long session, int command, nint buffer);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate long NativeRegisterHandler(long session, NativeEventCallback callback, nint user);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int NativeFlush(nint buffer, uint length);

    private struct NativeSizeInfo
    {
        public uint Width;
        public int Height;
        public int Depth;
        public int Stride;
    }

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int NativeReset(int device, int mode);

    private static class JsonDelegates
    {
        public static Func<JsonNode, string> NameSelector;
        public static Func<char, bool> IsSeparator;
        public static Func<string, string> TrimValue;
        public static Func<JsonObject, int> CountProperties;
        public static Func<char, bool> IsLetter;
        public static Func<char, bool> IsWhitespace;
        public static Func<char, char> ToUpperChar;
    }

    [StructLayout(LayoutKind.Auto)]
    private struct NativePointerHolder
    {
        public nint Pointer;
    }

    private struct NativeSessionState
    {
        public uint Generation;
        public nint Context;
        public int Timeout;
        public int Retries;
        public TimeFields Primary;
        public TimeFields Secondary;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
        public int[] Table;
        public int Limit;
        public byte Mode;
        public byte Level;
        public byte Priority;
        public byte Channel6;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
        public int[] Slots;
        public int Offset;
        public NativeMessageCallback Option;
        public int Version;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 512)]
        public byte[] Buffer;
        public int Index;
        public int Total;
    }

    [StructLayout(LayoutKind.Auto)]
    private struct NativePointerWrapper
    {
        public nint Pointer;
    }

    [StructLayout(LayoutKind.Auto)]
    private struct NativeByteArrayHolder
    {
        public byte[] Bytes;
    }

    [StructLayout(LayoutKind.Auto)]
    private struct NativeBytes
    {
        public byte[] Data;
    }

    [StructLayout(LayoutKind.Auto)]
    private struct XmlElementHolder
    {
        public XElement Element;
    }
}
