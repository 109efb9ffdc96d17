using D;
using Display;

namespace CaltaRio.Sdk;

/// <summary>
/// CameraSession2's names for the digital-channel block of a recorder slot (872 bytes,
/// GetDigitalChannelConfig command 0); the layout is Display.CameraConfigCodec's.
/// </summary>
internal static class RecordStore
{
    /// <summary>CameraConfigCodec's password field, which RecordEntry reports.</summary>
    private const int PasswordOffset = 148, PasswordLength = 17;

    public static void WriteCamera(byte[] block, ScheduleMode mode) => CameraConfigCodec.WriteCamera(block, mode.Endpoint);

    /// <summary>The slot's device as CameraConfigCodec reads it; null when the slot shows none.</summary>
    public static RecordEntry? ReadCamera(int slot, byte[] block, string channelName, bool? enabled)
        => CameraConfigCodec.ReadCamera(slot, block, channelName, enabled) is { } camera
            ? new RecordEntry(camera.Slot, camera.Name, camera.Address, ByteLayout.ReadText(block, PasswordOffset, PasswordLength), camera.Online ?? true)
                { Protocol = camera.Protocol, Port = camera.Port, User = camera.User, RemoteChannel = camera.RemoteChannel }
            : null;
}
