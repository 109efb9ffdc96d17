namespace CaltaRio.Core;

/// <summary>
/// The user's choice for one feature. The values are the indices of the three mode buttons, so Enabled is 0.
/// </summary>
public enum FeatureMode
{
    Enabled,
    Disabled,
    Hidden
}
