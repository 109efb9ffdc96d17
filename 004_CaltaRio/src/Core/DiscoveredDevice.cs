/*
 * Holds one discovered network device as a record with display-ready default labels, and derives
 * read-only text properties from its flags and enums for showing in lists.
 */
namespace CaltaRio.Core;

/// <summary>
/// Record equality compares every property, so changing a settable property such as IsSelected or
/// Name changes the record's equality and hash code.
/// </summary>
public sealed record DiscoveredDevice
{
    public bool IsSelected { get; set; }

    public string IpAddress { get; init; } = "";
    public string Manufacturer { get; init; } = "Chưa xác định";
    public string BrandId { get; init; } = "auto";
    public string Model { get; init; } = "";
    public string Version { get; init; } = "";
    public string Name { get; set; } = "Thiết bị";
    public string Kind { get; set; } = "Chưa xác định";
    public int HttpPort { get; set; } = 80;
    public int SdkPort { get; set; }
    public string MacAddress { get; set; } = "";
    public string Serial { get; set; } = "";
    public string EndpointId { get; init; } = "";
    public bool Onvif { get; init; }
    public string Address { get; set; } = "";
    public DiscoverySource Source { get; init; }
    public string AdapterId { get; init; } = "onvif";
    public string Confidence { get; init; } = "Quảng bá WS-Discovery";

    public DeviceActivationState ActivationState { get; init; }

    public string SubnetMask { get; set; } = "";
    public string Gateway { get; set; } = "";
    public string LocalAddress { get; set; } = "";
    /// <summary>
    /// Declared nullable but starts as an empty string, so it is null only if null is assigned.
    /// </summary>
    public string? NewIpAddress { get; set; } = "";
    public string? OperationResult { get; set; } = "";
    public int PasswordResetMask { get; init; }

    public string NativePayload { get; init; } = "";

    public bool IpConflict { get; init; }

    public string OnvifText =>
        Onvif
            ? "Có"
            : "Không";

    /// <summary>
    /// Any other state, including an undefined enum value, falls through to the last label.
    /// </summary>
    public string ActivationText => ActivationState switch
    {
        DeviceActivationState.Inactive => "Chưa kích hoạt",
        DeviceActivationState.Active => "Đã kích hoạt",
        DeviceActivationState.Legacy => "Thiết bị cũ",
        _ => "Chưa rõ"
    };

    /// <summary>
    /// Every source except VendorSdk reads as ONVIF, including any source value added later.
    /// </summary>
    public string SourceText =>
        Source != DiscoverySource.VendorSdk
            ? "ONVIF"
            : "SDK";

    /// <summary>
    /// With the defaults and no address set, this gives the default name, the dash, and nothing
    /// after it.
    /// </summary>
    public override string ToString() => Name + " — " + IpAddress;
}
