using CaltaRio.Core;
using Localization;

namespace CaltaRio.App;

/// <summary>How a device's reported channels become channel rows.</summary>
internal static class DeviceSource
{
    /// <summary>SDK devices (recorders) address their channels by number.</summary>
    internal static bool ShouldNumberRemoteChannels(CameraConfig camera) => camera.Transport != CameraTransport.None;

    /// <summary>The profile of a numbered channel, with the channel token the tiles open.</summary>
    internal static MediaProfile CameraForProfile(int number) => new(
        $"{StringTable.ChannelTokenPrefix()}{number}{StringTable.ChannelTokenSuffix()}",
        StringTable.DefaultProfileName(), StringTable.DefaultEncoding(), 0, 0, true, StringTable.StringAt2(), number);
}
