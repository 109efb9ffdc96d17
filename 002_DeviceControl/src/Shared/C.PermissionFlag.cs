namespace C;

/// <summary>One permission of a channel and whether it is granted.</summary>
public sealed record PermissionFlag(string Permission, bool Enabled);
