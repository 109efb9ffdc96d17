/*
 * An immutable record that pairs an operation name and identifier with optional parameters; any
 * field left unset keeps its default, such as channel 1, substream true and zeros.
 */
namespace Devices;

public sealed record CameraOperation(
    string Id,
    string Operation,
    CaltaRio.Core.CameraConfig? Camera = null,
    int Channel = 1,
    bool Substream = true,
    string? RecordingName = null,
    DateTimeOffset? Start = null,
    DateTimeOffset? End = null,
    long WindowHandle = 0,
    int Width = 0,
    int Height = 0,
    double Position = 0,
    float Pan = 0,
    float Tilt = 0,
    float Zoom = 0,
    string? Text = null,
    int Preset = 0,
    int View = 0);
