using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;

namespace CaltaRio.Core
{
    /// <summary>The IPv4 networks a host sits on, with whether each one sees a gateway.</summary>
    /// <remarks>
    /// Only cards that are up and not loopback count, and only their IPv4 addresses that carry a
    /// mask. HasGateway records whether the card names an IPv4 gateway other than 0.0.0.0; HyperV
    /// whether the card's description names Hyper-V.
    /// </remarks>
    public static class LocalNetworks
    {
        /// <summary>
        /// Card holds the interface Id; entries sharing it, the empty default included, count as
        /// one card in Choose's link-local rule.
        /// </summary>
        public sealed record LocalNetwork(string Address, string Mask, bool HasGateway, bool HyperV, string Card = "");

        public static IReadOnlyList<LocalNetwork> Ipv4() => Choose(
            from n in NetworkInterface.GetAllNetworkInterfaces()
            where n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
            let properties = n.GetIPProperties()
            let gateway = properties.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any))
            let hyperV = n.Description.Contains("Hyper-V", StringComparison.OrdinalIgnoreCase)
            from address in properties.UnicastAddresses
            where address.Address.AddressFamily == AddressFamily.InterNetwork && address.IPv4Mask != null
            select new LocalNetwork(address.Address.ToString(), address.IPv4Mask.ToString(), gateway, hyperV, n.Id));

        /// <summary>The source address the host would use to reach <paramref name="target"/>.</summary>
        /// <remarks>
        /// A connected UDP socket sends nothing — it asks the routing table, which is the one thing
        /// that knows which card a packet should leave by.
        /// </remarks>
        public static string? SourceFor(IPAddress target)
        {
            try
            {
                using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                // Port 9 is arbitrary: Connect on UDP only picks a route. With no route it throws,
                // and the method gives null.
                socket.Connect(new IPEndPoint(target, 9));
                return (socket.LocalEndPoint as IPEndPoint)?.Address.ToString();
            }
            catch (SocketException) { return null; }
        }

        public static bool OnSameLan(IPAddress target, IReadOnlyList<LocalNetwork> networks)
        {
            if (target.AddressFamily != AddressFamily.InterNetwork) return false;   // one discovery transport, so one family
            var bits = BitConverter.ToUInt32(target.GetAddressBytes().Reverse().ToArray(), 0);
            return networks.Any(n => IPAddress.TryParse(n.Address, out var ip) && IPAddress.TryParse(n.Mask, out var mask) &&
                (BitConverter.ToUInt32(ip.GetAddressBytes().Reverse().ToArray(), 0) & Mask(mask)) == (bits & Mask(mask)));
        }

        public static IReadOnlyList<LocalNetwork> Choose(IEnumerable<LocalNetwork> candidates)
        {
            // Drop unparseable, loopback and unspecified addresses, and a link-local address on a
            // card that also holds another one; then keep one entry per address.
            var all = candidates.ToArray();
            // A link-local entry survives only on a card with nothing else; DistinctBy keeps the
            // first entry for each address.
            return all.Where(n => IPAddress.TryParse(n.Address, out var a) && IPAddress.TryParse(n.Mask, out var mask) &&
                                  !IPAddress.IsLoopback(a) && !a.Equals(IPAddress.Any)
                                  && !(LinkLocal(n) && all.Any(other => other.Card == n.Card && !LinkLocal(other)))
                           ).DistinctBy(n => n.Address).ToArray();
        }

        internal static uint Mask(IPAddress mask) => BitConverter.ToUInt32(mask.GetAddressBytes().Reverse().ToArray(), 0);

        // A link-local (APIPA) address, which a card holds when no address was assigned.
        internal static bool LinkLocal(LocalNetwork n) => n.Address.StartsWith("169.254.", StringComparison.Ordinal);
    }
}
