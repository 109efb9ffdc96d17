/*
 * LabelFormatter turns a small set of labels into direction-dependent text, derives a yes/no flag
 * from one label pair, formats elapsed times and cleans labels into keys. RetentionSettings holds
 * one process-wide setting.
 */
using System;
using System.Linq;

namespace Attendance;

public static class LabelFormatter
{
    public const string DefaultKey = "ab";

    /// <summary>
    /// The eight labels form four mirrored pairs, and the two members of a pair swap outputs. Only
    /// an exact match with the inbound value counts as inbound; every other direction takes the
    /// second result. Labels outside the pairs fall back to the normalized direction.
    /// </summary>
    public static string Localize(string label, string direction)
    {
        var inbound = direction == Resources.Messages.IN();

        if (label == Resources.Messages.mu())
            return inbound ? Resources.Messages.mZ() : Resources.Messages.my();
        if (label == Resources.Messages.mV())
            return inbound ? Resources.Messages.my() : Resources.Messages.mZ();
        if (label == Resources.Messages.mv())
            return inbound ? Resources.Messages.NA() : Resources.Messages.mz();
        if (label == Resources.Messages.mW())
            return inbound ? Resources.Messages.mz() : Resources.Messages.NA();
        if (label == Resources.Messages.mx())
            return inbound ? Resources.Messages.NB() : Resources.Messages.Na();
        if (label == Resources.Messages.mY())
            return inbound ? Resources.Messages.Na() : Resources.Messages.NB();
        if (label == Resources.Messages.mw())
            return inbound ? Resources.Messages.NC() : Resources.Messages.Nb();
        if (label == Resources.Messages.mX())
            return inbound ? Resources.Messages.Nb() : Resources.Messages.NC();

        return CounterStore.NormalizeDirection(direction);
    }

    public static (string, string) LocalizePair(string label)
        => (Localize(label, Resources.Messages.IN()), Localize(label, Resources.Messages.Mn()));

    /// <summary>
    /// Only the first pair yields a flag: true for mu inbound or for mV not inbound, and null for
    /// every other label.
    /// </summary>
    public static bool? ParseFlag(string label, string direction)
    {
        if (label != Resources.Messages.mu() && label != Resources.Messages.mV())
        {
            return null;
        }

        return Localize(label, direction) == Resources.Messages.mZ();
    }

    /// <summary>
    /// Only the two largest units are shown. For example, 1 day 3 h gives "1", Nc, "3", cm, and 90
    /// s gives "1", Nd, "30", cn. Under a minute the value is rounded with a floor of 1, so zero or
    /// negative durations show one second.
    /// </summary>
    public static string FormatDuration(TimeSpan duration)
    {
        if (duration < TimeSpan.Zero)
        {
            duration = TimeSpan.Zero;
        }

        if (duration.TotalDays >= 1)
        {
            return $"{(int)duration.TotalDays}{Resources.Messages.Nc()}{duration.Hours}{Resources.Messages.cm()}";
        }

        if (duration.TotalHours >= 1)
        {
            return $"{(int)duration.TotalHours}{Resources.Messages.ND()}{duration.Minutes}{Resources.Messages.cN()}";
        }

        if (duration.TotalMinutes >= 1)
        {
            return $"{(int)duration.TotalMinutes}{Resources.Messages.Nd()}{duration.Seconds}{Resources.Messages.cn()}";
        }

        return $"{Math.Max(1, (int)Math.Round(duration.TotalSeconds))}{Resources.Messages.cn()}";
    }

    /// <summary>
    /// Keeps letters and digits and uppercases them invariantly, so "ab-1 " becomes "AB1"; LINQ
    /// throws on null.
    /// </summary>
    public static string ToUpperAlphanumeric(string text)
        => new(text.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    /// <summary>
    /// Holds the eight paired labels plus In(), nine entries in all.
    /// </summary>
    public static readonly string[] KnownLabels =
    [
        Resources.Messages.In(),
        Resources.Messages.mu(),
        Resources.Messages.mV(),
        Resources.Messages.mv(),
        Resources.Messages.mW(),
        Resources.Messages.mx(),
        Resources.Messages.mY(),
        Resources.Messages.mw(),
        Resources.Messages.mX(),
    ];
}

public static class RetentionSettings
{
    /// <summary>
    /// This is a static mutable value shared across the process, and nothing here checks its range.
    /// </summary>
    public static int Days { get; set; }
}
