/*
 * Record holding a device's IPv4 address, mask, gateway, DNS and DHCP flag.
 */
namespace CaltaRio.Core;

public sealed record DeviceNetworkSettings(string Address, string Mask, string Gateway, string Dns, bool Dhcp);
