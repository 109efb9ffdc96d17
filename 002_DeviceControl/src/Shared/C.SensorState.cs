namespace C;

/// <summary>A device user account as the user-admin calls take it; Rights are per-channel permissions.</summary>
public sealed record SensorState(string Id, string Name, string Password, string Role, IReadOnlyList<ChannelRights>? Rights = null);
