/*
 * Discovers Hikvision and EZVIZ devices on the local network through the vendor's native SADP
 * library, and sends activation and network-change commands to a chosen device. The constructor
 * checks each runtime file listed in a manifest against its SHA-256 hash, then loads the native
 * DLLs. Discover starts SADP, runs a managed UDP inquiry in parallel, and merges both result sets.
 * Native callbacks fill the concurrent dictionaries from SADP's own threads, and the polling loops
 * read them. Activate and ModifyNetwork go through WithVisibleDevice, which restarts discovery,
 * waits for the device or probes for it, runs the command, then stops SADP.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Buffers.Binary;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using CaltaRio.Core;

namespace CaltaRio.Sdk
{
    public sealed class HikSadpDiscovery : IDisposable
    {
        /// <summary>
        /// Size in bytes of one native device record. Receive copies exactly this many bytes, and
        /// Payload truncates stored records to this length.
        /// </summary>
        const int DeviceInfoV40Size = 1016;
        readonly IntPtr _library;
        readonly IntPtr _directory;
        /// <summary>
        /// The three callback delegates are kept in fields so the garbage collector cannot collect
        /// them while native code holds function pointers made from them.
        /// </summary>
        readonly SadpDeviceCallback _callback;
        readonly SadpSubnetDeviceCallback _privateSubnetCallback;
        readonly SadpSubnetDeviceCallback _subnetCallback;
        /// <summary>
        /// Devices keyed by IPv4 string. Receive writes them from native threads, and Discover,
        /// WithVisibleDevice and AddFromEveryCard read them.
        /// </summary>
        readonly ConcurrentDictionary<string, DiscoveredDevice> _found = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Addresses reported by the specific-address probe, mapped to the value read from offset
        /// 24 of each callback record.
        /// </summary>
        readonly ConcurrentDictionary<string, int> _subnetFound = new(StringComparer.OrdinalIgnoreCase);
        readonly ConcurrentDictionary<string, string> _privateSubnetFound = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// When true, Stop leaves SADP running, so one started session serves every later call on
        /// this instance.
        /// </summary>
        readonly bool _processOwnsLifetime;
        /// <summary>
        /// Guards Start against a second native start. Stop clears it.
        /// </summary>
        bool _started;

        [DllImport("kernel32.dll")] static extern bool SetDefaultDllDirectories(uint flags);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern IntPtr AddDllDirectory(string path);

        /// <summary>
        /// The runtime path is the directory that holds the native DLLs.
        /// </summary>
        public HikSadpDiscovery(string runtime, bool processOwnsLifetime = false)
        {
            _processOwnsLifetime = processOwnsLifetime;
            // 440 follows from the layout: 3×16 + 2×128 = 304 bytes of text fields, then 2+1+1+2
            // bytes reach 310. Padding to 312 aligns the uint, which gives 316, and 122 reserved
            // bytes give 438. The struct is rounded to 440 for 4-byte alignment. The result struct
            // is fixed at 128 by its Size attribute.
            if (Marshal.SizeOf<SadpNetworkParameters>() != 440 || Marshal.SizeOf<SadpNetworkResult>() != 128)
                throw new InvalidOperationException("SDK_HIKVISION_SADP_ABI_MISMATCH");
            runtime = Path.GetFullPath(runtime);
            // A 32-bit process finds the manifest inside the runtime folder. A 64-bit process
            // looks two levels above it.
            var manifest = IntPtr.Size == 4 ? Path.Combine(runtime, "sadp-runtime-manifest.json") : Path.GetFullPath(Path.Combine(runtime, "../../sadp-runtime-manifest.json"));
            if (!File.Exists(manifest))
                throw new InvalidOperationException("SDK_HIKVISION_SADP_MANIFEST_MISSING");
            using var document = JsonDocument.Parse(File.ReadAllText(manifest));
            foreach (var file in document.RootElement.GetProperty("files").EnumerateArray())
            {
                var relative = file.GetProperty("path").GetString() ?? "";
                var full = Path.GetFullPath(Path.Combine(runtime, relative));
                // Appending a separator before the prefix test means a sibling folder such as
                // "runtimeX" does not count as inside "runtime". Entries that use ".." to leave
                // the folder fail after GetFullPath.
                if (!full.StartsWith(Path.EndsInDirectorySeparator(runtime) ? runtime : runtime + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !File.Exists(full))
                    throw new InvalidOperationException("SDK_HIKVISION_SADP_MANIFEST_INVALID");
                // Convert.ToHexString produces uppercase hex, so the comparison ignores case to
                // accept lowercase hashes in the manifest.
                var actual = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(full)));
                if (!actual.Equals(file.GetProperty("sha256").GetString(), StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("SDK_HIKVISION_SADP_HASH_MISMATCH");
            }
            // These Windows flags limit later DLL searches to the default safe directories plus
            // those added through AddDllDirectory.
            SetDefaultDllDirectories(0x00001000 | 0x00000400);
            _directory = AddDllDirectory(runtime);
            if (_directory == IntPtr.Zero) throw new InvalidOperationException("SDK_HIKVISION_SADP_DIRECTORY_FAILED");
            // This changes the current directory for the whole process, not only for this object.
            if (IntPtr.Size == 8) Directory.SetCurrentDirectory(runtime);
            // The dependency DLLs are loaded first, so they are already in the process when
            // Sadp.dll is loaded.
            foreach (var pair in IntPtr.Size == 4 ? new[] { "Packet.dll", "wpcap.dll" } : new[] { "libcrypto-3-x64.dll", "libssl-3-x64.dll" })
                NativeLibrary.Load(Path.Combine(runtime, pair));
            _library = NativeLibrary.Load(Path.Combine(runtime, "Sadp.dll"));
            _callback = Receive;
            _privateSubnetCallback = ReceivePrivateSubnet;
            _subnetCallback = ReceiveSubnet;
        }

        /// <summary>
        /// Blocks for the listening period, then returns the merged native and UDP results. SADP is
        /// stopped on every exit path.
        /// </summary>
        public IReadOnlyList<DiscoveredDevice> Discover(TimeSpan duration, CancellationToken cancellationToken)
        {
            // Clearing first means only replies from this call are returned.
            _found.Clear();
            Start();
            // The managed UDP inquiry runs on the pool while the native inquiry runs, and it uses
            // the same duration and token.
            var mutualInquiry = Task.Run(() => HikSadpUdp.InquireAsync(
                LocalNetworks.Ipv4().Select(n => IPAddress.Parse(n.Address)).ToArray(),
                duration,
                cancellationToken), cancellationToken);
            try
            {
                if (Fn<NoArg>("SADP_SendInquiry")() == 0)
                    throw Error("INQUIRY");
                // DiscoveryAsking.Listen receives a callback that sends another SADP inquiry each
                // time it is invoked.
                DiscoveryAsking.Listen(duration, () => Fn<NoArg>("SADP_SendInquiry")(), cancellationToken);
                try
                {
                    // UDP socket failures and cancellations are ignored unless the caller
                    // cancelled. In that case they propagate, and native results are not returned.
                    AddFromEveryCard(mutualInquiry.GetAwaiter().GetResult());
                }
                catch (Exception error) when (
                    (error is SocketException or OperationCanceledException)
                    && !cancellationToken.IsCancellationRequested) { }
                return DiscoveryResultMerger.Merge(_found.Values);
            }
            finally { Stop(); }
        }

        /// <summary>
        /// Adds devices found by the UDP inquiry that the native callback did not report. These
        /// records carry no NativePayload, so Activate falls back to their Serial field.
        /// </summary>
        private void AddFromEveryCard(IReadOnlyList<HikSadpUdp.Device> devices)
        {
            // MACs are normalized by Mac, so "AA-BB-CC-11-22-33" and "aa:bb:cc:11:22:33" both
            // become "aabbcc112233" and match.
            var primaryKeys = _found.Values.Select(d => Mac(d.MacAddress)).ToHashSet();
            foreach (var device in devices)
            {
                if (primaryKeys.Contains(Mac(device.Mac))
                    || _found.ContainsKey(device.Address)
                    || !IPAddress.TryParse(device.Address, out var address)
                    || address.AddressFamily != AddressFamily.InterNetwork)
                {
                    continue;
                }
                // A model or serial that starts with "CS-" marks an EZVIZ device. For example,
                // "CS-C6N" becomes EZVIZ, and any other model is labelled Hikvision.
                var ezviz = device.Model.StartsWith("CS-", StringComparison.OrdinalIgnoreCase)
                            || device.Serial.StartsWith("CS-", StringComparison.OrdinalIgnoreCase);
                // Recorders are recognized by model only. "DS-7608NI" matches the "DS-7" prefix,
                // and any model that contains NVR, DVR or XVR also counts.
                var recorder = device.Model.StartsWith("DS-7", StringComparison.OrdinalIgnoreCase)
                               || device.Model.StartsWith("DS-8", StringComparison.OrdinalIgnoreCase)
                               || device.Model.StartsWith("iDS-7", StringComparison.OrdinalIgnoreCase)
                               || new[] { "NVR", "DVR", "XVR" }.Any(value => device.Model.Contains(value, StringComparison.OrdinalIgnoreCase));
                _found[device.Address] = new DiscoveredDevice
                {
                    IpAddress = device.Address,
                    Manufacturer = ezviz ? "EZVIZ" : "Hikvision",
                    BrandId = ezviz ? "ezviz" : "hikvision",
                    Model = device.Model,
                    Version = device.Firmware,
                    Name = "",
                    Serial = device.Serial,
                    Kind = recorder ? "Đầu ghi" : "Camera",
                    HttpPort = device.HttpPort,
                    SdkPort = device.CommandPort,
                    MacAddress = device.Mac,
                    Address = $"http://{device.Address}:{device.HttpPort}",
                    Source = DiscoverySource.VendorSdk,
                    AdapterId = "hikvision",
                    Confidence = "SADP Hikvision",
                    ActivationState = device.Activated
                        ? DeviceActivationState.KnownState
                        : DeviceActivationState.RequiresExplicitActivation,
                    SubnetMask = device.Mask,
                    Gateway = device.Gateway
                };
            }
        }

        /// <summary>
        /// The password must have 8 to 16 characters. The device is addressed by an ID read from
        /// the stored native record when there is one.
        /// </summary>
        public void Activate(DiscoveredDevice device, string password)
        {
            if (password.Length is < 8 or > 16)
                throw new InvalidOperationException("Mật khẩu Hikvision phải có 8–16 ký tự.");
            var source = device.NativePayload.Length > 0 ? Payload(device) : null;
            // With a native record, the serial comes from bytes 12..59 of the record. Without one,
            // it comes from the device's Serial property.
            var serial = source is null ? device.Serial : Text(source, 12, 48);
            // Bytes 894..925 are tried only when a native record exists and its serial field is
            // empty. For UDP-only devices, an empty serial stays empty and the next check throws.
            var deviceId = serial.Length > 0 || source is null ? serial : Text(source, 894, 32);
            if (deviceId.Length == 0)
                throw new InvalidOperationException("SDK_HIKVISION_SADP_DEVICE_ID_MISSING · Không đọc được số serial của thiết bị.");
            WithVisibleDevice(device, () =>
            {
                if (Fn<TwoStrings>("SADP_ActivateDevice")(deviceId, password) == 0)
                    throw Error("ACTIVATE");
            });
        }

        /// <summary>
        /// Changes the device's IPv4 settings, and also sets its ports and DHCP flag. The device is
        /// addressed by MAC.
        /// </summary>
        public void ModifyNetwork(DiscoveredDevice device, string password, string ip, string mask, string gateway, bool dhcp = false)
        {
            if (string.IsNullOrWhiteSpace(password))
                throw new InvalidOperationException("Chưa nhập mật khẩu thiết bị.");
            if (!IPAddress.TryParse(ip, out var internalIp) || internalIp.AddressFamily != AddressFamily.InterNetwork
                || !IPAddress.TryParse(mask, out var subnetMask) || subnetMask.AddressFamily != AddressFamily.InterNetwork
                || !IPAddress.TryParse(gateway, out var gatewayAddress) || gatewayAddress.AddressFamily != AddressFamily.InterNetwork)
                throw new InvalidOperationException("IP, subnet mask hoặc gateway không hợp lệ.");
            if (string.IsNullOrWhiteSpace(device.MacAddress))
                throw new InvalidOperationException("SDK_HIKVISION_SADP_MAC_MISSING");
            // A port of zero or less falls back to 8000 for the SDK and 80 for HTTP. Ports above
            // 65535 make the checked cast in Create throw OverflowException.
            var parameters = SadpNetworkParameters.Create(ip, mask, gateway, device.SdkPort > 0 ? device.SdkPort : 8000, device.HttpPort > 0 ? device.HttpPort : 80, dhcp);
            // The Reserved array must hold exactly 126 bytes, because ByValArray marshalling needs
            // the declared size.
            var result = new SadpNetworkResult { Reserved = new byte[126] };
            WithVisibleDevice(device, () =>
            {
                // On failure, the device reports in the result struct how many password tries
                // remain and how many minutes it stays locked. Error turns these into the
                // exception text.
                if (Fn<ModifyNetworkV40>("SADP_ModifyDeviceNetParam_V40")(device.MacAddress, password, ref parameters, ref result, (uint)Marshal.SizeOf<SadpNetworkResult>()) == 0)
                    throw Error("NETWORK", result.RetryModifyTime, result.SurplusLockTime);
            });
        }

        /// <summary>
        /// Clears earlier discovery results, starts SADP, and runs the action once, however the
        /// device was found. SADP is stopped afterward unless the process owns its lifetime.
        /// </summary>
        void WithVisibleDevice(DiscoveredDevice device, Action action)
        {
            _found.Clear();
            Start();
            try
            {
                if (Fn<NoArg>("SADP_SendInquiry")() == 0)
                    throw Error("INQUIRY");
                // Waits up to 6 seconds, checking every 50 ms, for a callback record that
                // DeviceProvisioningGuards.SameDevice accepts as this device.
                var until = DateTime.UtcNow.AddSeconds(6);
                while (DateTime.UtcNow < until)
                {
                    if (_found.Values.Any(value => SameDevice(value, device)))
                    {
                        action();
                        return;
                    }
                    Thread.Sleep(50);
                }
                // The /24 private-channel probe is tried first. The single-address probe runs only
                // if that fails, and either probe may throw when its inquiry cannot be sent.
                if (ProbePrivateAddress(device.IpAddress)
                    || ProbeSpecificAddress(device.IpAddress, device.SdkPort > 0 ? device.SdkPort : 8000))
                {
                    action();
                    return;
                }
                // Provisioning reaches the device by its current IP after SADP
                // has identified it on the local page. Multicast visibility
                // remains useful context, but it is not a second gate.
                action();
            }
            finally { Stop(); }
        }

        static bool SameDevice(DiscoveredDevice left, DiscoveredDevice right)
            => DeviceProvisioningGuards.SameDevice(left, right);

        /// <summary>
        /// Does nothing if already started. A 32-bit process uses the V40 entry point with one
        /// callback. A 64-bit process uses V50 with a parameter block.
        /// </summary>
        void Start()
        {
            if (_started) return;
            if (IntPtr.Size == 4)
            {
                // The second argument goes to the installNpf parameter, and zero is passed.
                if (Fn<StartV40>("SADP_Start_V40")(_callback, 0, IntPtr.Zero) == 0) throw Error("START");
                _started = true;
                return;
            }
            // The reserved arrays must match their declared SizeConst values, or marshalling
            // fails. AdapterMode is set to 2.
            var parameters = new SadpStartParameters
            {
                DeviceCallback = Marshal.GetFunctionPointerForDelegate(_callback),
                SubnetDeviceCallback = Marshal.GetFunctionPointerForDelegate(_privateSubnetCallback),
                UserData = IntPtr.Zero,
                AdapterMode = 2,
                Reserved1 = new byte[7],
                SubnetDeviceCallbackV20 = Marshal.GetFunctionPointerForDelegate(_subnetCallback),
                Reserved = new byte[1012]
            };
            if (Fn<StartV50>("SADP_Start_V50")(ref parameters) == 0) throw Error("START");
            _started = true;
        }

        /// <summary>
        /// Returns true when a private-subnet callback reports the exact address string given.
        /// </summary>
        bool ProbePrivateAddress(string ipAddress)
        {
            // Query the private SADP channel across the /24 subnet of this address.
            if (!IPAddress.TryParse(ipAddress, out var address)
                || address.AddressFamily != AddressFamily.InterNetwork)
                return false;
            _privateSubnetFound.Clear();
            var bytes = address.GetAddressBytes();
            var from = $"{bytes[0]}.{bytes[1]}.{bytes[2]}.1";
            var to = $"{bytes[0]}.{bytes[1]}.{bytes[2]}.254";
            var probe = SadpPrivateSubnetProbe.Create(from, to);
            if (Fn<InquiryPrivateSubnet>("SADP_InquirySpecificSubnet")(ref probe) == 0)
                throw Error("PRIVATE_SUBNET_INQUIRY");
            // Polls every 25 ms for 6 seconds. The check after the loop catches a reply that
            // arrives on the final sleep.
            var until = DateTime.UtcNow.AddSeconds(6);
            while (DateTime.UtcNow < until)
            {
                if (_privateSubnetFound.ContainsKey(ipAddress)) return true;
                Thread.Sleep(25);
            }
            return _privateSubnetFound.ContainsKey(ipAddress);
        }

        /// <summary>
        /// Probes one address, because start and stop are the same. Port probing is off. Returns
        /// true once the subnet callback reports that address.
        /// </summary>
        bool ProbeSpecificAddress(string ipAddress, int sdkPort)
        {
            if (!IPAddress.TryParse(ipAddress, out var address)
                || address.AddressFamily != AddressFamily.InterNetwork)
                return false;
            _subnetFound.Clear();
            var probe = SadpSubnetProbe.Create(ipAddress, ipAddress, sdkPort);
            if (Fn<InquirySpecificSubnet>("SADP_InquirySpecificSubnetAllDevice")(ref probe) == 0)
                throw Error("SUBNET_INQUIRY");
            try
            {
                var until = DateTime.UtcNow.AddSeconds(8);
                var status = new SadpSubnetStatus { Size = (uint)Marshal.SizeOf<SadpSubnetStatus>(), Reserved = new byte[6] };
                while (DateTime.UtcNow < until)
                {
                    if (_subnetFound.ContainsKey(ipAddress)) return true;
                    // The loop stops early when the status query succeeds and reports Status 2.
                    // Otherwise it runs for the full 8 seconds.
                    if (Fn<GetSubnetStatus>("SADP_GetInquirySpecificSubnetAllDeviceStatus")(ref status) != 0
                        && status.Status == 2) break;
                    Thread.Sleep(25);
                }
                return _subnetFound.ContainsKey(ipAddress);
            }
            finally { Fn<NoArg>("SADP_StopInquirySpecificSubnetAllDevice")(); }
        }

        void Stop()
        {
            // With processOwnsLifetime set, SADP keeps running and _started stays true, so later
            // Start calls do nothing.
            if (!_started || _processOwnsLifetime) return;
            try { Fn<NoArg>("SADP_Stop")(); }
            finally { _started = false; GC.KeepAlive(_callback); }
        }

        /// <summary>
        /// Runs on a native thread for each device record. The empty catch keeps exceptions from
        /// reaching native code, so a bad record is simply dropped.
        /// </summary>
        void Receive(IntPtr pointer, IntPtr user)
        {
            try
            {
                var bytes = new byte[DeviceInfoV40Size];
                Marshal.Copy(pointer, bytes, 0, bytes.Length);
                // record_type 3 is the SDK's “device down” marker, not a new camera.
                // Remove the stale row and keep zero active devices when that is all
                // the SDK reports.
                var address = Text(bytes, 80, 16);
                if (!IPAddress.TryParse(address, out var parsed) || parsed.AddressFamily != AddressFamily.InterNetwork)
                    return;
                // The down-marker check comes after the address check, so only a valid IPv4 row
                // can be removed.
                if (BitConverter.ToInt32(bytes, 272) == 3)
                {
                    _found.TryRemove(address, out _);
                    return;
                }
                var serial = Text(bytes, 12, 48);
                var deviceType = Text(bytes, 605, 64);
                // The 64-byte type field at 605 is used as the model. The 24-byte field at 276 is
                // the fallback when it is empty.
                var model = deviceType.Length > 0 ? deviceType : Text(bytes, 276, 24);
                var fieldManufacturer = Text(bytes, 797, 32);
                var ezviz = bytes[487] == 1
                            || model.StartsWith("CS-", StringComparison.OrdinalIgnoreCase)
                            || serial.StartsWith("CS-", StringComparison.OrdinalIgnoreCase);
                // A non-empty manufacturer field without "Hikvision" is treated as an OEM brand,
                // and that field's text becomes the manufacturer name. EZVIZ detection takes
                // precedence.
                var oem = !ezviz
                          && fieldManufacturer.Length > 0
                          && !fieldManufacturer.Contains("Hikvision", StringComparison.OrdinalIgnoreCase);
                var manufacturer = ezviz ? "EZVIZ" : oem ? fieldManufacturer : "Hikvision";
                var brandId = ezviz ? "ezviz" : oem ? "hikvision-oem" : "hikvision";
                var hikPort = BitConverter.ToInt32(bytes, 116);
                var httpPort = BitConverter.ToUInt16(bytes, 436);
                var channels = BitConverter.ToUInt32(bytes, 120);
                var hddCount = BitConverter.ToUInt32(bytes, 124);
                var recorder = model.StartsWith("DS-7", StringComparison.OrdinalIgnoreCase)
                               || model.StartsWith("DS-8", StringComparison.OrdinalIgnoreCase)
                               || model.StartsWith("iDS-7", StringComparison.OrdinalIgnoreCase)
                               || new[] { "NVR", "DVR", "XVR" }.Any(value => model.Contains(value, StringComparison.OrdinalIgnoreCase))
                               || (hddCount > 0 && channels > 1);
                _found[address] = new DiscoveredDevice
                {
                    IpAddress = address,
                    Manufacturer = manufacturer,
                    BrandId = brandId,
                    Model = model,
                    Version = Text(bytes, 128, 48), Name = "",
                    Serial = serial,
                    Kind = recorder ? "Đầu ghi" : "Camera",
                    HttpPort = httpPort <= 0 ? 80 : httpPort,
                    SdkPort = hikPort > 0 ? hikPort : 8000,
                    MacAddress = Text(bytes, 60, 20),
                    Address = $"http://{address}:{(httpPort <= 0 ? 80 : httpPort)}",
                    Source = DiscoverySource.VendorSdk,
                    AdapterId = "hikvision",
                    Confidence = "SADP SDK Hikvision",
                    ActivationState = bytes[459] == 1
                        ? DeviceActivationState.RequiresExplicitActivation
                        : DeviceActivationState.KnownState,
                    SubnetMask = Text(bytes, 96, 16),
                    Gateway = Text(bytes, 324, 16),
                    PasswordResetMask = bytes[433] | (bytes[484] << 8),
                    NativePayload = Convert.ToBase64String(bytes)
                };
            }
            catch { }
        }

        void ReceiveSubnet(IntPtr pointer, IntPtr user)
        {
            try
            {
                var bytes = new byte[1024];
                Marshal.Copy(pointer, bytes, 0, bytes.Length);
                var address = Text(bytes, 8, 16);
                if (IPAddress.TryParse(address, out var parsed) && parsed.AddressFamily == AddressFamily.InterNetwork)
                    _subnetFound[address] = checked((int)BitConverter.ToUInt32(bytes, 24));
            }
            catch { }
        }

        void ReceivePrivateSubnet(IntPtr pointer, IntPtr user)
        {
            try
            {
                var bytes = new byte[1368];
                Marshal.Copy(pointer, bytes, 0, bytes.Length);
                var address = Text(bytes, 196, 16);
                if (IPAddress.TryParse(address, out var parsed) && parsed.AddressFamily == AddressFamily.InterNetwork)
                    _privateSubnetFound[address] = Text(bytes, 4, 64);
            }
            catch { }
        }

        /// <summary>
        /// Reads the native last-error code and builds an exception message. Remaining lock minutes
        /// take precedence over remaining retries, and retries take precedence over the text for
        /// the code.
        /// </summary>
        InvalidOperationException Error(string action, byte retries = 0, byte lockedMinutes = 0)
        {
            var code = (uint)Fn<GetLastError>("SADP_GetLastError")();
            // With action NETWORK, code 2024 and retries 3, the message starts
            // "SDK_HIKVISION_SADP_NETWORK_2024_PASSWORD_REFUSED".
            var retry = lockedMinutes > 0
                ? $"_PASSWORD_REFUSED · Mật khẩu không đúng; thiết bị đang khóa tài khoản, còn {lockedMinutes} phút."
                : retries > 0
                    ? $"_PASSWORD_REFUSED · Mật khẩu thiết bị không đúng (thiết bị cho thử thêm {retries} lần)."
                    : " · " + (code switch
            {
                2001 => "SDK không cấp phát được tài nguyên.",
                2002 => "Dịch vụ SADP chưa khởi động.",
                2003 => "Không tìm thấy card mạng phù hợp.",
                2004 => "Không đọc được thông tin card mạng.",
                2005 => "Tham số gửi tới SDK không hợp lệ.",
                2006 => "Không mở được card mạng.",
                2007 => "Không gửi được gói tin SADP.",
                2008 => "Lệnh hệ thống của SDK thất bại.",
                2009 => "Thiết bị từ chối thao tác.",
                2010 => "Không cài hoặc khởi động được bộ lọc NPF.",
                2011 => "Thiết bị không phản hồi trong thời gian chờ.",
                2012 => "Không tạo được kết nối mạng cho SADP.",
                2013 => "Cổng SADP đang bị chương trình khác dùng (tắt công cụ SADP/iVMS đang mở).",
                2014 => "Card mạng không nhận gói SADP (multicast).",
                2015 => "Không gửi được gói SADP qua mạng.",
                2016 => "Không nhận được trả lời SADP qua mạng.",
                2017 => "Thiết bị trả dữ liệu không đọc được.",
                2018 => "Thiết bị đang bị khóa do nhập sai mật khẩu.",
                2019 => "Thiết bị chưa kích hoạt.",
                2020 => "Mật khẩu mới không đạt yêu cầu bảo mật của thiết bị.",
                2021 => "Thiết bị đã được kích hoạt.",
                2022 => "Thiết bị chưa trả khóa mã hóa (dò lại rồi thử lại).",
                2023 => "Tệp khôi phục mật khẩu đã quá hạn.",
                2024 => "Mật khẩu thiết bị không đúng.",
                2030 => "Không nạp được thư viện bắt gói tin mạng.",
                2040 => "Tiến trình không có quyền thao tác mạng cần thiết.",
                2047 => "Bộ đệm kết quả của SDK không đủ.",
                2048 => "IP hoặc subnet nằm ngoài phạm vi hợp lệ.",
                2049 => "Thiết bị không còn trong danh sách SADP.",
                2053 => "Thiết bị discovery-only chưa đăng nhập.",
                2031 => "Mã xác minh không đúng.",
                _ => "Thiết bị Hikvision từ chối thao tác (lý do không rõ)."
            });
            return new InvalidOperationException($"SDK_HIKVISION_SADP_{action}_{code}{retry}");
        }

        /// <summary>
        /// Decodes the stored record. It requires at least 1016 bytes and returns only the first
        /// 1016. Bad Base64 or a short record raises the payload-missing error.
        /// </summary>
        static byte[] Payload(DiscoveredDevice device)
        {
            try
            {
                var bytes = Convert.FromBase64String(device.NativePayload);
                if (bytes.Length >= DeviceInfoV40Size)
                    return bytes[..DeviceInfoV40Size];
            }
            catch (FormatException) { }
            throw new InvalidOperationException("SDK_HIKVISION_SADP_DISCOVERY_PAYLOAD_MISSING");
        }

        /// <summary>
        /// Decodes a fixed-size UTF-8 field, keeps the text before the first NUL, and trims it. A
        /// field holding "DS-2CD\0\0…" becomes "DS-2CD".
        /// </summary>
        static string Text(byte[] bytes, int offset, int length)
            => System.Text.Encoding.UTF8.GetString(bytes, offset, length).Split('\0')[0].Trim();

        /// <summary>
        /// Looks the export up again on every call. NativeLibrary.GetExport throws if the name is
        /// absent.
        /// </summary>
        T Fn<T>(string name) where T : Delegate
            => Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(_library, name));

        /// <summary>
        /// Stops SADP unless the process owns its lifetime. It does not free the loaded libraries
        /// or remove the DLL directory.
        /// </summary>
        public void Dispose()
        {
            Stop();
            GC.KeepAlive(_callback);
            GC.KeepAlive(_privateSubnetCallback);
            GC.KeepAlive(_subnetCallback);
        }

        /// <summary>
        /// Keeps only hex digits, lowercased, so MACs with different separators or case compare
        /// equal.
        /// </summary>
        internal static string Mac(string mac) => new(mac.Where(Uri.IsHexDigit).Select(char.ToLowerInvariant).ToArray());

        /// <summary>
        /// Parameter block for SADP_Start_V50. Field order and array sizes define the native
        /// layout, so they must not be reordered.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct SadpStartParameters
        {
            public IntPtr DeviceCallback;
            public IntPtr SubnetDeviceCallback;
            public IntPtr UserData;
            public byte AdapterMode;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7)] public byte[] Reserved1;
            public IntPtr SubnetDeviceCallbackV20;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1012)] public byte[] Reserved;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        struct SadpNetworkParameters
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] Ipv4Address;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] Ipv4SubnetMask;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] Ipv4Gateway;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)] public byte[] Ipv6Address;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)] public byte[] Ipv6Gateway;
            public ushort SdkPort;
            public byte Ipv6MaskLength;
            public byte DhcpEnabled;
            public ushort HttpPort;
            public uint SdkOverTlsPort;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 122)] public byte[] Reserved;

            /// <summary>
            /// Fills the IPv4 fields from strings, sets the IPv6 fields to "::" with prefix length
            /// 64, and converts the ports with checked casts.
            /// </summary>
            public static SadpNetworkParameters Create(string ip, string mask, string gateway, int sdkPort, int httpPort, bool dhcp = false)
                => new()
                {
                    Ipv4Address = Field(ip, 16),
                    Ipv4SubnetMask = Field(mask, 16),
                    Ipv4Gateway = Field(gateway, 16),
                    Ipv6Address = Field("::", 128),
                    Ipv6Gateway = Field("::", 128),
                    SdkPort = checked((ushort)sdkPort),
                    Ipv6MaskLength = 64,
                    DhcpEnabled = (byte)(dhcp ? 1 : 0),
                    HttpPort = checked((ushort)httpPort),
                    Reserved = new byte[122]
                };

            static byte[] Field(string value, int size)
            {
                var bytes = System.Text.Encoding.ASCII.GetBytes(value);
                if (bytes.Length >= size) throw new InvalidOperationException("SDK_HIKVISION_SADP_FIELD_TOO_LONG");
                var field = new byte[size];
                bytes.CopyTo(field, 0);
                return field;
            }
        }
        [StructLayout(LayoutKind.Sequential, Size = 128)]
        struct SadpNetworkResult
        {
            public byte RetryModifyTime;
            public byte SurplusLockTime;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 126)] public byte[] Reserved;
        }
        /// <summary>
        /// Status block for the specific-address probe. Size holds the struct's marshaled size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct SadpSubnetStatus
        {
            public uint Size;
            public byte Status;
            public byte Progress;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)] public byte[] Reserved;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct SadpPrivateSubnetProbe
        {
            public uint Size;
            public byte IpType;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] public byte[] Reserved1;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 48)] public byte[] StartIp;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 48)] public byte[] StopIp;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
            public byte[] Reserved;

            /// <summary>
            /// Size is set after construction from the marshaled size of the finished layout.
            /// </summary>
            public static SadpPrivateSubnetProbe Create(string startIp, string stopIp)
            {
                var probe = new SadpPrivateSubnetProbe
                {
                    IpType = 0,
                    Reserved1 = new byte[3],
                    StartIp = Field(startIp),
                    StopIp = Field(stopIp),
                    Reserved = new byte[128]
                };
                probe.Size = (uint)Marshal.SizeOf<SadpPrivateSubnetProbe>();
                return probe;
            }

            static byte[] Field(string value)
            {
                // Input longer than 48 ASCII bytes makes CopyTo throw ArgumentException.
                var bytes = System.Text.Encoding.ASCII.GetBytes(value);
                var field = new byte[48];
                bytes.CopyTo(field, 0);
                return field;
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        struct SadpSubnetProbe
        {
            public uint Size;
            public byte IpType;
            public byte IpProbeEnabled;
            public byte PortProbeEnabled;
            public byte Reserved2;
            public ushort SdkPort, SdkTlsPort, HttpPort, HttpsPort, StartPort, StopPort;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public byte[] Reserved1;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 48)] public byte[] StartIp;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 48)] public byte[] StopIp;
            public uint IpProbeThreads, PortProbeThreads, IpProbeInterval, PortProbeInterval;
            public uint IpProbeTimeout, PortProbeConnectTimeout, ProtocolProbeTimeout;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)] public byte[] Reserved;

            /// <summary>
            /// Enables IP probing with one thread and disables port probing. It fills in fixed
            /// default ports and timeouts, and uses the caller's SDK port.
            /// </summary>
            public static SadpSubnetProbe Create(string startIp, string stopIp, int sdkPort)
            {
                var probe = new SadpSubnetProbe
                {
                    IpType = 0,
                    IpProbeEnabled = 1,
                    PortProbeEnabled = 0,
                    SdkPort = checked((ushort)sdkPort),
                    SdkTlsPort = 8443,
                    HttpPort = 80,
                    HttpsPort = 443,
                    StartPort = 7999,
                    StopPort = 8001,
                    Reserved1 = new byte[4],
                    StartIp = Field(startIp, 48),
                    StopIp = Field(stopIp, 48),
                    IpProbeThreads = 1,
                    PortProbeThreads = 1,
                    IpProbeTimeout = 1000,
                    PortProbeConnectTimeout = 500,
                    ProtocolProbeTimeout = 5000,
                    Reserved = new byte[128]
                };
                probe.Size = (uint)Marshal.SizeOf<SadpSubnetProbe>();
                return probe;
            }

            static byte[] Field(string value, int size)
            {
                var bytes = System.Text.Encoding.ASCII.GetBytes(value);
                var field = new byte[size];
                bytes.CopyTo(field, 0);
                return field;
            }
        }

        /// <summary>
        /// Winapi selects stdcall in 32-bit processes and the platform default convention in 64-bit
        /// ones.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Winapi)] delegate void SadpDeviceCallback(IntPtr device, IntPtr user);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)] delegate void SadpSubnetDeviceCallback(IntPtr device, IntPtr user);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)] delegate int TwoStrings([MarshalAs(UnmanagedType.LPStr)] string first, [MarshalAs(UnmanagedType.LPStr)] string second);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)] delegate int NoArg();
        [UnmanagedFunctionPointer(CallingConvention.Winapi)] delegate int StartV40(SadpDeviceCallback callback, int installNpf, IntPtr user);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)] delegate int StartV50(ref SadpStartParameters parameters);
        /// <summary>
        /// CharSet.Ansi marshals the MAC and password strings as ANSI text.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Ansi)] delegate int ModifyNetworkV40(string mac, string password, ref SadpNetworkParameters parameters, ref SadpNetworkResult result, uint resultSize);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)] delegate int InquirySpecificSubnet(ref SadpSubnetProbe parameters);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)] delegate int InquiryPrivateSubnet(ref SadpPrivateSubnetProbe parameters);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)] delegate int GetSubnetStatus(ref SadpSubnetStatus status);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)] delegate int GetLastError();
    }
}
