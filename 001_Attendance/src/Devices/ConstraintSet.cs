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
    IReadOnlyList<DetectionZone> Rules);
