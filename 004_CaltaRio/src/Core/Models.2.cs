namespace CaltaRio.Core;

public enum CameraTransport
{
    OnvifRtsp,
    DahuaSdk,
    HikvisionSdk,
    UnvSdk,
    XmeyeSdk,
    TiandySdk,
    Onvif = OnvifRtsp,
    // TEMPORARY (issue 7, drop at merge: the CameraTransport owner adds these).
    DirectSdk = HikvisionSdk,
    XCloud = XmeyeSdk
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

public enum PtzSupport
{
    Unknown,
    Yes,
    No,
    // TEMPORARY (issue 7, drop at merge: the PtzSupport owner adds these).
    Ptz = Yes,
    NotPtz = No,
    None = Unknown
}
