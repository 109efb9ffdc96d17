using CaltaRio.Core;

namespace DeviceControl;

public static class ConnectionSettingsChecks
{
    /// <summary>The sessions check their settings with A() before they log in.</summary>
    public static void A(this CameraConfig settings) => settings.Validate();
}
