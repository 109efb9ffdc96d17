/*
 * Holds one device found by network discovery. Most fields are init-only, with text defaults taken
 * from the resource messages, while IsSelected, NewIpAddress and OperationResult can still be set
 * afterwards. Computed properties turn the ONVIF flag, activation state and source into display
 * text.
 */
using CaltaRio.Core;

namespace CamDiscovery;

/// <summary>
/// Being a record, two instances are equal only when every property matches, so changing a settable
/// property also changes equality.
/// </summary>
public sealed record DiscoveredDevice
{
    public bool IsSelected { get; set; }
    public string IpAddress { get; init; } = string.Empty;
    public string? Manufacturer { get; init; } = Resources.Messages.DefaultDeviceField;
    public string? BrandId { get; init; } = Resources.Messages.DefaultBrandId;
    public string? Model { get; init; } = string.Empty;
    public string? Version { get; init; } = string.Empty;
    public string? Name { get; init; } = Resources.Messages.DefaultDeviceName;
    public string? Kind { get; init; } = Resources.Messages.DefaultDeviceField;
    public int HttpPort { get; init; } = 80;
    /// <summary>
    /// Unlike HttpPort, which falls back to 80, SdkPort is 0 when not given.
    /// </summary>
    public int SdkPort { get; init; }
    public string? MacAddress { get; init; } = string.Empty;
    public string? Serial { get; init; } = string.Empty;
    public string? EndpointId { get; init; } = string.Empty;
    public bool Onvif { get; init; }
    public string? Address { get; init; } = string.Empty;
    public DiscoverySource Source { get; init; }
    public string? AdapterId { get; init; } = Resources.Messages.DefaultAdapterId;
    public string? Confidence { get; init; } = "normal";
    public DeviceActivationState ActivationState { get; init; }
    public string? SubnetMask { get; init; } = string.Empty;
    public string? Gateway { get; init; } = string.Empty;
    public string? LocalAddress { get; init; } = string.Empty;
    public string? NewIpAddress { get; set; } = string.Empty;
    public string? OperationResult { get; set; } = string.Empty;
    public int PasswordResetMask { get; init; }
    public string? NativePayload { get; init; } = string.Empty;
    public bool IpConflict { get; init; }
    public string OnvifText => Onvif ? Resources.Messages.Yes : Resources.Messages.No;
    /// <summary>
    /// Any state other than the three listed maps to the Unknown text.
    /// </summary>
    public string ActivationText => ActivationState switch
    {
        DeviceActivationState.Inactive => Resources.Messages.Inactive,
        DeviceActivationState.Active => Resources.Messages.Active,
        DeviceActivationState.Legacy => Resources.Messages.LegacyOrUnknown,
        _ => Resources.Messages.Unknown
    };
    /// <summary>
    /// Every source other than VendorSdk is shown with the Ssdp text.
    /// </summary>
    public string SourceText => Source == DiscoverySource.VendorSdk ? Resources.Messages.VendorSdk : Resources.Messages.Ssdp;

    public override string ToString()
        => $"{Name} - {IpAddress}";
}
