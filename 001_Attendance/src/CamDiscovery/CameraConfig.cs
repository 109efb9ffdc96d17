/*
 * Holds one camera's connection settings as an immutable record. `Validate` checks them and throws
 * `ArgumentException` with a resource message at the first rule that fails. ONVIF cameras need a
 * device or stream address. Every other transport needs a host, ports and a channel. Any address
 * that is given is also passed to `EndpointUris.ParseEndpoint`.
 */
namespace CamDiscovery;

using System;
using CaltaRio.Core;
using DeviceDiscovery;

/// <summary>
/// Connection settings of one camera, either by device/stream address or through a vendor SDK.
/// </summary>
public sealed record CameraConfig
{
    /// <summary>
    /// A with-expression copies every property, so a modified copy keeps the same Id as the record
    /// it came from.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; init; } = Resources.Messages.DefaultCameraName();
    public string BrandId { get; init; } = Resources.Messages.DefaultBrandId();
    public string DeviceUrl { get; init; } = Resources.Messages.Empty();
    public string RtspUrl { get; init; } = Resources.Messages.Empty();
    public string Username { get; init; } = Resources.Messages.Empty();
    public string Password { get; init; } = Resources.Messages.Empty();
    public string ProfileToken { get; init; } = Resources.Messages.Empty();
    public CameraTransport Transport { get; init; }
    public string SdkHost { get; init; } = Resources.Messages.Empty();
    public int SdkPort { get; init; }
    public int HttpPort { get; init; } = 80;
    public int SdkChannel { get; init; } = 1;
    public bool SdkSubstream { get; init; }

    /// <summary>
    /// Returns only `Name`, replacing the record's generated text that lists every property.
    /// </summary>
    public override string ToString() => Name;

    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(Name) || Name.Length > 100)
            throw new ArgumentException(Resources.Messages.CameraNameInvalid());
        // Catches a transport made by casting an integer that matches no enum member.
        if (!Enum.IsDefined(Transport))
            throw new ArgumentException(Resources.Messages.TransportInvalid());
        if (Transport == CameraTransport.Onvif && string.IsNullOrWhiteSpace(DeviceUrl) && string.IsNullOrWhiteSpace(RtspUrl))
            throw new ArgumentException(Resources.Messages.DeviceUrlRequired());
        // Any transport other than Onvif is checked as an SDK endpoint. The colon test rejects
        // host:port strings and IPv6 literals in `SdkHost`. `SdkPort` 0, `HttpPort` 70000 or
        // `SdkChannel` 257 each fail the range checks.
        if (Transport != CameraTransport.Onvif &&
            (Uri.CheckHostName(SdkHost) == UriHostNameType.Unknown || SdkHost.Contains(':') ||
             SdkPort is < 1 or > 65535 || HttpPort is < 1 or > 65535 || SdkChannel is < 1 or > 256))
            throw new ArgumentException(Resources.Messages.SdkEndpointInvalid());

        // Runs for every transport, even though only ONVIF requires an address. The flag is true
        // only for the stream address, and anything `ParseEndpoint` throws leaves `Validate`
        // unhandled.
        if (DeviceUrl.Length > 0) EndpointUris.ParseEndpoint(DeviceUrl, false);
        if (RtspUrl.Length > 0) EndpointUris.ParseEndpoint(RtspUrl, true);

        if (Username.Length > 256 || Password.Length > 1024)
            throw new ArgumentException(Resources.Messages.CredentialsTooLong());
    }
}
