namespace App.Cameras;

internal sealed partial record DetectionResult
{
    /// <summary>
    /// Per-frame timings in milliseconds, split into total, inference and wait.
    /// </summary>
    public double Ms { get; init; }
    public double InferMs { get; init; }
    public double WaitMs { get; init; }
}
