using CamDiscovery;

namespace App.Licensing;

/// <summary>
/// Joins frames at or above the level's threshold into motion events: an event stays open while
/// hits follow each other within <see cref="Gap"/>, and keeps its strongest amount as Peak.
/// </summary>
internal sealed class MotionCollector
{
    public static readonly TimeSpan Gap = TimeSpan.FromSeconds(3);

    private readonly double threshold;
    private DateTimeOffset start, end;
    private double peak;
    private bool open;

    public MotionCollector(MotionLevel level) => threshold = MotionDetector.ThresholdFor(level);

    /// <summary>Takes one frame's amount; answers the event it ends, or null.</summary>
    public ActivityWindow? Add(DateTimeOffset at, double amount)
    {
        ActivityWindow? ended = null;
        if (open && at - end > Gap)
            ended = Flush();
        if (amount < threshold)
            return ended;
        if (!open)
        {
            open = true;
            start = at;
            peak = 0;
        }
        end = at;
        peak = Math.Max(peak, amount);
        return ended;
    }

    /// <summary>Ends the open event, if any, and answers it.</summary>
    public ActivityWindow? Flush()
    {
        if (!open)
            return null;
        open = false;
        return new ActivityWindow(start, end, peak);
    }
}
