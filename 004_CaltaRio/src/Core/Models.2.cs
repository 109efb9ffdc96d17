namespace CaltaRio.Core;

public enum CameraTransport
{
    OnvifRtsp,
    DahuaSdk,
    HikvisionSdk,
    UnvSdk,
    XmeyeSdk,
    TiandySdk,
    GeoVision,
    Gb28181,
    Onvif = OnvifRtsp,
    // Other names the parts use for the values above.
    None = OnvifRtsp,
    Generic = OnvifRtsp,
    Rtsp = OnvifRtsp,
    Direct = OnvifRtsp,
    HikSdk = HikvisionSdk,
    DirectSdk = HikvisionSdk,
    HikvisionIsapi = HikvisionSdk,
    Mesh = HikvisionSdk,
    XCloud = XmeyeSdk,
    Lan = XmeyeSdk,
    SerialWindmea = TiandySdk,
    RawTcp = TiandySdk,
    Sdk = DahuaSdk,
    NativeSdk = DahuaSdk,
    Hybrid = UnvSdk,
    Http = UnvSdk,
    Plugin = UnvSdk
}

/// <summary>How a status text is shown: neutral, unsupported, failed or succeeded.</summary>
public enum StatusKind
{
    Neutral,
    Unsupported,
    Failure,
    Success
}

public enum DiscoverySource
{
    Onvif,
    VendorSdk
}

/// <summary>
/// Unknown is first, so a default value means the state was never read.
/// </summary>
public enum DeviceActivationState
{
    Unknown,
    Legacy,
    Inactive,
    Active,
    KnownState = Active,
    RequiresExplicitActivation = Inactive
}

public enum PtzSupport
{
    Unknown,
    Yes,
    No
}
