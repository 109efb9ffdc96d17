/*
 * Immutable value holding a host name, an optional port and a web-link flag.
 */
namespace DeviceDiscovery;

public sealed record DeviceHost(string Host, int? Port, bool WebLink);
