/*
 * Defines the camera connection settings record and the small media-profile and device-information
 * records used alongside it. CameraConfig holds connection details for either ONVIF or an SDK
 * transport. Validate checks those details by transport and passes any non-empty URL to
 * EndpointPolicy.ValidateInput, with the second argument true only for the RTSP address.
 */
namespace CaltaRio.Core;

public sealed record CameraConfig {
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; init; } = "Camera";
    public string BrandId { get; init; } = "auto";
    public string DeviceUrl { get; init; } = "";
    public string RtspUrl { get; init; } = "";
    public string Username { get; init; } = "";
    public string Password { get; init; } = "";
    public string ProfileToken { get; init; } = "";
    public CameraTransport Transport { get; init; } = CameraTransport.Onvif;
    public string SdkHost { get; init; } = "";
    /// <summary>
    /// Port 0 fails Validate for any non-ONVIF transport, so an SDK camera must set its port
    /// explicitly.
    /// </summary>
    public int SdkPort { get; init; } = 0;
    public int HttpPort { get; init; } = 80;
    public int SdkChannel { get; init; } = 1;
    public bool SdkSubstream { get; init; }
    public override string ToString() => Name;
    /// <summary>The SDK host, else the host of the device or RTSP address; empty when none has one.</summary>
    public string Host => !string.IsNullOrWhiteSpace(SdkHost) ? SdkHost : Uri.TryCreate(DeviceUrl, UriKind.Absolute, out var device) && device.Host.Length > 0 ? device.Host : Uri.TryCreate(RtspUrl, UriKind.Absolute, out var rtsp) ? rtsp.Host : "";
    // Device channels are numbered 1–256, the range Validate allows for SdkChannel.
    public bool HasChannelOnDevice(int channel) => channel is >= 1 and <= 256;
    /// <summary>
    /// Rules run in order, and the first one that fails throws ArgumentException; ONVIF configs
    /// skip the SDK host, port and channel checks entirely.
    /// </summary>
    public void Validate() {
        if (string.IsNullOrWhiteSpace(Name) || Name.Length > 100) throw new ArgumentException("Tên camera phải có 1–100 ký tự.");
        if (!Enum.IsDefined(Transport)) throw new ArgumentException("Kiểu kết nối không hợp lệ.");
        if (Transport == CameraTransport.Onvif && string.IsNullOrWhiteSpace(DeviceUrl) && string.IsNullOrWhiteSpace(RtspUrl)) throw new ArgumentException("Nhập địa chỉ ONVIF hoặc RTSP.");
        // The colon test rejects a host given with a port, such as "cam:8000", and also IPv6
        // literals, which CheckHostName would otherwise accept.
        if (Transport != CameraTransport.Onvif && (Uri.CheckHostName(SdkHost) == UriHostNameType.Unknown || SdkHost.Contains(':') || SdkPort is < 1 or > 65535 || HttpPort is < 1 or > 65535 || SdkChannel is < 1 or > 256)) throw new ArgumentException("SDK cần host hợp lệ, cổng SDK/HTTP 1–65535 và kênh 1–256.");
        // Empty URLs are allowed here; the ONVIF rule above already requires at least one of the
        // two.
        if (DeviceUrl.Length > 0) EndpointPolicy.ValidateInput(DeviceUrl, false);
        if (RtspUrl.Length > 0) EndpointPolicy.ValidateInput(RtspUrl, true);
        if (Username.Length > 256 || Password.Length > 1024) throw new ArgumentException("Thông tin đăng nhập quá dài.");
    }
}

/// <summary>
/// A non-positive width or height drops the resolution, so ("t","Main","H264",0,0,false) prints
/// "Main · H264".
/// </summary>
public sealed record MediaProfile(string Token,string Name,string Encoding,int Width,int Height,bool HasPtz,string Source="",int Channel=0){ public override string ToString()=>Width<=0||Height<=0?Name+" · "+Encoding:$"{Name} · {Encoding} · {Width}×{Height}"; }
/// <summary>
/// Kind defaults to empty; the two constants are its named values.
/// </summary>
public sealed record DeviceInformation(string Manufacturer,string Model,string Firmware,string Serial,string Kind=""){public const string Recorder="recorder";public const string Camera="camera";}
