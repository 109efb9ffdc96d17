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
}
