/*
 * Immutable detection event. Callers must supply only the first seven fields; the rest default to
 * -1, empty or zero.
 */
using System;
using System.Text.Json;

namespace Attendance;

public sealed record Detection2(
    DateTime At, Guid Camera, string CameraName, int Channel,
    string Kind, string Text, string Picture,
    int ClassId        = -1,
    string Direction   = "",
    double Score       = 0,
    int TrackId        = -1,
    int Rule           = -1,
    string Model       = "",
    string Plate       = "",
    string Attributes  = "",
    string Stay        = "",
    double InView      = 0,
    string RuleName    = "",
    string Shape       = "",
    string Box         = "",
    string Source      = "")
{
    public const string RecordingSourceName = "recording";
    /// <summary>
    /// Compares Source with a resource string rather than with RecordingSourceName.
    /// </summary>
    public bool FromRecording => Source == Resources.Messages.bC();
    /// <summary>
    /// Seen defaults to true and can be changed only in an initializer or a with-expression.
    /// </summary>
    public bool Seen { get; init; } = true;
}
