namespace App.Devices;

/// <summary>The cloud/P2P service state of a device and the limits of its verification code.</summary>
public sealed record DeviceConfig(string Kind, string SubSerial, bool Enabled, bool Supported, bool? Connected, string Status, string Server,
    bool? StreamEncryption, bool HasCode, int CodeMin, int CodeMax);
