/*
 * Finds devices on the local network by broadcasting a NUL-terminated JSON query to UDP port 37020
 * and reading back XML reports. DiscoverAsync builds the query and a callback that fills a
 * MAC-keyed dictionary. RunDiscoveryAsync owns the socket, starts a background sender that repeats
 * the query on each source address, and receives until the timeout fires. The callback's return
 * value decides whether receiving stops early.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;
using System.Xml;

namespace DeviceDiscovery;

public static class DeviceScanner
{
    public sealed record DeviceInfo(
        string Mac,
        string Address,
        string Mask,
        string Gateway,
        bool Dhcp,
        string Model,
        string Serial,
        string Firmware,
        bool Activated,
        int CommandPort,
        int HttpPort);

    private const int SioUdpConnReset = unchecked((int)0x9800000C);

    private static readonly IPEndPoint AmpBroadcastEp =
        new(IPAddress.Parse("255.255.255.255"), 37020);

    public static async Task<IReadOnlyList<DeviceInfo>> DiscoverAsync(
        IReadOnlyList<IPAddress> sourceAddresses, TimeSpan timeout, CancellationToken cancellationToken)
    {
        // Keyed case-insensitively, so "aa-bb" and "AA-BB" count as one device and only the first
        // report for it is kept.
        var devicesByMac = new Dictionary<string, DeviceInfo>(StringComparer.OrdinalIgnoreCase);

        // One UUID is generated per call, so every repeated round carries the same query text.
        var query = $"{{\"Command\":\"DISCORER\",\"Rqst\":\"READ\",\"UUID\":\"{Guid.NewGuid().ToString().ToUpperInvariant()}\"}}\0";
        var queries = Enumerable.Repeat(query, CaltaRio.Core.DiscoveryAsking.Rounds(timeout)).ToArray();
        await RunDiscoveryAsync(sourceAddresses, queries, timeout, cancellationToken, root =>
        {
            if (root.Name.LocalName != "Report" || GetChildValue(root, "Command") != "DISCORER")
                return false;

            var mac = GetChildValue(root, "MAC");
            // Reports without a MAC cannot be deduplicated and are dropped.
            if (mac.Length == 0 || devicesByMac.ContainsKey(mac))
                return false;

            devicesByMac[mac] = new DeviceInfo(
                Mac: mac,
                Address: GetChildValue(root, "Addr"),
                Mask: GetChildValue(root, "Mask"),
                Gateway: GetChildValue(root, "GWAddr"),
                Dhcp: GetChildValue(root, "DHCP") == "1",
                Model: GetChildValue(root, "Model"),
                Serial: GetChildValue(root, "Serial"),
                Firmware: GetChildValue(root, "Firmware"),
                Activated: GetChildValue(root, "Activate") != "0",
                CommandPort: int.TryParse(GetChildValue(root, "Port"), out var commandPort) ? commandPort : 8000,
                HttpPort: int.TryParse(GetChildValue(root, "Web_Port"), out var httpPort) ? httpPort : 80);
            // Always false, so the receive loop never stops early and keeps collecting until the
            // timeout.
            return false;
        });
        return devicesByMac.Values.ToArray();
    }

    private static async Task RunDiscoveryAsync(
        IReadOnlyList<IPAddress> sourceAddresses,
        IReadOnlyList<string> queries,
        TimeSpan timeout,
        CancellationToken cancellationToken,
        Func<XElement, bool> onReport)
    {
        // Local timeout cancellation stops receive/send setup without cancelling callers' broader work.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Bound to the discovery port on all interfaces with address reuse, so broadcast replies
        // to 37020 reach this socket even if another listener shares the port.
        using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        socket.Bind(new IPEndPoint(IPAddress.Any, AmpBroadcastEp.Port));
        socket.EnableBroadcast = true;
        socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 1);
        foreach (var sourceAddress in sourceAddresses)
        {
            try
            {
                socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership,
                    new MulticastOption(AmpBroadcastEp.Address, sourceAddress));
            }
            catch (SocketException)
            {
            }
        }
        // Passing four zero bytes (false) to this control code keeps ICMP port-unreachable replies
        // from surfacing as receive errors on Windows.
        if (OperatingSystem.IsWindows())
            socket.IOControl(SioUdpConnReset, new byte[4], null);
        timeoutCts.CancelAfter(timeout);
        // Sending runs concurrently with receiving; faults are observed and discarded, while a
        // Task.Delay cancelled by the timeout ends it as cancelled rather than faulted.
        _ = SendProbesAsync().ContinueWith(
            task => task.Exception,
            TaskContinuationOptions.OnlyOnFaulted);
        // 64 KiB covers the largest possible UDP datagram.
        var buffer = new byte[65536];
        while (true)
        {
            try
            {
                var received = await socket.ReceiveFromAsync(buffer, SocketFlags.None,
                    new IPEndPoint(IPAddress.Any, 0), timeoutCts.Token);
                XElement message;
                try
                {
                    message = XElement.Parse(Encoding.UTF8.GetString(buffer, 0, received.ReceivedBytes));
                }
                catch (XmlException)
                {
                    // Non-XML datagrams, such as a looped-back JSON probe, are skipped.
                    continue;
                }
                if (!onReport(message))
                    continue;
                break;
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // Only the local timeout ends the loop quietly; if the caller's token was
                // cancelled the exception propagates.
                break;
            }
        }

        async Task SendProbesAsync()
        {
            for (var i = 0; i < queries.Count; i++)
            {
                if (i > 0)
                    await Task.Delay(CaltaRio.Core.DiscoveryAsking.Every, timeoutCts.Token);
                foreach (var sourceAddress in sourceAddresses)
                {
                    try
                    {
                        // The outgoing interface option is set per address before each send, so
                        // sends must stay sequential on this shared socket.
                        socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface,
                            sourceAddress.GetAddressBytes());
                        await socket.SendToAsync(Encoding.UTF8.GetBytes(queries[i]), SocketFlags.None,
                            AmpBroadcastEp, timeoutCts.Token);
                    }
                    catch (SocketException)
                    {
                    }
                }
            }
        }
    }

    /// <summary>
    /// Matches the first direct child by local name, ignoring namespaces, and trims it;
    /// "&lt;Port&gt; 8000 &lt;/Port&gt;" gives "8000", a missing child gives "".
    /// </summary>
    private static string GetChildValue(XElement element, string name) =>
        element.Elements().FirstOrDefault(child => child.Name.LocalName == name)?.Value.Trim() ?? string.Empty;
}
