using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace Devices;

/// <summary>Address helpers for device replies.</summary>
public static class DeviceXmlParser
{
    /// <summary>
    /// A sort key for an address: IPv4 addresses as twelve digits (so 10.0.0.9 sorts before
    /// 10.0.0.10), anything else trimmed and lower-cased after them.
    /// </summary>
    public static string NormalizeAddress(string address)
    {
        var text = address.Trim();
        return IPAddress.TryParse(text, out var ip) && ip.AddressFamily == AddressFamily.InterNetwork
            ? string.Concat(ip.GetAddressBytes().Select(part => part.ToString("D3", CultureInfo.InvariantCulture)))
            : "~" + text.ToLowerInvariant();
    }
}
