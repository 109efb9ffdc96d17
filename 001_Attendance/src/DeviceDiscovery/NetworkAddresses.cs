using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace DeviceDiscovery;

/// <summary>
/// Machine network-address enumeration for the saved connection: interface
/// and IP inspection lives here; the engine only consumes its output.
/// </summary>
public static class NetworkAddresses
{
    /// <summary>
    /// Every up, non-loopback IPv4 address with its mask and default-gateway
    /// flag, filtered and deduplicated by <see cref="DistinctByAddress"/>.
    /// </summary>
    public static IReadOnlyList<AdapterAddress> GetAdapters() => DistinctByAddress(NetworkInterface.GetAllNetworkInterfaces()
        .Where(adapter => adapter.OperationalStatus == OperationalStatus.Up
                        && adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback)
        .SelectMany(adapter =>
        {
            var properties = adapter.GetIPProperties();
            var hasGateway = properties.GatewayAddresses.Any(gateway =>
                gateway.Address.AddressFamily == AddressFamily.InterNetwork
                && !gateway.Address.Equals(IPAddress.Any));
            var hyperV = adapter.Description.Contains("Hyper-V", StringComparison.OrdinalIgnoreCase);
            // Addresses without an IPv4 mask are skipped, since subnet matching needs one.
            return properties.UnicastAddresses
                .Where(unicast => unicast.Address.AddressFamily == AddressFamily.InterNetwork
                                && unicast.IPv4Mask is not null)
                .Select(unicast => new AdapterAddress(unicast.Address.ToString(), unicast.IPv4Mask.ToString(), hasGateway, hyperV, adapter.Id));
        }));

    /// <summary>
    /// The IPv4 address the OS would use to reach <paramref name="target"/> —
    /// a UDP connect performs route selection and sends nothing — or null
    /// when no route exists.
    /// </summary>
    public static string? GetSourceAddress(IPAddress target)
    {
        try
        {
            using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // Connecting a UDP socket only selects a route and local address and sends no
            // datagram. The port merely completes the endpoint.
            socket.Connect(new IPEndPoint(target, port: 9));
            return (socket.LocalEndPoint as IPEndPoint)?.Address.ToString();
        }
        catch (SocketException)
        {
            // Raised when the OS has no route to the target.
            return null;
        }
    }

    /// <summary>
    /// True when <paramref name="endpoint"/> lies within any address's
    /// configured IPv4 subnet (by its mask).
    /// </summary>
    public static bool IsInSubnetOf(IPAddress endpoint, IReadOnlyList<AdapterAddress> addresses)
    {
        // IPv6 endpoints never match, since only IPv4 subnets are held.
        if (endpoint.AddressFamily != AddressFamily.InterNetwork)
        {
            return false;
        }

        var endpointBits = BitConverter.ToUInt32(endpoint.GetAddressBytes().Reverse().ToArray(), 0);
        return addresses.Any(address =>
            IPAddress.TryParse(address.Address, out var network)
            && IPAddress.TryParse(address.Mask, out var mask)
            && (BitConverter.ToUInt32(network.GetAddressBytes().Reverse().ToArray(), 0) & AddressToUInt(mask))
                == (endpointBits & AddressToUInt(mask)));
    }

    /// <summary>
    /// The addresses with usable local IPv4 addressing, deduplicated by
    /// address text in first-seen order. Unparseable, loopback and unspecified
    /// addresses are dropped, and a link-local (169.254) address is dropped
    /// when the same adapter still holds another, non-link-local address.
    /// </summary>
    public static IReadOnlyList<AdapterAddress> DistinctByAddress(IEnumerable<AdapterAddress> addresses)
    {
        // Materialized so the link-local test can scan the whole set while filtering it.
        var all = addresses.ToArray();
        return all
            .Where(address => IPAddress.TryParse(address.Address, out var ip)
                              && IPAddress.TryParse(address.Mask, out var mask)
                              && !IPAddress.IsLoopback(ip)
                              && !ip.Equals(IPAddress.Any)
                              && (!IsLinkLocal(address)
                                  || !all.Any(other => other.Card == address.Card && !IsLinkLocal(other))))
            .DistinctBy(address => address.Address)
            .ToArray();
    }

    /// <summary>
    /// A text prefix test, which relies on Address being in dotted-decimal form.
    /// </summary>
    internal static bool IsLinkLocal(AdapterAddress address) =>
        address.Address.StartsWith("169.254.", StringComparison.Ordinal);

    internal static uint AddressToUInt(IPAddress address) =>
        BitConverter.ToUInt32(address.GetAddressBytes().Reverse().ToArray(), 0);

    /// <summary>
    /// One IPv4 network address as configured on an operational adapter, for
    /// subnet matching. Immutable value equality.
    /// </summary>
    public sealed record AdapterAddress(string Address, string Mask, bool HasGateway, bool HyperV, string Card = "");
}
