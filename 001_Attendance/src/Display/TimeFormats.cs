/*
 * Builds .NET date/time format strings from a stored format setting and a meridiem choice, then
 * formats and parses DateTime values with them under the invariant culture. BuildDefaultFormat is
 * the shared step for both FormatDateTime and TryParseDateTime. All patterns and suffixes come
 * from Resources.Messages.
 */
namespace Display;

public static class TimeFormats
{
    public const string Format24Hour = "24hour";
    public const string Format12Hour = "12hour";

    public static readonly string[] TimeFormatKinds = [Resources.Messages.aPW(), Resources.Messages.aPv(), Resources.Messages.aPV()];
    public static readonly string[] MeridiemSuffixes = [Resources.Messages.Wf(), Resources.Messages.WG()];

    public static string GetTimeFormatKind(string? timeFormat)
    {
        // Compares only the text before the first space against the normalised known kinds. A null
        // or unmatched setting falls back to the third kind.
        string kind = (timeFormat ?? Resources.Messages.aW()).Split(' ', 2)[0];
        return TimeFormatKinds.FirstOrDefault(r => NormalizeFormat(r) == kind) ?? Resources.Messages.aPV();
    }

    public static string GetMeridiemSuffix(string? timeFormat) => (timeFormat ?? Resources.Messages.aW()).Contains(Resources.Messages.apg(), StringComparison.Ordinal)
        ? Resources.Messages.WG() : Resources.Messages.Wf();

    public static string BuildTimeFormat(string q, string r) =>
        NormalizeFormat(q) + (r == Resources.Messages.WG() ? Resources.Messages.aph() : Resources.Messages.apH());

    public static string NormalizeFormat(string q) => q
        .Replace(Resources.Messages.apI(), Resources.Messages.aW(), StringComparison.Ordinal)
        .Replace('/', '-')
        .Replace(Resources.Messages.api(), Resources.Messages.apJ(), StringComparison.Ordinal)
        .Replace(Resources.Messages.apj(), Resources.Messages.apK(), StringComparison.Ordinal);

    /// <summary>
    /// A blank setting uses the third kind. Any choice other than WG() gets the apH() suffix.
    /// </summary>
    public static string BuildDefaultFormat(string? q, string r) =>
        NormalizeFormat(string.IsNullOrWhiteSpace(q) ? Resources.Messages.aPV() : q) + (r == Resources.Messages.WG() ? Resources.Messages.apk() : Resources.Messages.apH());

    public static string FormatDateTime(DateTime q, string? r, string? s) =>
        q.ToString(BuildDefaultFormat(r, s), System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Tries the configured pattern first, then the same pattern with the other meridiem choice,
    /// then the two fixed patterns. This way text written under either clock setting still parses.
    /// </summary>
    public static bool TryParseDateTime(string text, string? q, string? r, out DateTime s) => DateTime.TryParseExact(
        text.Trim(),
        [
            BuildDefaultFormat(q, r),
            BuildDefaultFormat(q, r == Resources.Messages.WG() ? Resources.Messages.Wf() : Resources.Messages.WG()),
            Resources.Messages.aiB(),
            Resources.Messages.dp()
        ],
        System.Globalization.CultureInfo.InvariantCulture,
        System.Globalization.DateTimeStyles.AllowWhiteSpaces,
        out s);
}
