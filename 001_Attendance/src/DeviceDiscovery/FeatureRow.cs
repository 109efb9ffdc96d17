namespace DeviceDiscovery;

/// <summary>One feature of the catalogue as it stands under the licence and the user's mode.</summary>
public sealed record FeatureRow(string Key, string Name, CaltaRio.Core.FeatureStanding Standing, string State);
