namespace Core;

/// <summary>
/// Network configuration of one device: IPv4 address, port, subnet mask, gateway, MAC,
/// identity details and activation/DHCP flags.
/// </summary>
public sealed record class NetworkConfig(
  string Address
, int Port
, string Mask
, string Gateway
, string Mac
, string? Model
, string? Serial
, string? Firmware
, bool Activated
, bool Dhcp
);
