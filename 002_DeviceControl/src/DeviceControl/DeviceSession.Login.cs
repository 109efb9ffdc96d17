/*
 * Loads one of two native camera SDKs from a runtime folder checked against a SHA-256 manifest,
 * then drives it through delegates resolved by export name. The constructor pins the DLL search
 * path, loads the libraries and initializes the SDK. Login then fills deviceHandle2, Channels and
 * Device, which the preview, channel-name and credential methods need. Discovery, network
 * reconfiguration and account setup run only on the CLIENT_ path and fill zeroed unmanaged buffers
 * at fixed offsets. Every unmanaged buffer is freed in a finally block, and most native failures
 * become InvalidOperationException through BuildSdkError.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CaltaRio.Core;
using c;
using d;
using C;

namespace DeviceControl;

public sealed partial class DeviceSession : IPlaybackSource, IDisposable
{
    /// <summary>
    /// Checks and loads the runtime, then initializes the SDK. A failure inside the try block runs
    /// Dispose before rethrowing, so the libraries and search-path entries already taken are
    /// released.
    /// </summary>
    public DeviceSession(string runtime, string dataRoot, bool dahua, Action<nint, int> receive) : this(dahua, receive)
    {
        runtime = Path.GetFullPath(runtime); decoderDirectory = runtime;
        dataRoot = Path.GetFullPath(dataRoot);
        // Each session gets its own folder under dataRoot/CaltaRio/live-runtime, named by the
        // first 12 of the 32 hex digits that format "N" produces.
        workDirectory = Path.Combine(dataRoot, "CaltaRio", "live-runtime", Guid.NewGuid().ToString("N")[..12]);
        var fullInstance = Path.GetFullPath(workDirectory);
        // Appending a separator before the prefix test stops a sibling such as C:\DataX from
        // passing as inside C:\Data. The compare ignores case, as Windows paths do.
        if (!fullInstance.StartsWith(Path.EndsInDirectorySeparator(dataRoot) ? dataRoot : dataRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Vendor runtime instance path escapes the application data directory.");
        PathUtil.a(Path.Combine(workDirectory, PathUtil.A("\u0080ÆÜÆÉÇÉ", "€‘†’‹‰‰Š")));
        _ = Directory.CreateDirectory(workDirectory);
        var manifestPath = Path.GetFullPath(Path.Combine(runtime, "vendor-runtime-manifest.json"));
        // The manifest must hold a files array whose entries each have path and sha256. A missing
        // property makes GetProperty throw before anything is loaded.
        using var manifest = JsonDocument.Parse(File.ReadAllText(manifestPath));
        var entries = manifest.RootElement.GetProperty("files").EnumerateArray().ToArray();
        var libraryFile = dahua ? "NetSDK.dll" : "dvrdvssdk.dll";
        // The brand library, and for the SmartSs SDK also StreamConvertor.dll, must be listed here
        // before any loading starts.
        if (!entries.Any(entry => entry.GetProperty("path").GetString() == libraryFile))
            throw new InvalidOperationException("Vendor runtime manifest does not cover the requested brand library.");
        if (!dahua && !entries.Any(entry => entry.GetProperty("path").GetString() == "StreamConvertor.dll"))
            throw new InvalidOperationException("Vendor runtime manifest does not cover the requested brand library.");
        foreach(var entry in entries){
            // Each listed file is resolved against runtime. It is rejected if it lands outside
            // that folder, or if its SHA-256 differs from the manifest value. The hash is written
            // as hex by Convert.ToHexString and compared ignoring case.
            var path = Path.GetFullPath(Path.Combine(runtime, entry.GetProperty("path").GetString()!));
            if(!path.StartsWith(Path.EndsInDirectorySeparator(runtime)?runtime:runtime+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase) ||
               !Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))).Equals(entry.GetProperty("sha256").GetString(),StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("A vendor runtime file has an invalid path or hash.");
        }

        // 4096 is LOAD_LIBRARY_SEARCH_DEFAULT_DIRS. Later DLL lookups in the process are limited
        // to the application folder, System32 and folders added with AddDllDirectory.
        _ = SetDefaultDllDirectories(4096);
        // The cookie from AddDllDirectory is kept in channelHandle, and zero means the call
        // failed.
        channelHandle = AddDllDirectory(runtime);
        if (channelHandle == 0) throw new InvalidOperationException("The vendor runtime directory could not be added to the native search path.");
        // sessionHandle is the main SDK library that GetMainExport reads. dhplay.dll is loaded
        // into deviceHandle only for the CLIENT_ SDK and only if the file exists; otherwise
        // deviceHandle stays zero and GetSecondaryExport throws.
        sessionHandle = NativeLibrary.Load(Path.Combine(runtime, libraryFile));
        deviceHandle = dahua && File.Exists(Path.Combine(runtime, "dhplay.dll")) ? NativeLibrary.Load(Path.Combine(runtime, "dhplay.dll")) : nint.Zero;
        try
        {
            if (dahua)
            {
                // Changes the process-wide current directory, which affects every thread, before
                // the remaining loads and SDK init.
                Directory.SetCurrentDirectory(runtime);
                // Optional companion libraries are loaded in this order when present, and a
                // missing one is skipped without error.
                foreach (var dependency in new[] { "zlib1.dll", "libjpeg.dll", "lzo.dll", "DaHuaGeometry.dll", "cximage.dll", "dhconfigsdk.dll", FrameGrabber.ResolveLibraryPath(runtime), "YUVTransform.dll" })
                    if (File.Exists(Path.Combine(runtime, dependency))) _ = NativeLibrary.Load(Path.Combine(runtime, dependency));
            }
            else
            {
                Directory.SetCurrentDirectory(runtime);
                // The stream converter sits in its own subfolder, which must be added to the
                // search path before it is loaded.
                if (AddDllDirectory(Path.Combine(runtime, "DvrStreamConvertor")) == 0) throw new InvalidOperationException("The vendor runtime directory could not be added to the native search path.");
                _ = NativeLibrary.Load(Path.Combine(runtime, "DvrStreamConvertor", "StreamConvertor.dll"));
                // SmartSsSetInitParam kinds 2, 3 and 4 get NUL-terminated strings in zeroed
                // buffers of 384 or 1024 bytes. Each ini name is chosen by whether that file
                // exists in runtime.
                SetConfigString(2, "SmartSsLogF", 384);
                SetConfigString(3, "SmartSsLogF" + (File.Exists(Path.Combine(runtime, "SmartSsLogF.ini")) ? "SmartSsLogF.ini" : "ONT.ini"), 1024);
                SetConfigString(4, "SmartSsLogF" + (File.Exists(Path.Combine(runtime, "SmartSsLogL.ini")) ? "SmartSsLogL.ini" : "FILE.ini"), 1024);
            }
            // Both init exports report success as a nonzero return, and CLIENT_Init gets zero for
            // both arguments.
            bool initialized = (dahua ? GetMainExport<NativeInitialize>("CLIENT_Init").Invoke(0, 0) : GetMainExport<NativeInit>("SmartSsOpenVdvr").Invoke()) != 0;
            if (!initialized) throw BuildSdkError("The Dynacolor SDK initialization function returned failure.");
            // Set only after init succeeds. The discovery, reconfiguration and account methods
            // refuse to run while it is false.
            isInitialized = true;
            if (dahua) GetMainExport<NativeSetTimeouts>("CLIENT_SetConnectTime").Invoke(5000, 1);
            else GetMainExport<NativeSetTimeouts>("SmartSsSetConnectTime").Invoke(5000, 1);
        }
        catch { Dispose(); throw; }
    }

    /// <summary>
    /// Resolves the named export of the main library and wraps it in a delegate of type T. The
    /// delegate is rebuilt on every call, and NativeLibrary.GetExport throws if the name is absent.
    /// </summary>
    private T GetMainExport<T>(string name) where T : Delegate => Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(sessionHandle, name));
    /// <summary>
    /// Same as GetMainExport but reads deviceHandle, and throws when that library was not loaded.
    /// </summary>
    private T GetSecondaryExport<T>(string name) where T : Delegate => deviceHandle == 0 ? throw new InvalidOperationException("The vendor PlaySDK render component was not loaded from the reviewed runtime.") : Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(deviceHandle, name));
    /// <summary>
    /// Must run right after the failing call, because it reads the SDK's last error. The code is
    /// cast to uint, so a negative code prints as a large positive number. The prefix and the error
    /// export both follow useNewApi.
    /// </summary>
    private InvalidOperationException BuildSdkError(string operation) => new("Native vendor action failed: " + (useNewApi ? "CLIENT" : "SmartSs") + " " + operation + " " + ((uint)GetMainExport<NativeInit>(useNewApi ? "CLIENT_GetLastError" : "SmartSsGetLastError").Invoke()));
    /// <summary>
    /// Writes path plus a terminating NUL as UTF-8 into a zeroed buffer of size bytes. For example,
    /// an 11-byte path needs 12 bytes and fits in 384. The buffer is freed even when the SDK call
    /// fails.
    /// </summary>
    private void SetConfigString(uint kind, string path, int size){ var data=Encoding.UTF8.GetBytes(path+"\0"); if(data.Length>size) throw new InvalidOperationException("Vendor SDK configuration path exceeds native limit."); var buffer=Marshal.AllocHGlobal(size); try{ Marshal.Copy(new byte[size],0,buffer,size); Marshal.Copy(data,0,buffer,data.Length); if(GetMainExport<NativeSetInitParam>("SmartSsSetInitParam").Invoke(kind,buffer)==0) throw BuildSdkError("SmartSsSetInitParam"); } finally{ Marshal.FreeHGlobal(buffer); } }
    /// <summary>
    /// Applies RecordingPolicy and validates settings, then logs in on the active SDK. Channel
    /// count, type code and serial are read from a zeroed 4096-byte info block, which is freed on
    /// every exit path.
    /// </summary>
    public void Login(ConnectionSettings settings)
    {
        RecordingPolicy.Apply(settings);
        settings.Validate();
        adapterGuid = settings.Password; hardwareId = settings.Username; deviceId = settings.SdkHost; failureCount = settings.SdkPort; httpPort = settings.HttpPort;
        NativePointerWrapper device;
        device.Pointer = Marshal.AllocHGlobal(4096);
        Marshal.Copy(new byte[4096], 0, device.Pointer, 4096);
        RefreshFeatures();
        try
        {
            if (useNewApi)
            {
                int err = 0;
                deviceHandle2 = GetMainExport<NativeLogin>("CLIENT_LoginEx2").Invoke(settings.SdkHost, (ushort)settings.SdkPort, settings.Username, settings.Password, 0, 0, device.Pointer, ref err);
                // A zero handle means the login failed. It is turned into -1 because the other
                // methods treat a negative deviceHandle2 as not logged in.
                if (deviceHandle2 == 0) { deviceHandle2 = -1; throw BuildSdkError("CLIENT_LoginEx2"); }
                // The CLIENT_ info block holds the channel count as a 32-bit value at offset 64
                // and the type code at offset 60.
                Channels = Marshal.ReadInt32(device.Pointer, 64); TypeCode = Marshal.ReadInt32(device.Pointer, 60);
            }
            else
            {
                var login = ConnectionConfig.FromOptions(settings);
                // The marshalled login struct must be exactly 416 bytes; any other size would make
                // the native call read the wrong fields.
                if (Marshal.SizeOf<ConnectionConfig>() != 416)
                    throw new InvalidOperationException("Dynacolor login structure layout differs from the reviewed V5.3.0 vdlinx.h contract.");
                // The password bytes in the login struct are zeroed after the call, whether it
                // returned or threw.
                try { deviceHandle2 = GetMainExport<NativeConnect>("SmartSsLogin").Invoke(ref login, device.Pointer); }
                finally { CryptographicOperations.ZeroMemory(login.Password); }
                if (deviceHandle2 < 0) throw BuildSdkError("CLIENT_LoginEx2");
                byte serverType = Marshal.ReadByte(device.Pointer, 52);
                // Example: byte 55 = 16, byte 68 = 0 and byte 52 = 4 give deviceType 16 and
                // Channels 20. StartChannel then comes from byte 53 because serverType is above
                // zero.
                int deviceType = Marshal.ReadByte(device.Pointer, 55) + 256 * Marshal.ReadByte(device.Pointer, 68);
                Channels = serverType + deviceType; StartChannel = serverType > 0 ? Marshal.ReadByte(device.Pointer, 53) : Marshal.ReadByte(device.Pointer, 66); TypeCode = Marshal.ReadByte(device.Pointer, 51);
                apiLevel = deviceType; analogChannelCount = serverType; digitalChannelBase = Marshal.ReadByte(device.Pointer, 66); channelCursor = Marshal.ReadByte(device.Pointer, 67);
                // A start channel of zero is treated as 1.
                if (StartChannel == 0) StartChannel = 1;
            }
            // Counts outside 1..256 are rejected, and the finally block still frees the info
            // block.
            if (Channels is < 1 or > 256) throw new InvalidOperationException("The vendor device returned an invalid channel count.");
            // The serial is the ANSI text in the first 48 bytes. On the CLIENT_ path Device may be
            // replaced below with richer fields.
            var serial = ReadAnsiString(0, 48, ref device); Device = new DeviceInfo(useNewApi ? "Dahua" : "Dynacolor", $"{Channels}-channel SDK device type {TypeCode}", string.Empty, serial, string.Empty);
            if (useNewApi)
            {
                // The block is zeroed and reused for query type 15 with a 3000 ms wait. Results
                // are used only when at least 216 bytes came back. The serial at 748 is read only
                // when 812 bytes (748 + 64) are present.
                Marshal.Copy(new byte[4096], 0, device.Pointer, 4096); int got = 0;
                if (GetMainExport<NativeReadBuffer>("CLIENT_QueryDevState").Invoke(deviceHandle2, 15, device.Pointer, 4096, ref got, 3000)!=0 && got>=216)
                {
                    string vendorSerial = got >= 812 ? ReadAnsiString(748, 64, ref device) : string.Empty;
                    // An empty vendor serial falls back to the text at offset 49, and the text at
                    // offset 88 fills the next field.
                    Device = new DeviceInfo("Dahua", vendorSerial.Length > 0 ? vendorSerial : ReadAnsiString(49, 32, ref device), ReadAnsiString(88, 128, ref device), serial, string.Empty);
                }
            }
        }
        finally { Marshal.FreeHGlobal(device.Pointer); }
    }

    /// <summary>
    /// SmartSs-only read-modify-write of the user table. It finds the slot whose name equals
    /// username, writes deviceName into that slot and the password into a fixed area, then sends
    /// the whole block back.
    /// </summary>
    public void SetStreamKeys(string username, string password, string deviceName)
    {
        if (useNewApi || deviceHandle2 < 0) throw new InvalidOperationException("This operation is unsupported for Dahua SDK users on this device.");
        byte[] user = Encoding.UTF8.GetBytes(username), pass = Encoding.UTF8.GetBytes(password), name = Encoding.UTF8.GetBytes(deviceName);
        // Limits are in UTF-8 bytes. A 16-byte name or password fills its field with no trailing
        // NUL.
        if (user.Length is < 1 or > 32 || pass.Length is < 1 or > 16 || name.Length is < 8 or > 16)
            throw new InvalidOperationException("The requested credential or device name is outside the reviewed SDK limit.");
        var buffer = Marshal.AllocHGlobal(536840);
        var bytes = new byte[536840];
        try
        {
            // The first int of the block carries its total size. The block is read with command
            // 6246 and written with 6247.
            Marshal.Copy(bytes, 0, buffer, bytes.Length); Marshal.WriteInt32(buffer, 536840);
            uint returned = 0;
            if (GetMainExport<DeviceIoctl>("SmartSsGetConfig").Invoke((int)deviceHandle2, 6246, 0, buffer, 536840, ref returned) == 0)
                throw BuildSdkError("SmartSsGetConfig USER_CONFIG");
            // A reply shorter than the 8-byte header or larger than the buffer is rejected.
            if (returned > 536840 || returned < 8)
                throw new InvalidOperationException("The native configuration reply length is invalid.");
            Marshal.Copy(buffer, bytes, 0, 536840);
            int candidate = -1;
            // 32 slots of 16768 bytes follow the 8-byte header, and each starts with a 32-byte
            // name. Slot 2 begins at 8 + 2*16768 = 33544. The last slot ends at 8 + 32*16768 =
            // 536584, the offset the password is written to.
            const int slotLength = 16768;
            for (int index = 0; index < 32; index++)
            {
                int offset = 8 + index * slotLength;
                int nul = Array.IndexOf(bytes, (byte)0, offset, 32);
                int length = nul < 0 ? 32 : nul - offset;
                // The compare is ordinal and case-sensitive, and the first match wins.
                if (Encoding.UTF8.GetString(bytes, offset, length).Equals(username, StringComparison.Ordinal)) { candidate = offset; break; }
            }
            if (candidate < 0) throw new InvalidOperationException("The device name has not been observed by the native SDK and cannot be redefined safely.");
            // The 16 bytes after the matched slot's name are cleared before deviceName is copied
            // in, so a shorter name leaves no old bytes.
            Array.Clear(bytes, candidate + 32, 16);
            name.CopyTo(bytes, candidate + 32);
            Array.Clear(bytes, 536584, 16);
            pass.CopyTo(bytes, 536584);
            // The edited managed copy replaces the whole unmanaged block before it is sent. The
            // finally block zeroes both copies before freeing.
            Marshal.Copy(bytes, 0, buffer, 536840);
            if (GetMainExport<NativeSetCommand>("SmartSsSetConfig").Invoke((int)deviceHandle2, 6247, 0, buffer, 536840) == 0)
                throw BuildSdkError("SmartSsSetConfig USER_CONFIG");
        }
        finally { CryptographicOperations.ZeroMemory(bytes); Marshal.Copy(new byte[536840], 0, buffer, 536840); Marshal.FreeHGlobal(buffer); }
    }

    /// <summary>
    /// CLIENT_-only discovery. It first probes through each local IPv4 adapter and waits for the
    /// device count to settle. If nothing was found, or br is set, it sweeps each adapter's subnet
    /// in chunks of 256 hosts. With br it then listens for the timeout instead of waiting for a
    /// stable count.
    /// </summary>
    public IReadOnlyList<DiscoveredDevice> DiscoverDevices(TimeSpan timeout, CancellationToken cancellation, bool br = false)
    {
        var enumerator = new DeviceEnumerator();
        enumerator.owner = this;
        if (!useNewApi || !isInitialized) throw new InvalidOperationException("Device discovery is unsupported for Dynacolor users on this device.");
        enumerator.devices = new ConcurrentDictionary<string, DiscoveredDevice>(StringComparer.OrdinalIgnoreCase);
        enumerator.handles = new List<long>();
        enumerator.adapterHandles = new List<NativeDeviceFound>();
        // Callback delegates are kept on the enumerator and held by GC.KeepAlive in finally.
        // Native code calls them through function pointers that do not root them.
        enumerator.probeCallback = new NativeDeviceFound(enumerator.OnDeviceFound);
        enumerator.adapters = LocalNetworks.Ipv4().Select(candidate => (candidate.Address, candidate.Mask)).ToArray();
        enumerator.ProbeAdapters(); try
        {
            if (!br)
            {
                // The wait is capped at min(timeout, 1200 ms), so a 5 s timeout still waits at
                // most 1.2 s here.
                Poller.WaitForStableValue(enumerator.CountDevices, TimeSpan.FromMilliseconds(Math.Min(timeout.TotalMilliseconds, 1200)), cancellation, TimeSpan.FromMilliseconds(450), TimeSpan.FromMilliseconds(300));
            }
            if (enumerator.devices.IsEmpty || br)
            {
                foreach (var adapter in enumerator.adapters)
                {
                    // Each adapter gets its own callback object carrying its address and mask. The
                    // delegate is added to adapterHandles so it stays reachable until the end.
                    var adapterCallback = new TupleAdapterCallback();
                    adapterCallback.owner = enumerator;
                    adapterCallback.adapterTuple = adapter;
                    NativeDeviceFound handler = new(adapterCallback.OnDeviceFound);
                    adapterCallback.owner.adapterHandles.Add(handler);
                    // Cancellation is checked before each chunk, and each chunk is searched with a
                    // 250 ms native timeout.
                    foreach (var chunk in AddressChunker.HostChunks(adapter.Item1, AddressChunker.PrefixLength(adapter.Item2), 256)) { cancellation.ThrowIfCancellationRequested(); RunScan(chunk, adapter.Item1, handler, 250); }
                }
                if (br)
                {
                    DiscoveryAsking.Listen(timeout, enumerator.ReleaseHandles, cancellation);
                }
                else
                {
                    // Capped at min(timeout, 900 ms) with its own polling intervals.
                    var duration = TimeSpan.FromMilliseconds(Math.Min(timeout.TotalMilliseconds, 900));
                    Poller.WaitForStableValue(enumerator.GetDeviceCount, duration, cancellation, TimeSpan.FromMilliseconds(250), TimeSpan.FromMilliseconds(250));
                }
            }
        }
        finally
        {
            // Stops every search handle the enumerator recorded, even after cancellation or an
            // exception. The return values are ignored.
            foreach (var id in enumerator.handles) _ = GetMainExport<NativeHandleCall>("CLIENT_StopSearchDevices").Invoke(id);
            GC.KeepAlive(enumerator.probeCallback);
            GC.KeepAlive(enumerator.adapterHandles);
        }
        return DiscoveryResultMerger.Merge(enumerator.devices.Values);
    }

    /// <summary>
    /// CLIENT_-only search of 1 to 256 explicit IP addresses from a given local address. The
    /// callback fills a thread-safe bag that is merged afterwards.
    /// </summary>
    public IReadOnlyList<DiscoveredDevice> ScanAddresses(IReadOnlyList<string> addresses, string localAddress, CancellationToken cancellation, int timeout = 6000)
    {
        var parser = new BagDeviceParser();
        parser.localAddress = localAddress;
        if (!useNewApi || !isInitialized) throw new InvalidOperationException("Device discovery is unsupported for Dynacolor users on this device.");
        if (addresses.Count is < 1 or > 256 || addresses.Any(ip => !IPAddress.TryParse(ip, out _))) throw new InvalidOperationException("The supplied network address list is invalid.");
        parser.deviceBag = new ConcurrentBag<DiscoveredDevice>();
        NativeDeviceFound callback = new(parser.ParseInto);
        // The callback is kept reachable until RunScan has returned.
        cancellation.ThrowIfCancellationRequested(); RunScan(addresses, parser.localAddress, callback, timeout); GC.KeepAlive(callback);
        return DiscoveryResultMerger.Merge(parser.deviceBag);
    }

    /// <summary>
    /// Builds a 16400-byte request: its size at 0, the address count at 4, then one zero-padded
    /// 64-byte string per address from offset 8. With 256 addresses the last string ends at 8 +
    /// 256*64 = 16392, still inside the buffer. The search call's return value is discarded.
    /// </summary>
    private void RunScan(IReadOnlyList<string> addresses, string localAddress, NativeDeviceFound c, int timeout)
    {
        var buffer = Marshal.AllocHGlobal(16400);
        try
        {
            Marshal.Copy(new byte[16400], 0, buffer, 16400);
            Marshal.WriteInt32(buffer, 0, 16400);
            Marshal.WriteInt32(buffer, 4, addresses.Count);
            for (int index = 0; index < addresses.Count; index++) WriteStringAt(buffer, 8 + index * 64, 64, addresses[index]);
            _ = GetMainExport<NativeScan>("CLIENT_StartSearchDevicesEx").Invoke(buffer, c, nint.Zero, localAddress, timeout);
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    /// <summary>
    /// Sends a 404-byte CLIENT_ModifyDevice block: the size at 0, the MAC at 4 (40 bytes), a text
    /// at 44 and the password at 172 (128 bytes each), and the reset mask at 397. It goes out
    /// through the device's local address with a 5000 ms wait.
    /// </summary>
    public void ReconfigureDeviceNetwork(DiscoveredDevice ad, string validatedPassword)
    {
        // The 8..127 limit counts characters. WriteStringAt limits UTF-8 bytes to 127, so a long
        // non-ASCII password can still be rejected there.
        if (!useNewApi || !isInitialized || ad.MacAddress.Length == 0 || validatedPassword.Length is < 8 or > 127)
            throw new InvalidOperationException("The native device record or password policy is invalid.");
        var buffer = Marshal.AllocHGlobal(404);
        var length = Marshal.AllocHGlobal(sizeof(int));
        try
        {
            Marshal.Copy(new byte[404], 0, buffer, 404);
            Marshal.Copy(new byte[sizeof(int)], 0, length, sizeof(int));
            Marshal.WriteInt32(buffer, 0, 404);
            Marshal.WriteInt32(length, 0, sizeof(int));
            WriteStringAt(buffer, 4, 40, ad.MacAddress);
            WriteStringAt(buffer, 44, 128, Resources.Messages.Fj());
            WriteStringAt(buffer, 172, 128, validatedPassword);
            // The cast keeps only the low 8 bits of the mask.
            Marshal.WriteByte(buffer, 397, (byte)ad.PasswordResetMask);
            if (GetMainExport<NativeWriteText>("CLIENT_ModifyDevice").Invoke(buffer, length, 5000, ad.LocalAddress) == 0)
                throw BuildSdkError("CLIENT_ModifyDevice");
        }
        finally { Marshal.FreeHGlobal(buffer); Marshal.FreeHGlobal(length); }
    }

    /// <summary>
    /// Takes the 1120-byte raw discovery record kept as base64 in NativePayload. It patches fields
    /// in an unmanaged copy and submits it to CLIENT_InitDevAccount with a 6000 ms wait.
    /// </summary>
    public void InitializeDevice(DiscoveredDevice d, string newPassword, string name, string serial, string dataUser, string dataPassword, bool updateExisting = false)
    {
        if (!useNewApi || !isInitialized) throw new InvalidOperationException("Device account initialization is unsupported for Dynacolor users on this device.");

        byte[] payload;
        try { payload = Convert.FromBase64String(d.NativePayload); }
        catch (FormatException) { throw new InvalidOperationException("The native device discovery record is invalid."); }
        if (payload.Length != 1120)
            throw new InvalidOperationException("The native device discovery record has an unsupported length.");

        var entry = Marshal.AllocHGlobal(payload.Length);
        try
        {
            Marshal.Copy(payload, 0, entry, payload.Length);
            // The serial is written only for a new initialization. Byte 274 records whether an
            // existing account is being updated.
            if (!updateExisting)
                WriteStringAt(entry, 4, 64, serial);
            Marshal.WriteByte(entry, 274, (byte)(updateExisting ? 1 : 0));
            // Blank data credentials leave the values already in the discovery record unchanged.
            if (!string.IsNullOrWhiteSpace(dataUser))
                WriteStringAt(entry, 72, 64, dataUser);
            if (!string.IsNullOrWhiteSpace(dataPassword))
                WriteStringAt(entry, 136, 64, dataPassword);
            // The password field is 16 bytes, so it holds at most 15 UTF-8 bytes plus the
            // terminating NUL.
            WriteStringAt(entry, 764, 16, newPassword);
            Marshal.WriteInt32(entry, 808, 1);
            WriteStringAt(entry, 812, 64, name);

            int returned = 0;
            if (GetMainExport<NativeReadAdapter>("CLIENT_InitDevAccount").Invoke(entry, 6000, ref returned, d.LocalAddress, nint.Zero) == 0)
            {
                uint cause = (uint)GetMainExport<NativeInit>("CLIENT_GetLastError").Invoke();
                // Reports the SDK last error, or returned when the last error is zero, both
                // printed as unsigned values.
                throw new InvalidOperationException("The native device account call failed; SDK return value " + unchecked((uint)(cause != 0 ? (int)cause : returned)) + ", reply value " + returned);
            }
        }
        finally { Marshal.FreeHGlobal(entry); }
    }

    /// <summary>
    /// Zeroes the whole field before copying, so the text always ends in NUL and no leftover
    /// payload bytes remain. The &gt;= test reserves the NUL byte; a 64-byte field takes at most 63
    /// bytes.
    /// </summary>
    private static void WriteStringAt(nint buffer, int offset, int capacity, string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        if (bytes.Length >= capacity) throw new InvalidOperationException("A supplied device text value exceeds its native buffer.");
        Marshal.Copy(new byte[capacity], 0, buffer + offset, capacity);
        Marshal.Copy(bytes, 0, buffer + offset, bytes.Length);
    }

    /// <summary>
    /// Channel i is 1-based, and Stop and Close end any earlier stream first. When frame is nonzero
    /// a renderer is created. If the stream fails to start, that renderer is disposed and cleared
    /// before rethrowing.
    /// </summary>
    public void StartPreview(int i, bool main, nint frame = 0)
    {
        if (deviceHandle2 < 0 || i < 1 || i > Channels) throw new InvalidOperationException("The requested live channel is unavailable.");
        Stop(); Close();
        activeChannel = i; audioFlag = main;
        // CLIENT_ uses the 0-based channel i - 1 and stream type 3 for main, 2 otherwise, then
        // attaches the data callback. SmartSs maps the channel with ToNativeChannel and passes
        // main as Kind 1 or 0.
        if (useNewApi) { if (frame != 0) { filter=new FrameGrabber(decoderDirectory, frame, true); if(autoReconnect){ filter.SetEngineState(true); } } try { exportHandle = GetMainExport<NativeQueryLong>("CLIENT_RealPlayEx").Invoke(deviceHandle2, i - 1, 0, main ? 3 : 2); if (exportHandle == 0) throw BuildSdkError("CLIENT_RealPlayEx"); if (GetMainExport<NativeAttach>("CLIENT_SetRealDataCallBackEx").Invoke(exportHandle, channelNameLoader, 0, 1) == 0) throw BuildSdkError("CLIENT_SetRealDataCallBackEx"); } catch { filter?.Dispose(); filter=null; throw; } }
        else { if (frame != 0) { hardwareDecoder=new VideoPlayer(decoderDirectory, frame); if(autoReconnect){ hardwareDecoder.SetPaused(true); } } var parameter = new NativeDeviceInfo { Id2 = ToNativeChannel(i), Kind = (uint)(main?1:0), Handle=0,Capacity=0,Address=1,Name2=new byte[32],Extra=new byte[213] }; try { exportHandle = GetMainExport<NativeGetInfo>("SmartSsRealPlay").Invoke((int)deviceHandle2, ref parameter, keepAlive2, 0); if (exportHandle < 0) throw BuildSdkError("CLIENT_RealPlayEx"); } catch { hardwareDecoder?.Dispose(); hardwareDecoder=null; throw; } }
    }
    /// <summary>
    /// Returns the channel title, or an empty string when an SDK call fails or an
    /// InvalidOperationException or ArgumentException occurs. Other exceptions propagate.
    /// </summary>
    private string GetChannelName(int i)
    {
        try
        {
            if (useNewApi)
            {
                // The raw reply goes into a 2 MiB buffer. It is parsed into a 264-byte struct
                // whose first int is its size and whose 256-byte title starts at offset 8.
                var obj = new byte[2097152]; int got=0;
                if(GetMainExport<NativeGetConfigEx>("CLIENT_QueryNewSystemInfo").Invoke(deviceHandle2,"ChannelTitle",i-1,obj,obj.Length,ref got,3000,0)==0) return string.Empty;
                var ptr=Marshal.AllocHGlobal(264);
                try
                {
                    Marshal.Copy(new byte[264],0,ptr,264); Marshal.WriteInt32(ptr,264);
                    if(GetSecondaryExport<NativeEncode>("CLIENT_ParseData").Invoke("ChannelTitle",obj,ptr,264,0)==0) return string.Empty;
                    var bytes=new byte[256]; Marshal.Copy(ptr+8,bytes,0,bytes.Length); return DecodeBytes(bytes);
                }
                finally { Marshal.FreeHGlobal(ptr); }
            }
            // The SmartSs config block is 77140 bytes with its size first, and the 32-byte name
            // sits at offset 4.
            var h = Marshal.AllocHGlobal(77140);
            try
            {
                Marshal.Copy(new byte[77140],0,h,77140); Marshal.WriteInt32(h,77140);
                uint got=0; if (GetMainExport<DeviceIoctl>("SmartSsGetConfig").Invoke((int)deviceHandle2,6179,ToNativeChannel(i),h,77140,ref got)==0) return string.Empty;
                var b=new byte[32]; Marshal.Copy(h+4,b,0,32); return DecodeBytes(b);
            }
            finally { Marshal.FreeHGlobal(h); }
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException) { return string.Empty; }
    }
    /// <summary>
    /// Read-modify-write of the same structures GetChannelName reads. Only the name field is zeroed
    /// and overwritten before the block is sent back.
    /// </summary>
    public void SetChannelName(int pos, string name)
    {
        if (deviceHandle2 < 0 || pos < 1 || pos > Channels || string.IsNullOrWhiteSpace(name) || name.Length > 64) throw new InvalidOperationException("The supplied device channel name is invalid.");
        if (useNewApi)
        {
            var obj = new byte[2097152];
            int got = 0;
            if (GetMainExport<NativeGetConfigEx>("CLIENT_QueryNewSystemInfo").Invoke(deviceHandle2, "ChannelTitle", pos - 1, obj, obj.Length, ref got, 3000, 0) == 0) throw BuildSdkError("CLIENT_QueryNewSystemInfo");
            var ptr = Marshal.AllocHGlobal(264);
            try
            {
                Marshal.Copy(new byte[264], 0, ptr, 264); Marshal.WriteInt32(ptr, 264);
                if (GetSecondaryExport<NativeEncode>("CLIENT_ParseData").Invoke("ChannelTitle", obj, ptr, 264, 0) == 0) throw new InvalidOperationException("The Dahua SDK could not parse its device channel structure.");
                Marshal.Copy(new byte[256], 0, ptr + 8, 256);
                var replacement = Encoding.UTF8.GetBytes(name);
                // The 64-character limit above counts characters, while this byte check guards the
                // 256-byte field.
                if (replacement.Length >= 256) throw new InvalidOperationException("The supplied device channel name is invalid.");
                Marshal.Copy(replacement, 0, ptr + 8, replacement.Length);
                // obj is cleared so the encoder writes into an empty buffer.
                Array.Clear(obj);
                if (GetSecondaryExport<NativeDecode>("CLIENT_PacketData").Invoke("ChannelTitle", ptr, 264, obj, obj.Length) == 0) throw new InvalidOperationException("The Dahua SDK could not encode its device channel structure.");
                int restart = 0;
                // restart receives a value from the device and is not read afterwards.
                if (GetMainExport<NativeSetConfig>("CLIENT_SetNewDevConfig").Invoke(deviceHandle2, "ChannelTitle", pos - 1, obj, obj.Length, ref got, ref restart, 3000) == 0) throw BuildSdkError("CLIENT_SetNewDevConfig");
            }
            finally { Marshal.FreeHGlobal(ptr); }
            // The update counts only once WaitForChannelNames sees the new name for pos; otherwise
            // it throws.
            if (!WaitForChannelNames(new Dictionary<int, string> { [pos] = name })) throw new InvalidOperationException("The Dynacolor SDK did not return an updated channel-name inventory.");
            return;
        }
        var h = Marshal.AllocHGlobal(77140);
        try
        {
            Marshal.Copy(new byte[77140],0,h,77140); Marshal.WriteInt32(h,77140);
            // The same ToNativeChannel window is used for the read (6179) and the write (6180).
            uint got=0; int window=ToNativeChannel(pos); if(GetMainExport<DeviceIoctl>("SmartSsGetConfig").Invoke((int)deviceHandle2,6179,window,h,77140,ref got)==0) throw BuildSdkError("CLIENT_QueryNewSystemInfo");
            // The name is encoded with Encoding.Default and must stay under 32 bytes so the
            // 32-byte field keeps a NUL.
            Marshal.Copy(new byte[32],0,h+4,32); var replacement=Encoding.Default.GetBytes(name);
            if(replacement.Length>=32) throw new InvalidOperationException("The supplied device channel name is invalid.");
            Marshal.Copy(replacement,0,h+4,replacement.Length);
            if(GetMainExport<NativeSetCommand>("SmartSsSetConfig").Invoke((int)deviceHandle2,6180,window,h,77140)==0) throw BuildSdkError("CLIENT_SetNewDevConfig");
        }
        finally { Marshal.FreeHGlobal(h); }
    }
}
