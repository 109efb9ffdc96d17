namespace D;

/// <summary>A recorder channel as GetChannels lists it; StateKnown is false when the device gave no state.</summary>
public sealed record ChannelInfo(int Number, string Name, bool Configured, bool Online, bool StateKnown)
{
    public string Name { get; set; } = Name;

    /// <summary>A copy to change before writing it back.</summary>
    public ChannelInfo Copy() => this with { };
}
