namespace CaltaRio.Core;

public enum CameraTransport
{
    OnvifRtsp,
    DahuaSdk,
    HikvisionSdk,
    UnvSdk,
    XmeyeSdk,
    TiandySdk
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
    Active
}

public enum PtzSupport
{
    Unknown,
    Yes,
    No
}
