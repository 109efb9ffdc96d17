/*
 * Builds the peer-to-peer status entry from an optional channel table by looking for a slot named
 * after the service, ignoring case.
 */
using App.Devices;

namespace Display;

/// <summary>
/// Builds the status entry of the peer-to-peer service from the recorder's channel table.
/// </summary>
public static class DeviceStatusFactory
{
    public static DeviceConfig CreateDeviceStatus(string deviceId, byte[]? apps)
    {
        var channel = apps != null
            ? P2pChannels.FindChannelByName(apps, Resources.Messages.P2pServiceName())
            : null;

        // Reached when the table is null, shorter than P2pChannels.MinPayloadLength, or has no
        // slot with that name. The entry then reports running, with the fourth argument false.
        if (channel is not { } info)
        {
            return new DeviceConfig(
                Resources.Messages.P2pServiceName(),
                deviceId,
                true,
                false,
                null,
                Resources.Messages.RunningStatus(),
                Resources.Messages.EmptyText(),
                null,
                false,
                0,
                0);
        }

        // Here the fourth argument is true, and both the third argument and the status text follow
        // the slot's running flag.
        return new DeviceConfig(
            Resources.Messages.P2pServiceName(),
            deviceId,
            info.Running,
            true,
            null,
            info.Running ? Resources.Messages.RunningStatus() : Resources.Messages.StoppedStatus(),
            Resources.Messages.EmptyText(),
            null,
            false,
            0,
            0);
    }
}
