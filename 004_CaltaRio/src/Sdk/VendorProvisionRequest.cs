/*
 * Carries one provisioning operation for a discovered device, with credentials and optional
 * network settings that default to empty strings and DHCP off.
 */
using CaltaRio.Core;

namespace CaltaRio.Sdk;

public sealed record VendorProvisionRequest(
    string Operation,
    DiscoveredDevice Device,
    string Username,
    string Password,
    string IpAddress = "",
    string SubnetMask = "",
    string Gateway = "",
    string NewPassword = "",
    bool Dhcp = false)
{
    /// <summary>
    /// The text holds only the operation and IP address, so neither password appears in it.
    /// </summary>
    public override string ToString() => Operation + " " + IpAddress;
}
