namespace C;

/// <summary>
/// One access right of a device user: the right's name (Key), its kind (the name without a
/// channel number), the channel it covers (0 for a right of the whole device), the scope the
/// channel gives it, and whether it is granted.
/// </summary>
public sealed record ChannelInfo(string Key, string Scope, bool Granted, int Channel, string Kind);
