namespace Devices;

/// <summary>A recorder channel as read back from a device payload (slot numbers are 1-based).</summary>
public sealed record CameraChannel(int Slot, string Name, string Protocol, string Address, int Port, string User, bool? Online,
    string Detect, int RemoteChannel, string MainStream, string SubStream, int RtspPort);
