/*
 * Checks user-entered ONVIF and stream URLs, keeps device-reported endpoints on the host already
 * in use while refusing an HTTPS-to-HTTP downgrade, and can put credentials into a stream URL.
 */
namespace CaltaRio.Core;

/// <summary>Giữ host/scheme ổn định khi thiết bị LAN trả về địa chỉ khác với địa chỉ đã kết nối.</summary>
public static class EndpointPolicy
{
    public static Uri ValidateInput(string value, bool stream)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || string.IsNullOrWhiteSpace(uri.Host)) throw new ArgumentException("Địa chỉ không hợp lệ.");
        if (!(stream ? new[] { "rtsp", "rtsps" } : new[] { "http", "https" }).Contains(uri.Scheme)) throw new ArgumentException(stream ? "Luồng phải dùng rtsp:// hoặc rtsps://." : "ONVIF phải dùng http:// hoặc https://.");
        if (uri.UserInfo.Length > 0) throw new ArgumentException("Nhập tài khoản/mật khẩu ở ô riêng, không đặt trong URL.");
        if (uri.Fragment.Length > 0) throw new ArgumentException("URL không được có fragment (#).");
        return uri;
    }

    /// <summary>
    /// A reported ONVIF URL on another host takes the device's host and port and keeps its own
    /// path, while a stream URL takes only the host and keeps its port. The downgrade check runs
    /// after this rewrite.
    /// </summary>
    public static Uri ValidateDeviceEndpoint(Uri device, string value, bool stream = false)
    {
        var uri = ValidateInput(value, stream);
        if (!uri.IdnHost.Equals(device.IdnHost, StringComparison.OrdinalIgnoreCase))
            uri = new UriBuilder(uri) { Host = device.Host, Port = stream ? uri.Port : device.Port }.Uri;
        if (device.Scheme == "https" && uri.Scheme == "http") throw new InvalidOperationException("Thiết bị yêu cầu hạ kết nối HTTPS xuống HTTP.");
        return uri;
    }

    /// <summary>
    /// An empty username returns the URL unchanged; otherwise both parts are percent-escaped before
    /// they are set as user info.
    /// </summary>
    public static Uri AuthenticatedStream(Uri stream, string username, string password)
        => username.Length == 0 ? stream : new UriBuilder(stream) { UserName = Uri.EscapeDataString(username), Password = Uri.EscapeDataString(password) }.Uri;
}
