namespace DeviceDiscovery;

/// <summary>One feature of the catalogue as it stands under the licence and the user's mode.</summary>
public sealed record FeatureRow(string Key, string Name, CaltaRio.Core.FeatureStanding Standing, string State) {
    /// <summary>Granted by the licence and left on by the user.</summary>
    public bool Usable => Standing == CaltaRio.Core.FeatureStanding.Granted;
    /// <summary>Shown but not licensed: the licence panel and the mode editor mute it.</summary>
    public bool Dimmed => Standing == CaltaRio.Core.FeatureStanding.NotLicensed;
}
