using CaltaRio.Core;

namespace CamDiscovery;

/// <summary>What discovery learned about one device.</summary>
public record DeviceProfileSet(DeviceInfo Device, ServiceEndpoints Capabilities, System.Collections.Generic.IReadOnlyList<MediaProfile> Profiles);
