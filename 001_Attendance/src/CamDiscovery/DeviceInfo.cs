namespace CamDiscovery;

/// <summary>Operator-visible identity of a discovered device. From GetDeviceInformation.</summary>
public record DeviceInfo(string Manufacturer, string Model, string? Firmware, string Serial,
                string Kind = "")
{
    /// <summary>Kind of a recorder.</summary>
    public const string RecorderKind = "recorder";
    /// <summary>Kind of a camera.</summary>
    public const string CameraKind = "camera";
}
