namespace C;

/// <summary>A device user account as the user-admin calls take it; Rights are per-channel right names.</summary>
public sealed record SensorState(string Id, string Name, string Password, string Role, IReadOnlyList<string>? Rights = null);
