namespace App.Devices;

/// <summary>A camera behind a recorder channel, with what is known of its maker.</summary>
public sealed record ChannelInfo(int Channel, string Address, int Port, string Protocol, string Manufacturer, string Model, string Serial, string Mac,
    string Firmware, bool? Online)
{
    public int RemoteChannel { get; init; }
}
