namespace b;

/// <summary>What is known of the device on a recorder channel; A() copies it for filling in.</summary>
public sealed record SlotSummary
{
    public int Channel { get; set; }

    public string Address { get; set; } = string.Empty;

    public string Model { get; set; } = string.Empty;

    public string Serial { get; set; } = string.Empty;

    public string Manufacturer { get; set; } = string.Empty;

    public string Protocol { get; set; } = string.Empty;

    public SlotSummary A() => this with { };
}
