namespace CamDiscovery;

/// <summary>Service entry points of a device.</summary>
public record ServiceEndpoints(Uri? Media, Uri? Media2, Uri? Ptz, Uri? Events, Uri? Imaging);
