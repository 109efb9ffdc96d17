namespace Devices;

/// <summary>A user account listed by a device.</summary>
public sealed record DeviceUser(string Id, string Name, string Role);
