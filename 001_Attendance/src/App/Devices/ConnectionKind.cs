namespace App.Devices;

public enum ConnectionKind
{
    Sdk,
    Onvif,
    RtspBrand,
    RtspLink
}
