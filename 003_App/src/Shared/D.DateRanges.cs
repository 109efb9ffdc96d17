using Attendance;

namespace D;

/// <summary>How far apart two moments are, in the duration wording of 001 (LabelFormatter.FormatDuration).</summary>
internal static class DateRanges
{
    /// <summary>How long before now the latest moment was.</summary>
    internal static string Describe(DateTime latest, DateTime now) => Describe(now - latest);

    internal static string Describe(TimeSpan span) => LabelFormatter.FormatDuration(span);
}
