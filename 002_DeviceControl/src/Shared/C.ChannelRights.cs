namespace C;

/// <summary>The rights a user has on one channel (SensorState.Rights): each permission by name, on or off.</summary>
public sealed record ChannelRights(int Channel, IReadOnlyList<PermissionFlag> b);
