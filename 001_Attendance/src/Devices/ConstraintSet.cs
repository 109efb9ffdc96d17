using System.Collections.Generic;

namespace Devices;

/// <summary>
/// Record equality compares the Directions and Rules lists by reference, not contents.
/// </summary>
public sealed record ConstraintSet(
    bool Line,
    int Slots,
    int MinPoints,
    int MaxPoints,
    IReadOnlyList<string> Directions,
    bool HasSensitivity,
    IReadOnlyList<DetectionZone> Rules)
{
    /// <summary>The rules; settable on a copy (Copy) whose rules are replaced.</summary>
    public IReadOnlyList<DetectionZone> Rules { get; set; } = Rules;

    /// <summary>A copy to change before writing.</summary>
    public ConstraintSet Copy() => this with { };
}
