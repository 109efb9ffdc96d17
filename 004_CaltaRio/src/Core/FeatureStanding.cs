namespace CaltaRio.Core;

/// <summary>
/// How one feature stands under the licence and the user's mode. The licence panel names the two suffixed
/// standings Overlay (turned off) and Session (hidden).
/// </summary>
public enum FeatureStanding
{
    Granted,
    NotLicensed,
    TurnedOff,
    Hidden,
    Overlay = TurnedOff,
    Session = Hidden
}
