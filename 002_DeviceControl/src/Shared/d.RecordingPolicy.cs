using CaltaRio.Core;
using Display;

namespace d;

/// <summary>Run first in every Login: a vendor-SDK session takes only settings with an SDK transport (Display.TransportGuard, 001).</summary>
public static class RecordingPolicy
{
    public static void Apply(CameraConfig settings) => TransportGuard.RequireTransport(settings);
}
