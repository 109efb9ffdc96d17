namespace CaltaRio.Core;

public enum CameraTransport
{
    OnvifRtsp,
    DahuaSdk,
    HikvisionSdk,
    UnvSdk,
    XmeyeSdk,
    TiandySdk,
    Onvif = OnvifRtsp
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
    No
}
