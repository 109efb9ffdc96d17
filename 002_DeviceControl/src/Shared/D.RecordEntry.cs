namespace D;

/// <summary>
/// The remote device configured on a recorder slot; the recorder's own lists also give how it is
/// reached (protocol, port, user) and which of its channels the slot takes.
/// </summary>
public sealed record RecordEntry(int Slot, string Name, string Address, string Password, bool IsEnabled)
{
    public string Protocol { get; init; } = string.Empty;

    public int Port { get; init; }

    public string User { get; init; } = string.Empty;

    public int RemoteChannel { get; init; }

    /// <summary>A slot entry of 001's recorder-channel record (Devices.CameraChannel), which holds no password; a channel seen offline is not enabled.</summary>
    public static RecordEntry From(Devices.CameraChannel channel)
        => new(channel.Slot, channel.Name, channel.Address, string.Empty, channel.Online != false)
        {
            Protocol = channel.Protocol, Port = channel.Port, User = channel.User, RemoteChannel = channel.RemoteChannel,
        };
}
