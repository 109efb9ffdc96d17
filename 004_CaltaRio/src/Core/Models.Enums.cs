namespace CaltaRio.Core;

public enum CameraTransport
{
    OnvifRtsp,
    DahuaSdk,
    HikvisionSdk,
    UnvSdk,
    XmeyeSdk,
    TiandySdk,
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
    // The NVSSDK.dll / PlaySdkM4.dll session (CameraSession2) is reached under this name.
    GeoVision = TiandySdk,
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
    VendorSdk,
    Sadp = VendorSdk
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
    Activated = Active,
    RequiresExplicitActivation = Inactive
}

/// <summary>
/// None = Unknown (the session gives no answer); Supported = Ptz = Yes; NotSupported = Unsupported = NotPtz = No.
/// VerificationUnavailable: the device was asked but the answer could not be checked.
/// </summary>
public enum PtzSupport
{
    Unknown,
    Yes,
    No,
    Partial,
    VerificationUnavailable,
    None = Unknown,
    Supported = Yes,
    Ptz = Yes,
    NotSupported = No,
    Unsupported = No,
    NotPtz = No
}

/// <summary>
/// Background and letter colours of a licence plate.
/// </summary>
public enum PlateColor
{
    Unknown,
    White,
    Yellow,
    Blue,
    Red
}

/// <summary>
/// The vehicle a plate belongs to; Unknown lets every plate layout through.
/// </summary>
public enum PlateVehicle
{
    Unknown,
    Bike,
    Car
}
