using System.Threading;
using System.Threading.Tasks;
using CaltaRio.Core;
using Support;

namespace CaltaRio.App;

/// <summary>Checks a saved camera against the device through its SDK worker client.</summary>
internal static class CameraSyncHelper
{
    /// <summary>A camera can be reached with an SDK transport or a device address.</summary>
    internal static bool HasConnectionInfo(CameraConfig camera) =>
        camera.Transport != CameraTransport.None || !string.IsNullOrWhiteSpace(camera.DeviceUrl);

    /// <summary>Signs in and reads the device's details; throws what the device answered.</summary>
    internal static async Task SyncConfigAsync(CameraConfig camera, CancellationToken token)
    {
        using var client = new ProbeResult(camera);
        try
        {
            await client.GetDetailsAsync(token);
        }
        finally
        {
            await client.DisconnectAsync();
        }
    }

    /// <summary>Logs the device in again.</summary>
    internal static async Task ReconnectAsync(CameraConfig camera, CancellationToken token)
    {
        using var client = new ProbeResult(camera);
        try
        {
            await client.ConnectAsync(true, token);
        }
        finally
        {
            await client.DisconnectAsync();
        }
    }
}
