using CaltaRio.Core;

namespace DeviceControl;

public static class ConnectionSettingsChecks
{
    /// <summary>CameraSession2 checks its settings with this before it logs in.</summary>
    public static void RequireGeoVisionSdkTransport(this CameraConfig settings) => Display.TransportGuard.RequireTransport(settings);
}
