namespace b;

/// <summary>
/// Where a per-channel device setting is read: its key and the path template the channel number
/// is put into ("{0}"); a template without a place for it is the same path for every channel.
/// </summary>
public sealed record ChannelSpec(string Key, string Template);
