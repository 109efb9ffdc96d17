/*
 * Scans a recorder's network for candidate devices page by page and builds connection settings for
 * a chosen one. ScanDevicesAsync opens a client, loads the addresses already on the recorder's
 * slots into an AddressFilter, then fetches pages, de-duplicating devices until the page limit, an
 * empty first page or two stalled pages in a row. Each page's count of new devices is appended to
 * PageCountsByDevice under the config's Id. CollectDeviceDataAsync shares one client with the scan
 * and reshapes its progress reports. The static constructor reads the page limit from an
 * environment variable.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.Recovery;
using CaltaRio.Core;
using D;
using Device = D.SlotListItem;
using Localization;

namespace Support;

internal static partial class DeviceCatalog
{
    public const string UnsupportedFeatureMessage = "Thiết bị không hỗ trợ tính năng này.";

    /// <summary>
    /// Set once in the static constructor; zero or a negative value skips the page loop, so a scan
    /// returns no devices.
    /// </summary>
    public static int MaxPageCount;

    /// <summary>
    /// For each config Id, the number of new devices each page of the latest scan added; a scan
    /// resets its entry to empty, then grows it by one element per page.
    /// </summary>
    public static readonly ConcurrentDictionary<Guid, int[]> PageCountsByDevice;

    /// <summary>
    /// Onvif is absent here but present in IsSupportedTransport, so ScanDevicesAsync rejects Onvif
    /// configs.
    /// </summary>
    public static bool IsStreamingTransport(CameraConfig config)
    {
        CameraTransport transport = config.Transport;
        bool result;
        if (transport == CameraTransport.HikvisionSdk || transport == CameraTransport.HikvisionIsapi || transport == CameraTransport.Gb28181)
        {
            result = true;
        }
        else
        {
            result = false;
        }
        return result;
    }

    public static bool IsSupportedTransport(CameraConfig config)
    {
        CameraTransport transport = config.Transport;
        bool result;
        if (transport == CameraTransport.HikvisionSdk || transport == CameraTransport.HikvisionIsapi || transport == CameraTransport.Gb28181 || transport == CameraTransport.Onvif)
        {
            result = true;
        }
        else
        {
            result = false;
        }
        return result;
    }

    /// <summary>
    /// Throws NotSupportedException before calling connect when the transport is not a streaming
    /// one.
    /// </summary>
    public static async Task<IReadOnlyList<Device>> ScanDevicesAsync(CameraConfig config, Func<CancellationToken, Task<ProbeResult>> connect, CancellationToken token, IProgress<IReadOnlyList<Device>>? progress = null)
    {
        if (!IsStreamingTransport(config))
        {
            throw new NotSupportedException(StringTable.UnsupportedTransportMessage());
        }
        AddressFilter disabledSet = new AddressFilter();
        ProbeResult iClient = await connect(token);
        var text = await LoadPageNamesAsync(config, iClient, token);
        // The registered addresses, compared case-insensitively, that every report and the result
        // leave out.
        disabledSet.SeenAddresses = text.ToHashSet(System.StringComparer.OrdinalIgnoreCase);
        System.Collections.Generic.List<Device> list = new System.Collections.Generic.List<Device>();
        HashSet<string> hashSet = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        PageCountsByDevice[config.Id] = System.Array.Empty<int>();
        int stalledPages = 0;
        for (int page = 0; page < MaxPageCount; page++)
        {
            IEnumerable<Device> pageDevices = await iClient.FetchNextPageAsync(token);
            int added = 0;
            foreach (Device device in pageDevices)
            {
                // Two entries count as one device only when address, protocol, MAC, serial,
                // manufacturer and model all match, ignoring case, so a device repeated on later
                // pages is added once.
                string item = System.String.Join('|', device.Address, device.Protocol, device.Mac, device.Serial, device.Manufacturer, device.Model);
                if (hashSet.Add(item))
                {
                    list.Add(device);
                    added++;
                }
            }
            // Builds a new array from the stored counts plus this page's count, rather than
            // changing the stored array in place.
            PageCountsByDevice[config.Id] = [.. System.Collections.Generic.CollectionExtensions.GetValueOrDefault(PageCountsByDevice, config.Id, System.Array.Empty<int>()), added];
            if (added > 0)
            {
                // Reports the whole accumulated list, filtered and ordered, not only this page's
                // additions.
                progress?.Report(disabledSet.FilterNewDevices(list));
            }
            // A page is stalled when its new devices make up at most 2% of the total collected so
            // far. With 98 collected, a page adding 2 gives 2×50=100 ≤ 100 and is stalled, while
            // adding 3 gives 150 > 101 and resets the run. A page adding none is always stalled.
            stalledPages = ((added * 50 <= list.Count) ? (stalledPages + 1) : 0);
            // An empty first page stops the scan at once, and two stalled pages in a row also stop
            // it.
            if ((list.Count == 0 && page == 0) || stalledPages == 2)
            {
                break;
            }
        }
        return disabledSet.FilterNewDevices(list);
    }

    /// <summary>The addresses of the devices already on the recorder's slots.</summary>
    public static async Task<IReadOnlyList<string>> LoadPageNamesAsync(CameraConfig config, ProbeResult client, CancellationToken token)
        => (await client.GetLineupAsync(false, token)).Select(device => device.Address).Where(address => address.Length > 0).ToArray();

    /// <summary>
    /// What a recorder knows of its network: the addresses its search found, those devices, a warning when its
    /// transport can't search, and the addresses already on its slots. The progress hears every page that adds devices.
    /// </summary>
    public static async Task<(IReadOnlyList<string> Found, IReadOnlyList<Device> Devices, string? Warning, IReadOnlyList<string> Registered)> CollectDeviceDataAsync(
        CameraConfig config, CancellationToken token, IProgress<(IReadOnlyList<string>, IReadOnlyList<Device>, IReadOnlyList<string>)>? progress)
    {
        // The one client is disposed on return. Registered addresses are loaded before the
        // transport check, so unsupported configs still report them alongside the warning.
        using var client = new ProbeResult(config);
        IReadOnlyList<string> registered = await LoadPageNamesAsync(config, client, token);
        if (!IsStreamingTransport(config))
            return (Array.Empty<string>(), Array.Empty<Device>(), StringTable.UnsupportedTransportMessage(), registered);
        var pages = new ActionProgress<IReadOnlyList<Device>>(devices => progress?.Report((devices.Select(device => device.Address).ToArray(), devices, registered)));
        // The connect delegate hands back the client that is already open instead of opening a
        // second one.
        IReadOnlyList<Device> found = await ScanDevicesAsync(config, _ => Task.FromResult(client), token, pages);
        return (found.Select(device => device.Address).ToArray(), found, null, registered);
    }

    public static ConnectionSettings BuildDeviceEntry(CameraConfig config, Device candidate, int port, string account, string password)
    {
        string protocol = ProtocolMapper.ResolveProtocol(config.Transport, candidate.Protocol);
        // Keeps the candidate's own port only when the resolved protocol is unchanged and that
        // port is positive; otherwise it uses the transport's default port for that protocol.
        int port2 = ((protocol == candidate.Protocol && candidate.Port > 0) ? candidate.Port : ProtocolMapper.GetDefaultPort(config.Transport, protocol));
        string[] source = new string[3] { candidate.Name, candidate.Model, StringTable.PortLabelPrefix() + port.ToString(StringTable.PortLabelFormat()) };
        // Uses the first of name, model and port label that is not blank, trimmed, then cut to 32
        // characters.
        string text = source.First((string name) => name.Trim().Length > 0).Trim();
        return new ConnectionSettings(port, (text.Length > 32) ? text.Substring(0, 32) : text, protocol, candidate.Address, port2, account, password, StringTable.StringAt2(), StringTable.StringAt2(), 0, StringTable.StringAt2(), 0, 0);
    }

    static DeviceCatalog()
    {
        // An unset or non-numeric variable gives 6; any integer that parses is used as it stands.
        MaxPageCount = (int.TryParse(System.Environment.GetEnvironmentVariable(StringTable.PageCountVariable()), out var resultingValue) ? resultingValue : 6);
        PageCountsByDevice = new ConcurrentDictionary<Guid, int[]>();
    }

    /// <summary>
    /// Calls the delegate straight away on the reporting thread, unlike Progress&lt;T&gt;, which
    /// posts to a captured synchronization context.
    /// </summary>
    private sealed class ActionProgress<T> : IProgress<T>
    {
        private readonly Action<T> report;

        public ActionProgress(Action<T> report)
        {
            this.report = report;
        }

        public void Report(T value)
        {
            report(value);
        }
    }

    /// <summary>
    /// SeenAddresses must be assigned before FilterNewDevices is called, and matching follows that
    /// set's own comparer.
    /// </summary>
    private sealed class AddressFilter
    {
        public HashSet<string> SeenAddresses;

        public IReadOnlyList<Device> FilterNewDevices(IEnumerable<Device> devices)
        {
            return DeviceOrdering.Apply(devices.Where(IsNewDevice)).ToArray();
        }

        private bool IsNewDevice(Device device)
        {
            return !SeenAddresses.Contains(device.Address);
        }
    }
}
