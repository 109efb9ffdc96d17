namespace Devices;

/// <summary>A recorder channel as it is to be written to a device payload.</summary>
public sealed record CameraEndpoint(int Slot, string Name, string Protocol, string Address, int Port, string User, string Password,
    string MainStream, string SubStream, int ProtocolId, string ProtocolName, int RtspPort, int RemoteChannel);
