namespace C;

/// <summary>The rights a user has on one channel (SensorState.Rights): each permission by name, on or off.</summary>
public sealed record ChannelRights(int Channel, IReadOnlyList<PermissionFlag> b);

/// <summary>One permission of a channel and whether it is granted.</summary>
public sealed record PermissionFlag(string Permission, bool Enabled);
