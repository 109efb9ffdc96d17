/*
 * One catalog entry; an entry with no flags is free.
 */
namespace DeviceDiscovery;
public sealed record FeatureEntry(string Key, string Name, params string[] Flags) {
	public bool Free => Flags.Length == 0;
}
