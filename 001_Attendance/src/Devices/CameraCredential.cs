namespace Devices;

/// <summary>The login a backup keeps for one camera.</summary>
public sealed record CameraCredential(Guid CameraId, string Username, string Password);
