using System.Globalization;
using DeviceDiscovery;

namespace Support;

/// <summary>
/// Reads what is typed or pasted into an address box: a bare host, host:port, or a link.
/// </summary>
internal static class AddressParser
{
    /// <summary>
    /// A link gives its host and its port when it names one (WebLink for http and https); host:port
    /// splits at its only colon when a port 1-65535 follows; anything else is the trimmed text.
    /// </summary>
    public static DeviceHost Parse(string text)
    {
        var value = (text ?? "").Trim();
        if (value.Contains("://") && Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Host.Length > 0)
            return new DeviceHost(uri.Host, uri.IsDefaultPort ? null : uri.Port, uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        var colon = value.IndexOf(':');
        if (colon > 0 && colon == value.LastIndexOf(':')
            && int.TryParse(value[(colon + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out var port) && port is >= 1 and <= 65535)
            return new DeviceHost(value[..colon], port, false);
        return new DeviceHost(value, null, false);
    }
}
