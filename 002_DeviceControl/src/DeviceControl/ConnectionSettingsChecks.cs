using CaltaRio.Core;

namespace DeviceControl;

public static class ConnectionSettingsChecks
{
    /// <summary>The sessions check their settings with A() before they log in.</summary>
    public static void A(this CameraConfig settings) => settings.Validate();

    /// <summary>CameraSession2 checks its settings with this before it logs in.</summary>
    public static void RequireGeoVisionSdkTransport(this CameraConfig settings) => Display.TransportGuard.RequireTransport(settings);
}
