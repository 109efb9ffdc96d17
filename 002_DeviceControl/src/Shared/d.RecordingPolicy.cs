using CaltaRio.Core;

namespace d;

/// <summary>Run first in every Login: a session gets settings or stops before any native call.</summary>
public static class RecordingPolicy
{
    public static void a(CameraConfig settings) => ArgumentNullException.ThrowIfNull(settings);

    public static void Apply(CameraConfig settings) => a(settings);
}
