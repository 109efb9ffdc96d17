/*
 * Discovers devices on the local network through a native SDK loaded from a runtime directory,
 * then logs in to or activates one of them. The constructor checks each library listed in a JSON
 * manifest against its SHA-256 hash before loading it, and binds the main library; GetExport
 * resolves that library's exports on every call. Native callbacks fill three concurrent maps
 * (devices, search replies and network replies) while managed loops on the calling thread poll
 * them. Discovery, login and activation each call EnsureInitialized before the native work and
 * Shutdown in a finally block, so callbacks are registered and torn down once per operation.
 * Discovery also runs a second task in parallel and merges its SdkDeviceInfo results, skipping
 * devices already known by MAC or IP.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text;
using CaltaRio.Core;
using Resources;
using DiscoveredDevice = DeviceControl.Failure.DiscoveredDevice;
using DeviceListBuilder = DeviceControl.Failure.DeviceListBuilder;
using SdkDeviceInfo = DeviceControl.StorageLayout.Q.SdkDeviceInfo;
using SearchScheduler = DeviceControl.StorageLayout.SearchScheduler;
using ChannelRegistry = DeviceControl.StorageLayout.ChannelRegistry;
using DeviceComparer = DeviceControl.DiskInfo.DeviceComparer;

namespace DeviceControl;

/// <summary>
/// Manages Hikvision SDK discovery and SADP activation through the native
/// SDK libraries, which are verified against a manifest before loading.
/// </summary>
public sealed class NativeDeviceScanner : IDisposable
{
    /// <summary>
    /// Number of bytes copied from each device-found message. OnDeviceFound reads every field from
    /// a buffer of this size, and DecodePayload truncates stored payloads to it, so every fixed
    /// offset read from a payload must end below it; the furthest is 894 + 32 = 926.
    /// </summary>
    private const int PayloadSize = 1016;
    /// <summary>
    /// Handle of the main SDK library. Every export looked up by GetExport comes from this handle,
    /// never from the dependency libraries loaded before it.
    /// </summary>
    private readonly nint libraryHandle;
    /// <summary>
    /// Value returned by AddDllDirectory for the runtime folder; zero means the folder could not be
    /// added, and the constructor throws in that case.
    /// </summary>
    private readonly nint dllDirectoryCookie;
    /// <summary>
    /// The three delegates are held in fields because native code keeps raw function pointers to
    /// them, and a collected delegate would leave those pointers calling freed code.
    /// </summary>
    private readonly DeviceCallback deviceCallback;
    private readonly ResultCallback networkCallback;
    private readonly ResultCallback searchCallback;
    /// <summary>
    /// Devices keyed by IPv4 text. OnDeviceFound and MergeSdkDevices write to it and the polling
    /// loops read it, so ConcurrentDictionary lets callback threads and the caller's thread run
    /// without locks.
    /// </summary>
    private readonly ConcurrentDictionary<string, DiscoveredDevice> devices =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Values from search replies, keyed by IP. WaitForSearchReply checks only whether its key is
    /// present.
    /// </summary>
    private readonly ConcurrentDictionary<string, int> searchReplies =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Strings from network replies, keyed by IP. WaitForNetworkReply checks only whether its IP
    /// has a key.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> networkReplies =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// When true, Shutdown returns without calling the native teardown export.
    /// </summary>
    private readonly bool processOwnsLifetime;
    /// <summary>
    /// Set after callback registration succeeds and cleared by Shutdown, so each operation
    /// registers the callbacks again after the previous one shut down.
    /// </summary>
    private bool initialized;

    /// <summary>
    /// Signature for OnDeviceFound. Winapi selects stdcall on 32-bit Windows and the platform
    /// default elsewhere.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate void DeviceCallback(
        nint message,
        nint context);

    /// <summary>
    /// Used only on the 32-bit path to register OnDeviceFound; a zero return is treated as failure.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int RegisterCallbackDelegate(
        DeviceCallback callback,
        int broadcast,
        nint context);

    /// <summary>
    /// Shared signature for every parameterless export the class calls. Callers treat a zero result
    /// as failure only where they check the result.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int IntCallDelegate();

    /// <summary>
    /// Ansi marshalling passes both strings as null-terminated single-byte copies.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Ansi)]
    private delegate int LoginDelegate(
        string deviceSerial,
        string password);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int SearchDelegate(ref SearchParams request);

    /// <summary>
    /// The same SearchResult is passed on every poll and updated in place.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int PollSearchResultDelegate(ref SearchResult message);

    /// <summary>
    /// Native layout of 232 bytes: a 4-byte size, one flag byte, 3 reserved bytes, two 48-byte text
    /// fields and a 128-byte extension.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NetworkConfig
    {
        /// <summary>
        /// Size is set to the marshalled size, and every array is allocated at its declared length,
        /// because ByValArray marshalling rejects an array shorter than SizeConst.
        /// </summary>
        public static NetworkConfig Create(
            string ipPrefix,
            string netmask)
        {
            return new NetworkConfig
            {
                Size = (uint)Marshal.SizeOf<NetworkConfig>(),
                Flag = 0,
                Reserved = new byte[3],
                IpPrefix = ToField(ipPrefix),
                Netmask = ToField(netmask),
                Extension = new byte[128]
            };
        }

        public uint Size;
        public byte Flag;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public byte[] Reserved;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 48)]
        public byte[] IpPrefix;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 48)]
        public byte[] Netmask;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
        public byte[] Extension;

        /// <summary>
        /// Pads the ASCII bytes with zeros up to 48. A value of exactly 48 bytes fills the field
        /// with no zero byte after it, and a longer value makes CopyTo throw ArgumentException.
        /// Non-ASCII characters become '?'.
        /// </summary>
        private static byte[] ToField(string value)
        {
            var bytes = Encoding.ASCII.GetBytes(value);
            var field = new byte[48];
            bytes.CopyTo(field, 0);
            return field;
        }
    }

    /// <summary>
    /// 276-byte layout: the size, four flag bytes, six ports, 4 padding bytes, two 48-byte address
    /// fields, seven uint counts and timings, and a 128-byte buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SearchParams
    {
        /// <summary>
        /// Only Port and the two addresses vary; the other ports, the retry counts and the timings
        /// are fixed here. checked turns a port outside 0–65535, such as 70000, into an
        /// OverflowException instead of a silent wrap.
        /// </summary>
        public static SearchParams Create(
            string searchAddress,
            string broadcastAddress,
            int port)
        {
            return new SearchParams
            {
                Size = (uint)Marshal.SizeOf<SearchParams>(),
                Mode = 0,
                Enable = 1,
                Flags = 0,
                Port = checked((ushort)port),
                SecurePort = 8443,
                HttpPort = 80,
                HttpsPort = 443,
                CommandPort = 7999,
                StreamPort = 8001,
                Padding = new byte[4],
                SearchAddress = ToField(searchAddress, 48),
                BroadcastAddress = ToField(broadcastAddress, 48),
                Retries = 1,
                Repeat = 1,
                WaitMs = 1_000,
                IntervalMs = 500,
                TimeoutMs = 5_000,
                Buffer = new byte[128]
            };
        }

        public uint Size;
        public byte Mode;
        public byte Enable;
        public byte Flags;
        public byte Reserved;
        public ushort Port;
        public ushort SecurePort;
        public ushort HttpPort;
        public ushort HttpsPort;
        public ushort CommandPort;
        public ushort StreamPort;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] Padding;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 48)]
        public byte[] SearchAddress;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 48)]
        public byte[] BroadcastAddress;
        public uint Retries;
        public uint Repeat;
        public uint Reserved1;
        public uint Reserved2;
        public uint WaitMs;
        public uint IntervalMs;
        public uint TimeoutMs;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
        public byte[] Buffer;

        /// <summary>
        /// Same zero padding as NetworkConfig.ToField, but with the length passed in. A value that
        /// exactly fills the field is accepted.
        /// </summary>
        private static byte[] ToField(string value, int length)
        {
            var bytes = Encoding.ASCII.GetBytes(value);
            var field = new byte[length];
            bytes.CopyTo(field, 0);
            return field;
        }
    }

    /// <summary>
    /// 12-byte poll result. WaitForSearchReply reads only Status and stops early when it equals 2.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SearchResult
    {
        public uint Size;
        public byte Status;
        public byte Reserved;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
        public byte[] Mac;
    }

    /// <summary>
    /// Size = 128 pins the struct to exactly 128 bytes (2 code bytes plus 126 detail bytes), which
    /// the constructor checks. ActivateDevice passes this size to the native call and hands the two
    /// code bytes to CreateError on failure.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 128)]
    private struct ActivationStatus
    {
        public byte ErrorCode;
        public byte ErrorSubCode;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 126)]
        public byte[] Detail;
    }

    /// <summary>
    /// Signature shared by OnNetworkReply and OnSearchResult.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate void ResultCallback(
        nint response,
        nint context);

    /// <summary>
    /// Used only on 64-bit. It holds three pointers, a mode byte, 7 padding bytes that align the
    /// next pointer to 8, that pointer and a 1012-byte tail: 24 + 8 + 8 + 1012 = 1052, rounded up
    /// to 1056.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SdkInitParams
    {
        public nint ProbeCallback;
        public nint DiscoveryCallback;
        public nint Reserved;
        public byte Mode;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7)]
        public byte[] Padding;
        public nint BroadcastCallback;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1012)]
        public byte[] Extra;
    }

    /// <summary>
    /// 440-byte layout: three 16-byte address fields and two 128-byte secret fields fill offsets
    /// 0–303. Ports and flags follow at 304–309, then 2 alignment bytes, Options at 312, 122
    /// padding bytes ending at 438, and 2 trailing bytes that round the size to a multiple of 4.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ActivationParams
    {
        /// <summary>
        /// Both secret fields are filled from the same Messages value, not from the caller's
        /// password, which ActivateDevice passes to the native call separately. Options stays 0,
        /// and ports above 65535 throw OverflowException.
        /// </summary>
        public static ActivationParams Create(
            string ip,
            string mask,
            string gateway,
            int sdkPort,
            int httpPort,
            bool dhcp = false)
        {
            return new ActivationParams
            {
                Ip = ToField(ip, 16),
                Mask = ToField(mask, 16),
                Gateway = ToField(gateway, 16),
                Password = ToField(Messages.kP(), 128),
                SecondaryPassword = ToField(Messages.kP(), 128),
                SdkPort = checked((ushort)sdkPort),
                Protocol = 64,
                Dhcp = dhcp ? (byte)1 : (byte)0,
                HttpPort = checked((ushort)httpPort),
                Padding = new byte[122]
            };
        }

        /// <summary>
        /// Rejects any value that leaves no room for a zero byte. A 16-byte field therefore takes
        /// at most 15 ASCII bytes, exactly the length of the longest dotted IPv4 text,
        /// 255.255.255.255.
        /// </summary>
        private static byte[] ToField(
            string value,
            int length)
        {
            var bytes = Encoding.ASCII.GetBytes(value);
            if (bytes.Length >= length)
                throw new InvalidOperationException(Messages.kp());

            var field = new byte[length];
            bytes.CopyTo(field, 0);
            return field;
        }

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] Ip;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] Mask;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] Gateway;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
        public byte[] Password;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
        public byte[] SecondaryPassword;
        public ushort SdkPort;
        public byte Protocol;
        public byte Dhcp;
        public ushort HttpPort;
        public uint Options;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 122)]
        public byte[] Padding;
    }

    /// <summary>
    /// 64-bit initialization export; it receives SdkInitParams by reference.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int InitSdkDelegate(
        ref SdkInitParams parameters);

    /// <summary>
    /// Win32 call that restricts where the process searches for DLLs it loads afterwards.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern bool SetDefaultDllDirectories(
        uint flags);

    /// <summary>
    /// Adds a folder to the process DLL search path and returns a non-zero cookie on success.
    /// </summary>
    [DllImport(
        "kernel32.dll",
        CharSet = CharSet.Unicode)]
    private static extern nint AddDllDirectory(
        string path);

    /// <summary>
    /// Native last-error export, read by CreateError after a failed call.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int GetLastErrorDelegate();

    /// <summary>
    /// Activation export: the MAC and password go as ANSI strings, the request and a response
    /// buffer go by reference, and the response size is given in bytes.
    /// </summary>
    [UnmanagedFunctionPointer(
        CallingConvention.Winapi,
        CharSet = CharSet.Ansi)]
    private delegate int ActivateDeviceDelegate(
        string macAddress,
        string password,
        ref ActivationParams request,
        ref ActivationStatus response,
        uint responseSize);

    /// <summary>
    /// Applies a NetworkConfig; WaitForNetworkReply treats a zero return as failure.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int SetNetworkDelegate(
        ref NetworkConfig parameters);

    /// <summary>
    /// Creates a client for the extracted native runtime. Native callbacks are
    /// allocated once and kept alive until disposal.
    /// </summary>
    /// <param name="runtime">Bounded native runtime directory.</param>
    /// <param name="processOwnsLifetime">
    /// Set for an exiting helper process to skip the final in-process SDK
    /// shutdown.
    /// </param>
    public NativeDeviceScanner(
        string runtime,
        bool processOwnsLifetime = false)
    {
        this.processOwnsLifetime = processOwnsLifetime;
        // Fails before any file or native work if the marshalled sizes differ from the 440 and 128
        // bytes computed for the declared fields.
        if (Marshal.SizeOf<ActivationParams>() != 440
            || Marshal.SizeOf<ActivationStatus>() != 128)
            throw new InvalidOperationException(Messages.Bx());

        // Normalizing to a full path first means the later prefix check compares two fully
        // resolved paths.
        runtime = Path.GetFullPath(runtime);
        // The manifest name depends on pointer size, so 32-bit and 64-bit processes each verify
        // their own set of libraries.
        var manifestPath = IntPtr.Size == 4
            ? Path.Combine(runtime, Messages.By())
            : Path.GetFullPath(Path.Combine(runtime, Messages.BY()));
        if (!File.Exists(manifestPath))
            throw new InvalidOperationException(Messages.BZ());

        // Each entry supplies a relative path and a hash. A missing property makes GetProperty
        // throw KeyNotFoundException, which stops construction.
        using var manifest = JsonDocument.Parse(File.ReadAllText(manifestPath));
        foreach (var entry in manifest.RootElement.GetProperty(Messages.Bz()).EnumerateArray())
        {
            var relative = entry.GetProperty(Messages.bA()).GetString()
                ?? Messages.U();
            // Resolving ".." segments before the prefix check rejects entries that point outside
            // the runtime folder, such as "..\other.dll". Appending the separator also rejects a
            // sibling folder whose name merely starts with the runtime's name.
            var path = Path.GetFullPath(Path.Combine(runtime, relative));
            if (!path.StartsWith(
                    runtime + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase)
                || !File.Exists(path))
                throw new InvalidOperationException(Messages.ba());

            // Convert.ToHexString yields uppercase hex, so the comparison ignores case. A null or
            // missing hash never matches, and construction throws.
            var hash = Convert.ToHexString(
                SHA256.HashData(File.ReadAllBytes(path)));
            if (!hash.Equals(
                    entry.GetProperty(Messages.bB()).GetString(),
                    StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(Messages.bb());
        }

        // 0x1000 (LOAD_LIBRARY_SEARCH_DEFAULT_DIRS) combined with 0x0400
        // (LOAD_LIBRARY_SEARCH_USER_DIRS) limits later loads in the whole process to the
        // application folder, System32 and folders added with AddDllDirectory. The next line adds
        // the runtime folder.
        SetDefaultDllDirectories(0x1000 | 0x0400);
        dllDirectoryCookie = AddDllDirectory(runtime);
        if (dllDirectoryCookie == IntPtr.Zero)
            throw new InvalidOperationException(Messages.bC());

        // On 64-bit this switches the process-wide current directory, which changes how every
        // relative path is resolved afterwards anywhere in the process.
        if (IntPtr.Size == 8)
            Directory.SetCurrentDirectory(runtime);

        // The dependency libraries are loaded by full path before the main one, so they are
        // already in the process when the main library loads. Their handles are not kept.
        foreach (var library in IntPtr.Size == 4
            ? new[] { Messages.bd(), Messages.bE() }
            : new[] { Messages.bc(), Messages.bD() })
            NativeLibrary.Load(Path.Combine(runtime, library));

        libraryHandle = NativeLibrary.Load(
            Path.Combine(runtime, Messages.be()));
        // The delegates are created once and reused by every EnsureInitialized, so the pointers
        // given to native code stay the same for the object's lifetime.
        deviceCallback = OnDeviceFound;
        networkCallback = OnNetworkReply;
        searchCallback = OnSearchResult;
    }

    /// <summary>
    /// Collects SADP replies for a caller-owned time budget and merges them
    /// with the devices found by the SDK search.
    /// </summary>
    public IReadOnlyList<DiscoveredDevice> DiscoverDevices(
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        // Clearing first drops results from any earlier operation. Callbacks start filling the map
        // once registration and the first export call have run.
        devices.Clear();
        EnsureInitialized();
        // The parallel scan starts on the thread pool and runs alongside the native search. Its
        // addresses are parsed with IPAddress.Parse, which throws FormatException inside the task
        // if one is malformed.
        var sdkScan = Task.Run(
            async () => await StorageLayout.Q.A(
                ChannelRegistry.A().Select(
                    channel => IPAddress.Parse(channel.Address)).ToArray(),
                timeout,
                cancellationToken),
            cancellationToken);
        try
        {
            // The export is called once directly, and a zero result aborts before any waiting. A
            // lambda calling the same export is then passed on together with the caller's timeout
            // and token.
            if (GetExport<IntCallDelegate>(Messages.bF())() == 0)
                throw CreateError(Messages.bf());

            SearchScheduler.A(
                timeout,
                () => GetExport<IntCallDelegate>(Messages.bF())(),
                cancellationToken);

            try
            {
                // GetAwaiter().GetResult() waits for the parallel scan and rethrows its exception
                // unwrapped rather than as an AggregateException, which is what lets the filter
                // below match the exception type.
                MergeSdkDevices(sdkScan.GetAwaiter().GetResult());
            }
            catch (Exception exception) when (
                exception is SocketException
                or OperationCanceledException
                && !cancellationToken.IsCancellationRequested)
            {
            }
            // The list is built from the merged map. Shutdown in the finally block runs after this
            // and also when any earlier step throws.
            return DeviceListBuilder.A(devices.Values);
        }
        finally
        {
            Shutdown();
        }
    }

    /// <summary>
    /// Adds devices from the parallel scan that the native callbacks did not report. MACs are
    /// compared after NormalizeMac, so "AA-BB-CC-DD-EE-FF" and "aa:bb:cc:dd:ee:ff" match. A device
    /// is also skipped when its IP is already a key or is not IPv4. The set of known MACs is taken
    /// once, before the loop.
    /// </summary>
    private void MergeSdkDevices(
        IReadOnlyList<SdkDeviceInfo> sdkDevices)
    {
        // An empty MAC normalizes to "". If any callback device has no MAC, every scanned device
        // without one is skipped too.
        var knownMacs = devices.Values.Select(
            device => NormalizeMac(device.MacAddress)).ToHashSet();
        foreach (var info in sdkDevices)
        {
            if (knownMacs.Contains(NormalizeMac(info.Mac))
                || devices.ContainsKey(info.Address)
                || !IPAddress.TryParse(info.Address, out var address)
                || address.AddressFamily != AddressFamily.InterNetwork)
                continue;

            // Branding here depends only on a model or serial prefix; OnDeviceFound also checks a
            // flag byte in the payload.
            var branded = info.Model.StartsWith(Messages.bG(), StringComparison.OrdinalIgnoreCase)
                || info.Serial.StartsWith(Messages.bG(), StringComparison.OrdinalIgnoreCase);
            // Uses the same model markers as OnDeviceFound, but without the disk and channel count
            // rule used there.
            var recorder = info.Model.StartsWith(Messages.bg(), StringComparison.OrdinalIgnoreCase)
                || info.Model.StartsWith(Messages.bH(), StringComparison.OrdinalIgnoreCase)
                || info.Model.StartsWith(Messages.bh(), StringComparison.OrdinalIgnoreCase)
                || new[] { Messages.bI(), Messages.bi(), Messages.bJ() }.Any(
                    marker => info.Model.Contains(marker, StringComparison.OrdinalIgnoreCase));
            // Unlike callback entries, these set no NativePayload or PasswordResetMask. HttpPort
            // and SdkPort are copied as given, without the 80 and 8000 fallbacks, and Confidence
            // uses a different Messages value.
            devices[info.Address] = new DiscoveredDevice
            {
                IpAddress = info.Address,
                Manufacturer = branded ? Messages.bK() : Messages.bj(),
                BrandId = branded ? Messages.bL() : Messages.bk(),
                Model = info.Model,
                Version = info.Firmware,
                Name = Messages.U(),
                Serial = info.Serial,
                Kind = recorder ? Messages.bM() : Messages.bl(),
                HttpPort = info.HttpPort,
                SdkPort = info.CommandPort,
                MacAddress = info.Mac,
                Address = $"{Messages.ao()}{info.Address}{Messages.P()}{info.HttpPort}",
                Source = DiscoverySource.Sadp,
                AdapterId = Messages.bk(),
                Confidence = Messages.bm(),
                ActivationState = info.Activated
                    ? DeviceActivationState.Activated
                    : DeviceActivationState.Inactive,
                SubnetMask = info.Mask,
                Gateway = info.Gateway
            };
        }
    }

    /// <summary>
    /// Logs in to a discovered device once it answers SADP, using the serial
    /// taken from its native payload when one is present.
    /// </summary>
    public void LoginDevice(
        DiscoveredDevice device,
        string password)
    {
        // Accepts 8 to 16 characters inclusive, so a 7- or 17-character password throws before any
        // native call.
        if (password.Length is < 8 or > 16)
            throw new InvalidOperationException(Messages.bN());

        // A stored payload takes priority over Serial. A payload that is not valid base64, or is
        // shorter than PayloadSize, makes DecodePayload throw.
        var payload = device.NativePayload.Length > 0 ? DecodePayload(device) : null;
        // With a payload, the serial is the 48-byte field at offset 12; without one, device.Serial
        // is used directly.
        var serial = payload is null ? device.Serial : ReadString(payload, 12, 48);
        // The 32-byte field at offset 894 is used only when a payload exists and its serial field
        // is empty. With no payload and an empty Serial, deviceId is empty and the next check
        // throws.
        var deviceId = serial.Length > 0 || payload is null
            ? serial
            : ReadString(payload, 894, 32);
        if (deviceId.Length == 0)
            throw new InvalidOperationException(Messages.bn());

        // The login export runs only inside RunWhenDeviceVisible, which initializes the SDK, waits
        // for the device and shuts down afterwards.
        RunWhenDeviceVisible(
            device,
            () =>
            {
                if (GetExport<LoginDelegate>(Messages.kQ())(deviceId, password) == 0)
                    throw CreateError(Messages.il());
            });
    }

    public void ActivateDevice(
        DiscoveredDevice device,
        string password,
        string ip,
        string mask,
        string gateway,
        bool dhcp = false)
    {
        if (string.IsNullOrWhiteSpace(password))
            throw new InvalidOperationException(Messages.bO());
        // ip, mask and gateway must all parse as IPv4; IPv6 text such as "::1" is rejected.
        if (!IPAddress.TryParse(ip, out var ipAddress)
            || ipAddress.AddressFamily != AddressFamily.InterNetwork
            || !IPAddress.TryParse(mask, out var maskAddress)
            || maskAddress.AddressFamily != AddressFamily.InterNetwork
            || !IPAddress.TryParse(gateway, out var gatewayAddress)
            || gatewayAddress.AddressFamily != AddressFamily.InterNetwork)
            throw new InvalidOperationException(Messages.bo());
        if (string.IsNullOrWhiteSpace(device.MacAddress))
            throw new InvalidOperationException(Messages.bP());

        // A device port of zero or less falls back to 8000 for SDK and 80 for HTTP. For example,
        // SdkPort 0 and HttpPort 8080 give 8000 and 8080.
        var request = ActivationParams.Create(
            ip,
            mask,
            gateway,
            device.SdkPort > 0 ? device.SdkPort : 8000,
            device.HttpPort > 0 ? device.HttpPort : 80,
            dhcp);
        // Detail must be allocated at 126 bytes for ByValArray marshalling; the native call fills
        // the struct in place.
        var status = new ActivationStatus { Detail = new byte[126] };
        RunWhenDeviceVisible(
            device,
            () =>
            {
                // The lambda captures request and status, so the status the native call writes is
                // the same one CreateError reads on failure.
                if (GetExport<ActivateDeviceDelegate>(Messages.kq())(
                        device.MacAddress,
                        password,
                        ref request,
                        ref status,
                        (uint)Marshal.SizeOf<ActivationStatus>()) == 0)
                    throw CreateError(Messages.kR(), status.ErrorCode, status.ErrorSubCode);
            });
    }

    /// <summary>
    /// Runs a device action while the SDK is initialized, after waiting for a sign that the device
    /// is present. It polls the callback map every 50 ms for up to 6 s. It then tries a network
    /// reply for up to 6 s and, only if that fails, a targeted search reply for up to 8 s, so the
    /// worst case waits about 20 s.
    /// </summary>
    private void RunWhenDeviceVisible(
        DiscoveredDevice device,
        Action action)
    {
        // Clearing means only devices reported during this wait can match.
        devices.Clear();
        EnsureInitialized();
        try
        {
            if (GetExport<IntCallDelegate>(Messages.bF())() == 0)
                throw CreateError(Messages.bf());

            var deadline = DateTime.UtcNow.AddSeconds(6);
            while (DateTime.UtcNow < deadline)
            {
                if (devices.Values.Any(found => SameDevice(found, device)))
                {
                    action();
                    return;
                }
                Thread.Sleep(50);
            }

            if (WaitForNetworkReply(device.IpAddress)
                || WaitForSearchReply(device.IpAddress, device.SdkPort > 0 ? device.SdkPort : 8000))
            {
                action();
                return;
            }

            // When no wait succeeded, the action still runs once, and its own native result
            // decides whether it throws.
            action();
        }
        finally
        {
            // Teardown comes after the action, so login or activation runs while the callbacks are
            // still registered.
            Shutdown();
        }
    }

    private static bool SameDevice(
        DiscoveredDevice first,
        DiscoveredDevice second)
    {
        return DeviceComparer.A(first, second);
    }

    private void EnsureInitialized()
    {
        // Repeated calls within one operation do nothing; Shutdown resets the flag.
        if (initialized)
            return;

        // The 32-bit path registers only OnDeviceFound, with a broadcast value of 0 and no
        // context. OnNetworkReply and OnSearchResult are given to native code only on the 64-bit
        // path.
        if (IntPtr.Size == 4)
        {
            if (GetExport<RegisterCallbackDelegate>(Messages.bp())(
                    deviceCallback,
                    0,
                    IntPtr.Zero) == 0)
                throw CreateError(Messages.bQ());
        }
        else
        {
            // GetFunctionPointerForDelegate does not keep the delegates alive by itself; the
            // fields holding them do. Mode 2 and the zeroed arrays are fixed values.
            var parameters = new SdkInitParams
            {
                ProbeCallback = Marshal.GetFunctionPointerForDelegate(deviceCallback),
                DiscoveryCallback = Marshal.GetFunctionPointerForDelegate(networkCallback),
                Reserved = IntPtr.Zero,
                Mode = 2,
                Padding = new byte[7],
                BroadcastCallback = Marshal.GetFunctionPointerForDelegate(searchCallback),
                Extra = new byte[1012]
            };
            if (GetExport<InitSdkDelegate>(Messages.bq())(ref parameters) == 0)
                throw CreateError(Messages.bQ());
        }
        // Set only after the native call succeeds, so a failed registration is attempted again by
        // the next operation.
        initialized = true;
    }

    private bool WaitForNetworkReply(
        string ip)
    {
        // Non-IPv4 input returns false at once, without any native call.
        if (!IPAddress.TryParse(ip, out var address)
            || address.AddressFamily != AddressFamily.InterNetwork)
            return false;

        // Old replies are dropped so that only a reply received after this request counts.
        networkReplies.Clear();
        var bytes = address.GetAddressBytes();
        var prefix = $"{bytes[0]}{Messages.bR()}{bytes[1]}{Messages.bR()}{bytes[2]}{Messages.br()}";
        var netmask = $"{bytes[0]}{Messages.bR()}{bytes[1]}{Messages.bR()}{bytes[2]}{Messages.bS()}";
        var config = NetworkConfig.Create(prefix, netmask);
        if (GetExport<SetNetworkDelegate>(Messages.bs())(ref config) == 0)
            throw CreateError(Messages.bT());

        // Polls every 25 ms for up to 6 s. The key must equal the ip text exactly as the callback
        // read it from the reply.
        var deadline = DateTime.UtcNow.AddSeconds(6);
        while (DateTime.UtcNow < deadline)
        {
            if (networkReplies.ContainsKey(ip))
                return true;
            Thread.Sleep(25);
        }
        // One last check catches a reply that arrived between the final poll and the deadline.
        return networkReplies.ContainsKey(ip);
    }

    private bool WaitForSearchReply(
        string ip,
        int port)
    {
        if (!IPAddress.TryParse(ip, out var address)
            || address.AddressFamily != AddressFamily.InterNetwork)
            return false;

        searchReplies.Clear();
        // The device IP is used as both the search address and the broadcast address.
        var request = SearchParams.Create(ip, ip, port);
        if (GetExport<SearchDelegate>(Messages.bt())(ref request) == 0)
            throw CreateError(Messages.bU());
        try
        {
            // Waits up to 8 s. Each pass checks the callback map first, then polls the native
            // result, stopping early when a poll returns non-zero with Status 2.
            var deadline = DateTime.UtcNow.AddSeconds(8);
            var result = new SearchResult
            {
                Size = (uint)Marshal.SizeOf<SearchResult>(),
                Mac = new byte[6]
            };
            while (DateTime.UtcNow < deadline)
            {
                if (searchReplies.ContainsKey(ip))
                    return true;
                if (GetExport<PollSearchResultDelegate>(Messages.bu())(ref result) != 0
                    && result.Status == 2)
                    break;
                Thread.Sleep(25);
            }
            // After an early break, the result still depends only on whether a reply callback for
            // this ip arrived.
            return searchReplies.ContainsKey(ip);
        }
        finally
        {
            // Runs whether the loop returned, broke or threw, so every search started above is
            // followed by this call. Its result is ignored.
            GetExport<IntCallDelegate>(Messages.bV())();
        }
    }

    private void Shutdown()
    {
        // Skipped when nothing was initialized, or when processOwnsLifetime was set at
        // construction.
        if (!initialized || processOwnsLifetime)
            return;

        try
        {
            GetExport<IntCallDelegate>(Messages.bv())();
        }
        finally
        {
            // The flag is cleared even if the teardown export throws, so the next operation runs
            // registration again.
            initialized = false;
            GC.KeepAlive(deviceCallback);
        }
    }

    /// <summary>
    /// Turns one native device record into a DiscoveredDevice keyed by its IPv4 text, or removes
    /// that key when the record marks removal.
    /// </summary>
    private void OnDeviceFound(
        nint message,
        nint context)
    {
        try
        {
            // All 1016 bytes are copied at once, so every later read works on managed memory. The
            // native pointer must cover at least that many readable bytes.
            var buffer = new byte[PayloadSize];
            Marshal.Copy(message, buffer, 0, buffer.Length);
            // Records without a parseable IPv4 address at offset 80 are ignored.
            var address = ReadString(buffer, 80, 16);
            if (!IPAddress.TryParse(address, out var result)
                || result.AddressFamily != AddressFamily.InterNetwork)
                return;

            // A value of 3 in the int at offset 272 removes the device instead of adding it, so a
            // later record for the same IP can drop an earlier one.
            if (BitConverter.ToInt32(buffer, 272) == 3)
            {
                devices.TryRemove(address, out _);
                return;
            }

            var serial = ReadString(buffer, 12, 48);
            // The model is the 64-byte field at 605 when that field is non-empty, otherwise the
            // 24-byte field at 276.
            var extendedModel = ReadString(buffer, 605, 64);
            var model = extendedModel.Length > 0
                ? extendedModel
                : ReadString(buffer, 276, 24);
            var vendor = ReadString(buffer, 797, 32);
            // A flag byte of 1 at offset 487, or the same prefix check used in MergeSdkDevices,
            // marks the device as branded.
            var branded = buffer[487] == 1
                || model.StartsWith(Messages.bG(), StringComparison.OrdinalIgnoreCase)
                || serial.StartsWith(Messages.bG(), StringComparison.OrdinalIgnoreCase);
            // oem needs an unbranded device whose vendor text is non-empty and does not contain
            // the value used as the fallback manufacturer; that vendor text then becomes the
            // manufacturer.
            var oem = !branded
                && vendor.Length > 0
                && !vendor.Contains(Messages.bj(), StringComparison.OrdinalIgnoreCase);
            // Precedence is branded first, then oem with its vendor text, then the fallback;
            // brandId follows the same three-way choice.
            var manufacturer = branded
                ? Messages.bK()
                : oem ? vendor : Messages.bj();
            var brandId = branded
                ? Messages.bL()
                : oem ? Messages.bW() : Messages.bk();
            // BitConverter reads in the machine's byte order, which is little-endian on x86 and
            // x64.
            var sdkPort = BitConverter.ToInt32(buffer, 116);
            var httpPort = BitConverter.ToUInt16(buffer, 436);
            var channelCount = BitConverter.ToUInt32(buffer, 120);
            var diskCount = BitConverter.ToUInt32(buffer, 124);
            // Besides the model markers, a record with at least one disk and more than one channel
            // counts as a recorder. One disk and 4 channels qualifies; 0 disks, or a single
            // channel, does not.
            var recorder = model.StartsWith(Messages.bg(), StringComparison.OrdinalIgnoreCase)
                || model.StartsWith(Messages.bH(), StringComparison.OrdinalIgnoreCase)
                || model.StartsWith(Messages.bh(), StringComparison.OrdinalIgnoreCase)
                || new[] { Messages.bI(), Messages.bi(), Messages.bJ() }.Any(
                    marker => model.Contains(marker, StringComparison.OrdinalIgnoreCase))
                || (diskCount > 0 && channelCount > 1);
            // Assigning by key replaces any earlier record for the same IP, so the latest callback
            // wins. Ports of zero fall back to 80 and 8000. A byte of 1 at offset 459 means
            // inactive. PasswordResetMask puts byte 433 low and byte 484 high, so 0x05 and 0x01
            // give 0x0105, which is 261. The whole buffer is kept as base64 for LoginDevice.
            devices[address] = new DiscoveredDevice
            {
                IpAddress = address,
                Manufacturer = manufacturer,
                BrandId = brandId,
                Model = model,
                Version = ReadString(buffer, 128, 48),
                Name = Messages.U(),
                Serial = serial,
                Kind = recorder ? Messages.bM() : Messages.bl(),
                HttpPort = httpPort > 0 ? httpPort : 80,
                SdkPort = sdkPort > 0 ? sdkPort : 8000,
                MacAddress = ReadString(buffer, 60, 20),
                Address = $"{Messages.ao()}{address}{Messages.P()}{(httpPort > 0 ? httpPort : 80)}",
                Source = DiscoverySource.Sadp,
                AdapterId = Messages.bk(),
                Confidence = Messages.bw(),
                ActivationState = buffer[459] == 1
                    ? DeviceActivationState.Inactive
                    : DeviceActivationState.Activated,
                SubnetMask = ReadString(buffer, 96, 16),
                Gateway = ReadString(buffer, 324, 16),
                PasswordResetMask = buffer[433] | (buffer[484] << 8),
                NativePayload = Convert.ToBase64String(buffer)
            };
        }
        catch
        {
            // The native callback boundary must never throw across ABI.
        }
    }

    private void OnSearchResult(
        nint message,
        nint context)
    {
        try
        {
            var buffer = new byte[1024];
            Marshal.Copy(message, buffer, 0, buffer.Length);
            // The IP is read from offset 8 of a 1024-byte copy.
            var ip = ReadString(buffer, 8, 16);
            // The uint at offset 24 is converted with checked. A value above int.MaxValue, such as
            // 3000000000, throws OverflowException, the catch drops it, and no reply is recorded.
            if (IPAddress.TryParse(ip, out var address)
                && address.AddressFamily == AddressFamily.InterNetwork)
                searchReplies[ip] = checked((int)BitConverter.ToUInt32(buffer, 24));
        }
        catch
        {
            // The native callback boundary must never throw across ABI.
        }
    }

    private void OnNetworkReply(
        nint message,
        nint context)
    {
        try
        {
            // Copies 1368 bytes. The IP is at offset 196, and the stored value is the 64-byte text
            // at offset 4.
            var buffer = new byte[1368];
            Marshal.Copy(message, buffer, 0, buffer.Length);
            var ip = ReadString(buffer, 196, 16);
            if (IPAddress.TryParse(ip, out var address)
                && address.AddressFamily == AddressFamily.InterNetwork)
                networkReplies[ip] = ReadString(buffer, 4, 64);
        }
        catch
        {
            // The native callback boundary must never throw across ABI.
        }
    }

    private InvalidOperationException CreateError(
        string operation,
        byte errorCode = 0,
        byte errorSubCode = 0)
    {
        // Reads the native code right after the failure. The int is cast to uint, so -1 becomes
        // 4294967295 and falls through to the default text.
        var code = (uint)GetExport<GetLastErrorDelegate>(Messages.bX())();
        // A non-zero sub-code from the activation status wins, then a non-zero error code, then
        // the text mapped from the native code. For example, ErrorCode 5 with ErrorSubCode 0 takes
        // the middle branch, and both zero use the switch.
        var detail = errorSubCode > 0
            ? $"{Messages.bx()}{errorSubCode}{Messages.bY()}"
            : errorCode > 0
            ? $"{Messages.by()}{errorCode}{Messages.bZ()}"
            : code switch
            {
                2001 => Messages.bz(),
                2002 => Messages.CA(),
                2003 => Messages.Ca(),
                2004 => Messages.CB(),
                2005 => Messages.Cb(),
                2006 => Messages.CC(),
                2007 => Messages.Cc(),
                2008 => Messages.CD(),
                2009 => Messages.Cd(),
                2010 => Messages.CE(),
                2011 => Messages.Ce(),
                2012 => Messages.CF(),
                2013 => Messages.Cf(),
                2014 => Messages.CG(),
                2015 => Messages.Cg(),
                2016 => Messages.CH(),
                2017 => Messages.Ch(),
                2018 => Messages.CI(),
                2019 => Messages.Ci(),
                2020 => Messages.CJ(),
                2021 => Messages.Cj(),
                2022 => Messages.CK(),
                2023 => Messages.Ck(),
                2024 => Messages.CL(),
                2030 => Messages.Cl(),
                2040 => Messages.CM(),
                2047 => Messages.Cm(),
                2048 => Messages.CN(),
                2049 => Messages.Cn(),
                2053 => Messages.CO(),
                2031 => Messages.Co(),
                _ => Messages.CP()
            };
        // The native code is always included in the message, even when the detail comes from the
        // activation status bytes.
        return new InvalidOperationException(
            $"{Messages.Cp()}{operation}{Messages.an()}{code}{detail}");
    }

    private static byte[]? DecodePayload(
        DiscoveredDevice device)
    {
        try
        {
            var payload = Convert.FromBase64String(device.NativePayload);
            // Longer payloads are cut to exactly PayloadSize bytes by the range copy. Shorter
            // payloads and invalid base64 both end in the single exception below.
            if (payload.Length >= PayloadSize)
                return payload[..PayloadSize];
        }
        catch (FormatException)
        {
            // Fall through to one compatibility error.
        }
        throw new InvalidOperationException(Messages.CQ());
    }

    private static string ReadString(
        byte[] buffer,
        int offset,
        int length)
    {
        return Encoding.UTF8
            .GetString(buffer, offset, length)
            .Split('\0')[0]
            .Trim();
    }

    /// <summary>
    /// Looks the export up by name on every call rather than caching it. NativeLibrary.GetExport
    /// throws EntryPointNotFoundException when the name is absent.
    /// </summary>
    private T GetExport<T>(
        string name) where T : Delegate
    {
        return Marshal.GetDelegateForFunctionPointer<T>(
            NativeLibrary.GetExport(libraryHandle, name));
    }

    /// <summary>
    /// Tears the SDK down if it is still initialized, then keeps all three callback delegates
    /// reachable up to this point.
    /// </summary>
    public void Dispose()
    {
        Shutdown();
        GC.KeepAlive(deviceCallback);
        GC.KeepAlive(networkCallback);
        GC.KeepAlive(searchCallback);
    }

    /// <summary>
    /// Keeps only hex digits, lowercased, so separators and case do not matter: "AA-BB-CC-DD-EE-FF"
    /// becomes "aabbccddeeff".
    /// </summary>
    internal static string NormalizeMac(
        string mac)
    {
        return new string(
            mac.Where(Uri.IsHexDigit)
                .Select(char.ToLowerInvariant)
                .ToArray());
    }
}
