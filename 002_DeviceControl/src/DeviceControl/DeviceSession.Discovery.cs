using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using CaltaRio.Core;

namespace DeviceControl;

/// <summary>
/// The callbacks of the SDK's device search: each found device arrives as the SDK's network-info
/// record (the same 1120-byte record InitializeDevice sends back), which is read into a
/// DiscoveredDevice that keeps the record itself as NativePayload.
/// </summary>
public sealed partial class DeviceSession : IPlaybackSource, IDisposable
{
    private const int DiscoveryRecordSize = 1120;

    private sealed class DeviceEnumerator
    {
        public DeviceSession owner;
        public ConcurrentDictionary<string, DiscoveredDevice> devices;
        public List<long> handles;
        public List<NativeDeviceFound> adapterHandles;
        public NativeDeviceFound probeCallback;
        public (string, string)[] adapters;

        internal void OnDeviceFound(nint device, nint user) => Add(ReadDiscovered(device, null));

        internal void Add(DiscoveredDevice found)
        {
            if (found != null) devices[found.MacAddress.Length > 0 ? found.MacAddress : found.IpAddress] = found;
        }

        /// <summary>Starts one broadcast search per local card.</summary>
        internal void ProbeAdapters()
        {
            foreach (var (address, _) in adapters)
            {
                long handle = owner.GetMainExport<NativeStartDiscovery>("CLIENT_StartSearchDevices").Invoke(probeCallback, IntPtr.Zero, address);
                if (handle != 0)
                {
                    lock (handles) handles.Add(handle);
                }
            }
        }

        internal int CountDevices() => devices.Count;

        internal int GetDeviceCount() => devices.Count;

        /// <summary>Stops the running searches and asks again, so devices that missed the first inquiry answer.</summary>
        internal void ReleaseHandles()
        {
            long[] running;
            lock (handles)
            {
                running = handles.ToArray();
                handles.Clear();
            }
            foreach (long id in running) _ = owner.GetMainExport<NativeHandleCall>("CLIENT_StopSearchDevices").Invoke(id);
            ProbeAdapters();
        }
    }

    private sealed class TupleAdapterCallback
    {
        public DeviceEnumerator owner;
        public (string, string) adapterTuple;

        internal void OnDeviceFound(nint device, nint user) => owner.Add(ReadDiscovered(device, adapterTuple.Item1));
    }

    private sealed class BagDeviceParser
    {
        public string localAddress;
        public ConcurrentBag<DiscoveredDevice> deviceBag;

        internal void ParseInto(nint device, nint user)
        {
            DiscoveredDevice found = ReadDiscovered(device, localAddress);
            if (found != null) deviceBag.Add(found);
        }
    }

    /// <summary>
    /// Reads the SDK's record: address 4, port 68, mask 72, gateway 136, MAC 200, type 240,
    /// serial 364, firmware 412, model 540 (else the type), vendor 572, name 700, web port 796, init state 876
    /// (1 not initialised, 2 initialised, 0 a device without that step), password reset ways 877.
    /// </summary>
    private static DiscoveredDevice ReadDiscovered(nint record, string localAddress)
    {
        if (record == IntPtr.Zero) return null;
        byte[] bytes = new byte[DiscoveryRecordSize];
        Marshal.Copy(record, bytes, 0, bytes.Length);
        string address = Text(bytes, 4, 64);
        if (!IPAddress.TryParse(address, out IPAddress ip)) return null;
        string model = Text(bytes, 540, 32);
        string name = Text(bytes, 700, 64);
        int web = BitConverter.ToUInt16(bytes, 796) is > 0 and var port ? port : 80;
        // Brand, adapter, kind and the default SDK port come from the catalogue, as for every
        // vendor-SDK discovery.
        return BrandCatalog.NormalizeDiscovery(new DiscoveredDevice
        {
            IpAddress = address,
            Address = $"http://{address}:{web}",
            SdkPort = BitConverter.ToInt32(bytes, 68),
            SubnetMask = Text(bytes, 72, 64),
            Gateway = Text(bytes, 136, 64),
            MacAddress = Text(bytes, 200, 40),
            Serial = Text(bytes, 364, 48),
            Version = Text(bytes, 412, 128),
            Model = model.Length > 0 ? model : Text(bytes, 240, 32),
            Manufacturer = Text(bytes, 572, 128) is { Length: > 0 } vendor ? vendor : "Dahua",
            BrandId = "dahua",
            Name = name.Length > 0 ? name : model,
            HttpPort = web,
            ActivationState = (bytes[876] & 3) switch { 1 => DeviceActivationState.Inactive, 2 => DeviceActivationState.Active, _ => DeviceActivationState.Legacy },
            PasswordResetMask = bytes[877],
            Source = DiscoverySource.VendorSdk,
            AdapterId = "dahua",
            Confidence = "SDK Dahua",
            LocalAddress = localAddress ?? LocalNetworks.SourceFor(ip) ?? string.Empty,
            NativePayload = Convert.ToBase64String(bytes),
        });
    }

    private static string Text(byte[] bytes, int offset, int length)
    {
        int end = Array.IndexOf(bytes, (byte)0, offset, length);
        return Encoding.UTF8.GetString(bytes, offset, (end < 0 ? offset + length : end) - offset).Trim();
    }
}
