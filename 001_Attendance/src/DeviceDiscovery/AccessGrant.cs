namespace DeviceDiscovery;

/// <summary>One permission of a device account: a kind on a channel within a scope.</summary>
public sealed record AccessGrant(string Key, string Scope, string Name, bool Granted, int Channel, string Kind);
