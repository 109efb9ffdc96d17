namespace App.Cameras;

internal sealed partial record DetectionResult
{
    /// <summary>The objects found, boxes in 0..1 of the frame, after overlap suppression.</summary>
    public IReadOnlyList<Attendance.Detection> Detections { get; init; } = [];

    /// <summary>
    /// Per-frame timings in milliseconds, split into total, inference and wait.
    /// </summary>
    public double Ms { get; init; }
    public double InferMs { get; init; }
    public double WaitMs { get; init; }
}
