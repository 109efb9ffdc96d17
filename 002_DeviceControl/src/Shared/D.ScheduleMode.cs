namespace D;

/// <summary>
/// A remote device to put on a recorder slot (ApplyConfig): where it is, how to sign in and which of
/// its channels to take.
/// </summary>
public sealed record ScheduleMode(int Slot, string Name, string Protocol, string Address, int Port, string User, string Password,
    string MainPath, string SubPath, int Custom, string ProtocolName, int StreamType, int RemoteChannel)
{
    public string Protocol { get; set; } = Protocol;

    public bool IsEnabled { get; init; } = true;

    /// <summary>A copy to change before writing.</summary>
    public ScheduleMode A() => this with { };

    /// <summary>The same device as 001's recorder-channel record (Devices.CameraEndpoint), field by field.</summary>
    public Devices.CameraEndpoint Endpoint => new(Slot, Name, Protocol, Address, Port, User, Password, MainPath, SubPath, Custom, ProtocolName, StreamType, RemoteChannel);
}
