/*
 * Reads a recorder's channel list, channel names, per-camera info, encoder capabilities and device
 * status through native exports, and writes channel encoder settings back. BuildChannelList is the
 * main entry point. It picks either a native-struct query path or an XML and record path, fills
 * flag and name caches on a DeviceItemFactory, and then has the factory build one ChannelInfo per
 * channel. cacheLock guards channelTimestamps and detectionCache; BuildChannelPageJson and
 * HasDetection read them, and ClearDetectionCache resets them. Native buffers are allocated with
 * AllocHGlobal, zero-filled, given size headers and released in finally blocks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using CaltaRio.Core;
using Resources;
using c;
using ChannelInfo = D.ChannelInfo;
using RecordEntry = D.RecordEntry;
using JsonNodeParser = d.JsonNodeParser;

namespace DeviceControl
{
    public sealed partial class DeviceSession : IPlaybackSource, IDisposable
    {
        /// <summary>
        /// Win32 entry points that restrict and extend the set of directories searched when native
        /// libraries are loaded into the process.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "SetDefaultDllDirectories")]
        private static extern bool SetDefaultDllDirectories(uint flags);

        [DllImport("kernel32.dll", EntryPoint = "AddDllDirectory", CharSet = CharSet.Unicode)]
        private static extern nint AddDllDirectory(string newDirectory);

        /// <summary>
        /// User-facing error text for a channel rename the recorder does not take. The stable code
        /// before the separator lets callers match the error without parsing the rest of the text.
        /// </summary>
        internal const string ChannelNameNotTakenMessage = "SDK_CHANNEL_NAME_NOT_TAKEN · Đầu ghi này không hỗ trợ đổi tên kênh từ VeldeLia; đổi tên trên trang web của đầu ghi.";

        private const string RemoteCameraNotAppliedMessage = "SDK_DAHUA_REMOTE_CAMERA_NOT_APPLIED · Đầu ghi này không hỗ trợ đổi camera từ VeldeLia (đầu ghi lưu nhưng không kết nối lại camera); đổi camera trên trang web của đầu ghi.";

        /// <summary>
        /// Upper bound of 536,870,912 bytes (512 × 1024 × 1024), kept as a long.
        /// </summary>
        public const long MaxStreamBytes = 512L * 1024 * 1024;

        private const string VendorKey = "dahua-logic-devices";

        /// <summary>
        /// Time of the last detection query plus its per-channel flags; null means nothing is
        /// cached. Guarded by cacheLock and reused by HasDetection while younger than
        /// DetectionCacheLifetime.
        /// </summary>
        private (DateTime At, Dictionary<int, bool> States)? detectionCache;

        private const int RetryCount = 4;
        private const int ProtocolFlagsMask = 32;
        private const uint ReadCommandCode = 1062u;
        private const uint WriteCommandCode = 1063u;
        private const int BufferSizeLimit = 131072;
        private const int ChannelNameLength = 20;
        private const int MaxNameBytes = 64;
        private const int HeaderSize = 956;
        private const int FrameByteLength = 244748;
        private const uint DeviceCommandId = 6012u;
        private const int ConnectAttempts = 4;
        private const string ChannelNameKey = "VeldeLiaChannelName";
        private const string VideoEffectKey = "VeldeLiaVideoEffect";
        private const string CameraLightKey = "veldeLiaCameraLight";
        private const string DdnsKey = "VeldeLiaDdns";
        private const uint GetChannelInfoCmd = 1010u;
        private const uint SetChannelInfoCmd = 1011u;
        private const int ApiTimeoutMs = 1900;
        private const int ChannelRecordSize = 188;
        private const uint GetDeviceInfoCmd = 1008u;
        private const uint SetDeviceInfoCmd = 1009u;
        private const int StreamBufferSize = 2620;
        private const int EncodeStreamSlots = 8;
        private const int MaxPresets = 64;
        private const int RecordingTableSize = 456;
        private const int ChannelStructLength = 36;
        private const int RequestTimeoutMs = 12000;
        private const int ModeNone = 0;
        private const int ModeEnabled = 1;
        private const int ConfigBlockSize = 492;
        private bool? cachedSupport;
        /// <summary>
        /// Source of request ids for QueryChannelMap. Interlocked.Increment keeps ids unique even
        /// when several batches are built at once, so each response can be matched back to its
        /// channel.
        /// </summary>
        private int nextCallId;
        private const int ChannelInfoSize = 4220;
        private const int PollIntervalMs = 100;
        private const int ConnectTimeoutMs = 5000;
        private const int ReadBufferSize = 12072;
        private ProgressNotifier progressCallback;
        private (string, string, string, string)[] cameraDetails;
        private TimerCallbackHandler heartbeatState;
        private Timer heartbeatTimer;
        private DateTime lastActivityUtc;
        private (int, string, string)[] cardList;
        private ConfigSource channelSettings;
        private Task pendingLoad;
        private DateTime lastRecordingSync;
        private TimeSpan? cacheLifetime;
        private const uint ErrorStatusFlag = 2147483672u;
        private const int RecordingDeviceType = 6164;
        private const uint LoginRoleCode = 23u;
        private const string RecordingDaysKey = "recording-days";
        private const int PresetCount = 4;
        private const int ShotCount = 8;
        private const int ZoneCount = 100;
        private const int TourCount = 6;
        private const uint MessageCode = 40u;
        private const int CommandTimeoutMs = 15000;
        private readonly bool useNewApi;
        private readonly nint sessionHandle;
        private readonly nint channelHandle;
        private readonly nint deviceHandle;
        private long exportHandle;
        private long nativeSessionId;
        private readonly NativeNotifyCallback channelNameLoader;
        private readonly NativeCompletionCallback keepAlive2;
        private readonly NativeSessionCallback configReader;
        private readonly NativeSetChannelData dataSink;
        private readonly NativeIdleCallback dataSource;
        private readonly Action<nint, int> onCompleted;
        private readonly string decoderDirectory;
        private readonly string workDirectory;
        private FrameGrabber filter;
        private VideoPlayer hardwareDecoder;
        private nint decoderModule;
        private bool isInitialized;
        private bool isStreaming;
        private int activeChannel;
        private bool audioFlag;
        private DateTimeOffset lastAliveAt;
        private DateTimeOffset endTime;
        private bool hasPendingChannels;
        private int pendingChannelCount;
        private nint alarmHandle;
        private int channelCount;
        private int analogChannelCount;
        private int digitalChannelBase;
        private int deviceTypeCode;
        private int apiLevel;
        private int notifyFlag;
        private long callCount;
        private bool autoReconnect;
        private readonly DeviceSession owner;
        private int failureCount;
        private object lastApplied;
        private int sequenceNumber;
        private bool isCanceled;
        private NativeEventCallback channelBuffer;
        private int channelCursor;
        private const int SlotEmpty = 0;
        private const int SlotBusy = 2;
        private const int SlotReady = 7;
        private const int SlotFailed = 11;
        private const int SlotPending = 1;
        private const int OneMegabyte = 1048576;
        private PendingStream pendingStream;
        private PendingStream activeStream;
        private bool isClosing;
        private Timer pollTimer;
        private volatile bool isStopping;

        /// <summary>
        /// Passes no camera map, so if the native path finds no detection flags, BuildChannelList
        /// queries camera info itself.
        /// </summary>
        public IReadOnlyList<ChannelInfo> GetChannels()
        {
            return BuildChannelList(virtualCameras: null);
        }

        /// <summary>
        /// Returns channels 1..Channels in order. The virtualCameras map, when given, is reused as
        /// the detection fallback so camera info is not fetched a second time.
        /// </summary>
        internal IReadOnlyList<ChannelInfo> BuildChannelList(IReadOnlyDictionary<int, DeviceState> virtualCameras)
        {
            var factory = new DeviceItemFactory();
            factory.Source = this;
            // A negative handle means there is no usable session, so nothing is queried.
            if (deviceHandle2 < 0L)
            {
                throw new InvalidOperationException(Messages.Dh());
            }
            // A single-channel device skips all per-channel queries and reports its one channel
            // with every flag set.
            if (Channels == 1)
            {
                return new SingleItemList<ChannelInfo>(new ChannelInfo(1, GetChannelName(1), true, true, true));
            }
            factory.FlagCache = new Dictionary<int, (bool, bool)>();
            factory.NameCache = new Dictionary<int, string>();
            if (useNewApi)
            {
                // Sizes are a 4108-byte request, a 24-byte response header and one 1032-byte
                // record per channel; for 16 channels the state buffer is 16 × 1032 = 16,512
                // bytes.
                nint request = Marshal.AllocHGlobal(4108);
                nint response = Marshal.AllocHGlobal(24);
                nint states = Marshal.AllocHGlobal(Channels * 1032);
                try
                {
                    // AllocHGlobal does not zero memory, so each buffer is cleared before the size
                    // fields are written.
                    Marshal.Copy(new byte[4108], 0, request, 4108);
                    Marshal.Copy(new byte[24], 0, response, 24);
                    Marshal.Copy(new byte[Channels * 1032], 0, states, Channels * 1032);
                    // The first int of the request and of the response holds that structure's own
                    // size.
                    Marshal.WriteInt32(request, 4108);
                    Marshal.WriteInt32(request, 4, 1);
                    Marshal.WriteInt32(response, 24);
                    // The response carries the record capacity at offset 8 and the pointer to the
                    // caller-owned state buffer at offset 16; the native call fills that buffer in
                    // place.
                    Marshal.WriteInt32(response, 8, Channels);
                    Marshal.WriteIntPtr(response, 16, states);
                    // A zero return is treated as failure and yields no records. Otherwise the
                    // count at offset 4 is clamped to 0..Channels so the loop never reads past the
                    // state buffer.
                    int count = GetMainExport<NativeSendCommand>(Messages.DI()).Invoke(deviceHandle2, 14, request, response, IntPtr.Zero, 3000) == 0
                        ? 0
                        : Math.Clamp(Marshal.ReadInt32(response, 4), 0, Channels);
                    for (int i = 0; i < count; i++)
                    {
                        // Records store a zero-based channel index, while the rest of this class
                        // uses one-based numbers.
                        int channel = Marshal.ReadInt32(states, i * 1032) + 1;
                        int state = Marshal.ReadInt32(states, i * 1032 + 4);
                        if (channel >= 1 && channel <= Channels)
                        {
                            // State 2 counts as detected. States 1–3 and 5 count as supported, so
                            // for example state 4 yields (false, false) and state 3 yields (false,
                            // true).
                            factory.FlagCache[channel] = (state == 2, state is >= 1 and <= 3 or 5);
                        }
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(request);
                    Marshal.FreeHGlobal(response);
                    Marshal.FreeHGlobal(states);
                }
                // If the native query returned nothing usable, detection flags come from camera
                // info instead.
                if (factory.FlagCache.Count == 0)
                {
                    FillDetectionStates(factory.FlagCache, virtualCameras ?? GetCameraInfos(null));
                }
                // Names are fetched separately from flags and overwrite any earlier entry for the
                // same channel.
                foreach (var (channel, name) in GetChannelNames(null))
                {
                    factory.NameCache[channel] = name;
                }
            }
            else
            {
                // Parallel.Invoke blocks until both the document load and the device-record load
                // finish, so both results are complete before they are read.
                var loader = new DocumentLoader();
                loader.Factory = factory;
                loader.Document = new XDocument();
                loader.Devices = null;
                Parallel.Invoke(loader.LoadDocument, loader.LoadDevices);
                foreach (XElement element in loader.Document.Descendants().Where(DelegateCache.Instance.IsPrimaryTag))
                {
                    // Elements whose channel child is missing, non-numeric or outside 1..Channels
                    // are skipped.
                    if (int.TryParse(element.Elements().FirstOrDefault(DelegateCache.Instance.IsSecondaryTag)?.Value, out int channel) && channel >= 1 && channel <= Channels)
                    {
                        bool detected = element.Descendants().Any(DelegateCache.Instance.IsTagWithValue);
                        // Supported is true whenever detected is true, and otherwise depends on
                        // whether any descendant has a non-empty value.
                        bool supported = detected || element.Descendants().Any(DelegateCache.Instance.IsNonEmptyTagValue);
                        loader.Factory.FlagCache[channel] = (detected, supported);
                    }
                }
                // When device records exist, every channel first gets the default name, so
                // channels without a record still end up with one; records outside 1..Channels are
                // ignored.
                if (loader.Devices != null && loader.Devices.Count > 0)
                {
                    for (int channel = 1; channel <= Channels; channel++)
                    {
                        loader.Factory.NameCache[channel] = Messages.U();
                    }
                    foreach (RecordEntry entry in loader.Devices)
                    {
                        if (entry.Slot >= 1 && entry.Slot <= Channels)
                        {
                            loader.Factory.NameCache[entry.Slot] = entry.Name;
                        }
                    }
                }
                else
                {
                    // Second source for names; an empty result falls through to fetching names one
                    // channel at a time.
                    Dictionary<int, string> names = LoadChannelNamesFromXml();
                    if (names != null && names.Count > 0)
                    {
                        for (int channel = 1; channel <= Channels; channel++)
                        {
                            // Channels missing from the XML result get the default name.
                            loader.Factory.NameCache[channel] = names.GetValueOrDefault(channel, Messages.U());
                        }
                    }
                    else
                    {
                        // Last fallback fetches each channel's name in parallel, at most 8 at a
                        // time, into a ConcurrentDictionary. The results are copied into the
                        // factory's plain Dictionary only after Parallel.For returns, because that
                        // Dictionary is not safe for concurrent writes.
                        var writer = new NameCacheWriter();
                        writer.Loader = loader;
                        writer.NameCache = new ConcurrentDictionary<int, string>();
                        Parallel.For(1, Channels + 1, new ParallelOptions { MaxDegreeOfParallelism = 8 }, writer.CacheName);
                        foreach (var (channel, name) in writer.NameCache)
                        {
                            writer.Loader.Factory.NameCache[channel] = name;
                        }
                    }
                }
            }
            // The factory method depends on whether any detection flags were collected by either
            // path.
            if (factory.FlagCache.Count == 0)
            {
                return Enumerable.Range(1, Channels).Select(factory.CreateDevice).ToArray();
            }
            return Enumerable.Range(1, Channels).Select(factory.CreateDeviceWithFlags).ToArray();
        }

        /// <summary>
        /// Returns whatever names were parsed. Invalid-operation and XML errors are swallowed, so a
        /// failed command gives an empty map, and a parse error partway through can leave a partial
        /// one.
        /// </summary>
        private Dictionary<int, string> LoadChannelNamesFromXml()
        {
            var names = new Dictionary<int, string>();
            try
            {
                foreach (XElement element in XDocument.Parse(SendCommandText(Messages.Di(), Messages.DJ(), null, 4000, false)).Descendants().Where(DelegateCache.Instance.IsAlternateTag))
                {
                    if (int.TryParse(element.Elements().FirstOrDefault(DelegateCache.Instance.IsSecondaryTagB)?.Value, out int channel))
                    {
                        // A child that is missing gives the default name; otherwise the value is
                        // trimmed.
                        names[channel] = element.Elements().FirstOrDefault(DelegateCache.Instance.IsDmTag)?.Value.Trim() ?? Messages.U();
                    }
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is XmlException)
            {
            }
            return names;
        }

        /// <summary>
        /// Entries whose State is 255 are skipped. The rest are marked supported and are detected
        /// only for states 2 through 4; for example, state 1 gives (false, true).
        /// </summary>
        private static void FillDetectionStates(Dictionary<int, (bool, bool)> states, IReadOnlyDictionary<int, DeviceState> cameras)
        {
            foreach (var (channel, camera) in cameras)
            {
                if (camera.State != 255)
                {
                    states[channel] = (camera.State is >= 2 and <= 4, true);
                }
            }
        }

        /// <summary>
        /// A null list means every channel. Requested numbers are filtered through IsValidChannel
        /// and de-duplicated, then ResolveRoute runs the selector's loader, which stores its result
        /// on the selector. A null result is returned as an empty map.
        /// </summary>
        internal Dictionary<int, string> GetChannelNames(IReadOnlyCollection<int> channels = null)
        {
            var selector = new ChannelSelector();
            selector.owner = this;
            selector.selectedChannels = (channels ?? Enumerable.Range(1, Channels).ToArray()).Where(selector.IsValidChannel).Distinct().ToArray();
            selector.channelNames = null;
            ResolveRoute(Messages.Dj(), new ReadOnlyArrayList<string>(new[] { Messages.DK(), Messages.Dk(), Messages.DL() }), selector.LoadChannelNames, null);
            return selector.channelNames ?? new Dictionary<int, string>();
        }

        /// <summary>
        /// Sends one JSON call per channel in a single batch and returns null unless every
        /// requested channel gets a name back.
        /// </summary>
        private Dictionary<int, string> QueryChannelMap(IReadOnlyList<int> channels)
        {
            if (channels.Count == 0)
            {
                return new Dictionary<int, string>();
            }
            var requests = new JsonArray();
            var callIds = new Dictionary<long, int>();
            foreach (int channel in channels)
            {
                // Each request carries a unique id, and the zero-based channel goes in the
                // parameters.
                int callId = Interlocked.Increment(ref nextCallId);
                callIds[callId] = channel;
                requests.Add(new JsonObject
                {
                    [Messages.aQ()] = Messages.Dl(),
                    [Messages.aR()] = new JsonObject
                    {
                        [Messages.DM()] = Messages.Dm(),
                        [Messages.DN()] = channel - 1,
                    },
                    [Messages.Dn()] = callId,
                });
            }
            // Transport or JSON failures give null so the caller can try another source.
            JsonArray responses;
            try
            {
                responses = CallMethod(Messages.DO(), requests, 5000, null, null) as JsonArray;
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is JsonException)
            {
                return null;
            }
            var names = new Dictionary<int, string>();
            // Responses are matched by id rather than by position, so reordered or missing replies
            // do not shift names onto the wrong channel.
            foreach (JsonNode response in responses ?? new JsonArray())
            {
                if (response?[Messages.Dn()] is JsonValue idValue && idValue.TryGetValue(out long responseId) && callIds.TryGetValue(responseId, out int channel))
                {
                    JsonNode table = response[Messages.aR()]?[Messages.Dk()];
                    // The table may come back as an array or as a single object; for an array only
                    // its first entry is used.
                    JsonNode entry = table is JsonArray array ? array.FirstOrDefault() : table;
                    if (entry?[Messages.Do()] is JsonValue nameValue && nameValue.TryGetValue(out string name))
                    {
                        names[channel] = name;
                    }
                }
            }
            // All-or-nothing result: asking for 4 channels and getting 3 names returns null.
            if (names.Count != channels.Count)
            {
                return null;
            }
            return names;
        }

        /// <summary>
        /// Re-reads the expected channels' names every 500 ms and returns true on the first read
        /// where all of them match. Returns false once more than 6 seconds have passed since the
        /// start, and each read's own duration counts toward that limit.
        /// </summary>
        internal bool WaitForChannelNames(IReadOnlyDictionary<int, string> expected)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            while (true)
            {
                var matcher = new ValueMatcher();
                matcher.Values = GetChannelNames(expected.Keys.ToArray());
                if (expected.All(matcher.MatchesValue))
                {
                    return true;
                }
                if (stopwatch.Elapsed > TimeSpan.FromSeconds(6))
                {
                    return false;
                }
                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// One 396-byte buffer is reused for every channel. It is re-zeroed and its size and
        /// zero-based channel fields are rewritten before each call, so output from the previous
        /// channel cannot leak into the next. Channels outside 1..Channels and channels whose call
        /// fails are left out of the result.
        /// </summary>
        internal Dictionary<int, DeviceState> GetCameraInfos(IReadOnlyCollection<int> channels = null)
        {
            NativeStringScope buffer = default;
            var infos = new Dictionary<int, DeviceState>();
            buffer.Pointer = Marshal.AllocHGlobal(396);
            try
            {
                foreach (int channel in channels ?? Enumerable.Range(1, Channels).ToArray())
                {
                    if (channel >= 1 && channel <= Channels)
                    {
                        Marshal.Copy(new byte[396], 0, buffer.Pointer, 396);
                        Marshal.WriteInt32(buffer.Pointer, 0, 396);
                        Marshal.WriteInt32(buffer.Pointer, 4, channel - 1);
                        int returned = 0;
                        if (GetMainExport<NativeReadBuffer>(Messages.DP()).Invoke(deviceHandle2, 58, buffer.Pointer, 396, ref returned, 3000) != 0)
                        {
                            // Two ints are read at offsets 8 and 12, then strings from a 128-byte
                            // field at offset 80 and a 48-byte field at offset 336.
                            infos[channel] = new DeviceState(Marshal.ReadInt32(buffer.Pointer, 8), Marshal.ReadInt32(buffer.Pointer, 12), ReadNativeString(80, 128, ref buffer), ReadNativeString(336, 48, ref buffer));
                        }
                    }
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buffer.Pointer);
            }
            return infos;
        }

        /// <summary>
        /// Clears both caches under one lock, so no reader can see one cache cleared and the other
        /// not.
        /// </summary>
        private void ClearDetectionCache()
        {
            lock (cacheLock)
            {
                channelTimestamps.Clear();
                detectionCache = null;
            }
        }

        /// <summary>
        /// Uses the cached channel JSON if it is younger than NameCacheLifetime, otherwise fetches
        /// it. The table part is passed to the native query as a UTF-8 string, and the filled
        /// stream capabilities are serialized back to JSON.
        /// </summary>
        private string BuildChannelPageJson(int channel, bool secondary)
        {
            string cached;
            lock (cacheLock)
            {
                cached = channelTimestamps.TryGetValue(channel, out var entry) && DateTime.UtcNow - entry.Item1 < NameCacheLifetime ? entry.Item2 : null;
            }
            using JsonDocument document = JsonDocument.Parse(cached ?? GetChannelValue(Messages.Dp(), channel, false));
            JsonElement table = document.RootElement.GetProperty(Messages.aR()).GetProperty(Messages.Dk());
            nint json = Marshal.StringToCoTaskMemUTF8(table.GetRawText());
            nint request = Marshal.AllocHGlobal(24);
            // The response holds a 4-byte size, then 8 stream slots of 25,624 bytes each. That
            // puts the main and secondary counts at offsets 4 + 8 × 25,624 = 204,996 and 205,000,
            // for 205,008 bytes in total.
            nint response = Marshal.AllocHGlobal(205008);
            try
            {
                var checker = new FlagChecker();
                Marshal.Copy(new byte[24], 0, request, 24);
                Marshal.Copy(new byte[205008], 0, response, 205008);
                Marshal.WriteInt32(request, 24);
                Marshal.WriteInt32(request, 4, channel - 1);
                Marshal.WriteInt32(request, 8, secondary ? 1 : 0);
                Marshal.WriteIntPtr(request, 16, json);
                Marshal.WriteInt32(response, 205008);
                for (int i = 0; i < 8; i++)
                {
                    // Each slot's first int is its own size, written before the call.
                    Marshal.WriteInt32(response, 4 + i * 25624, 25624);
                }
                if (GetMainExport<NativeQueryConfig>(Messages.DQ()).Invoke(deviceHandle2, 2, request, response, 4000) == 0)
                {
                    throw BuildSdkError(Messages.Dq());
                }
                // A count below 1 for the requested stream type means no capabilities were
                // returned, and an exception is thrown.
                if (Marshal.ReadInt32(response, 204996 + (secondary ? 4 : 0)) < 1)
                {
                    throw new InvalidOperationException(Messages.Cr());
                }
                // Main stream reads slot 0 and secondary reads slot 3.
                nint stream = response + 4 + (secondary ? 3 : 0) * 25624;
                checker.Flags = Marshal.ReadInt32(stream, 264);
                string[] codecs = { Messages.DR(), Messages.Dr(), Messages.DS(), Messages.Ds(), Messages.DT(), Messages.Dt(), Messages.DU(), Messages.Du(), Messages.DV(), Messages.Dv() };
                // FlagChecker filters the codec list against the flag word read at offset 264, so
                // the order of the codecs array decides which flag each codec is tested against.
                string[] supported = codecs.Where(checker.HasFlag).ToArray();
                var formats = new List<object>();
                // Resolutions come from one of two layouts. With a per-codec list, each codec has
                // a 256-byte block of 64 four-byte entries at 812 and its count at 4912 + 4 ×
                // index; otherwise one shared list sits at 268 with its count at 780. The count is
                // clamped to 0..64 so reads stay inside one block.
                bool perCodec = Marshal.ReadInt32(stream, 4908) != 0;
                foreach (string codec in supported)
                {
                    int codecIndex = Array.IndexOf(codecs, codec);
                    int count = Math.Clamp(Marshal.ReadInt32(stream, perCodec ? 4912 + 4 * codecIndex : 780), 0, 64);
                    for (int i = 0; i < count; i++)
                    {
                        // Each entry packs a 16-bit width and a 16-bit height; for codec index 2
                        // and entry 3 in the per-codec layout, the offset is 812 + 512 + 12 =
                        // 1336.
                        int offset = perCodec ? 812 + codecIndex * 256 + i * 4 : 268 + i * 4;
                        ushort width = (ushort)Marshal.ReadInt16(stream, offset);
                        ushort height = (ushort)Marshal.ReadInt16(stream, offset + 2);
                        int fps = Marshal.ReadInt32(stream, 808);
                        // A zero frame rate at offset 808 falls back to a per-entry value at 524 +
                        // 4 × i, but only in the shared layout.
                        if (fps == 0 && !perCodec)
                        {
                            fps = Marshal.ReadInt32(stream, 524 + i * 4);
                        }
                        // Entries with zero width or height are dropped.
                        if (width > 0 && height > 0)
                        {
                            formats.Add(new VideoFormat<string, ushort, ushort, int>(codec, width, height, fps));
                        }
                    }
                }
                return JsonSerializer.Serialize(new EncoderCapabilities<string[], List<object>, int, int, bool>(
                    supported,
                    formats,
                    Marshal.ReadInt32(stream, 788),
                    Marshal.ReadInt32(stream, 784),
                    Marshal.ReadInt32(stream, 260) > 0 || HasDetection(channel)));
            }
            finally
            {
                Marshal.FreeHGlobal(request);
                Marshal.FreeHGlobal(response);
                Marshal.FreeCoTaskMem(json);
            }
        }

        /// <summary>
        /// Returns false on single-channel devices and for channels absent from the state map. The
        /// lock is released during the query, so concurrent callers with an expired cache may each
        /// run it.
        /// </summary>
        private bool HasDetection(int channel)
        {
            if (Channels <= 1)
            {
                return false;
            }
            lock (cacheLock)
            {
                if (detectionCache is { } cached && DateTime.UtcNow - cached.At < DetectionCacheLifetime)
                {
                    return cached.States.GetValueOrDefault(channel);
                }
            }
            try
            {
                Dictionary<int, bool> states = InvokeWithSession<Dictionary<int, bool>>(GetChannelStates);
                lock (cacheLock)
                {
                    detectionCache = (DateTime.UtcNow, states);
                }
                return states.GetValueOrDefault(channel);
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        /// <summary>
        /// The buffer starts with its size and a mode of 4 (extended) or 1 at offset 4. After the
        /// call, eleven ints are read back, including those two header fields as returned; the
        /// ninth is reinterpreted as float bits.
        /// </summary>
        public string GetDeviceStatusJson(bool extended)
        {
            nint buffer = Marshal.AllocHGlobal(48);
            try
            {
                Marshal.Copy(new byte[48], 0, buffer, 48);
                Marshal.WriteInt32(buffer, 48);
                Marshal.WriteInt32(buffer, 4, extended ? 4 : 1);
                if (GetMainExport<NativeSendExtended>(Messages.DW()).Invoke(deviceHandle2, 1100, 0, buffer, 48, 4000, IntPtr.Zero) == 0)
                {
                    throw BuildSdkError(Messages.Dw());
                }
                return JsonSerializer.Serialize(new RecordingSettings<int, int, int, int, int, int, int, int, float, int, int>(
                    Marshal.ReadInt32(buffer),
                    Marshal.ReadInt32(buffer, 4),
                    Marshal.ReadInt32(buffer, 8),
                    Marshal.ReadInt32(buffer, 12),
                    Marshal.ReadInt32(buffer, 16),
                    Marshal.ReadInt32(buffer, 20),
                    Marshal.ReadInt32(buffer, 24),
                    Marshal.ReadInt32(buffer, 28),
                    BitConverter.Int32BitsToSingle(Marshal.ReadInt32(buffer, 32)),
                    Marshal.ReadInt32(buffer, 36),
                    Marshal.ReadInt32(buffer, 40)));
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>
        /// Tries the multi-channel setter first and returns if it succeeds. Otherwise it sends the
        /// JSON, with a suffix appended, as UTF-8 bytes through the native setter, using the
        /// zero-based channel.
        /// </summary>
        private void ApplyChannelConfig(int channel, bool secondary, JsonElement config)
        {
            if (TrySetMultiChannel(Messages.DX(), channel - 1, JsonNodeParser.FromElement(config)))
            {
                return;
            }
            string json = JsonNodeParser.FromElement(config).ToJsonString(SerializerDefaults.Options);
            byte[] payload = Encoding.UTF8.GetBytes(json + Messages.Dx());
            int error = 0;
            int restart = 0;
            if (GetMainExport<NativeSetConfig>(Messages.DY()).Invoke(deviceHandle2, Messages.DX(), channel - 1, payload, payload.Length, ref error, ref restart, 5000) == 0)
            {
                // The native error code is appended to the exception message.
                throw BuildSdkError(Messages.Dy() + error.ToString());
            }
            // A non-zero restart output is recorded by atomically setting notifyFlag to 1.
            if (restart != 0)
            {
                Interlocked.Exchange(ref notifyFlag, 1);
            }
        }
    }
}
