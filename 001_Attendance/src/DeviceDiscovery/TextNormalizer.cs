using System.Collections.Frozen;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;

namespace DeviceDiscovery;

/// <summary>
/// Text normalization for tolerant matching.
///
/// Three modes:
/// - Accent:  NFC, lower case, đ→d, followed by the look-alike character fold.
/// - Fold:    diacritics removed and lower case.
/// - Compact: Fold with every character that is not a letter or digit dropped;
///            a separator between two digits is recorded as a position in Seps.
/// </summary>
internal static partial class TextNormalizer
{
    /// <summary>Zero-width characters and soft hyphen.</summary>
    [GeneratedRegex(@"[\u200B-\u200D\u2060\uFEFF\u00AD]")]
    private static partial Regex DashRegex();

    /// <summary>Hyphen/dash family.</summary>
    [GeneratedRegex(@"[‐-―−﹘﹣－]")]
    private static partial Regex PunctuationDashRegex();

    /// <summary>Curly/straight quotes.</summary>
    [GeneratedRegex("[\"'`“”‘’«»„‟‹›]")]
    private static partial Regex PunctuationQuoteRegex();

    /// <summary>Whitespace runs.</summary>
    [GeneratedRegex(@"\s+")]
    private static partial Regex WhitespaceRegex();

    // A digit followed by a đồng currency marker that ends the token.
    [GeneratedRegex(@"(\d)\s*(?:vnđ|vnd|₫|đ)(?=\s|$)", RegexOptions.IgnoreCase)]
    private static partial Regex CurrencyRegex();

    // Vietnamese number thousands: strict 3-digit groups.
    [GeneratedRegex(@"\b(\d{1,3})((?: \d{3})+)\b")]
    private static partial Regex ThousandsRegex();

    // Dates written as d/m/yyyy, d/m/yy or yyyy-mm-dd.
    [GeneratedRegex(@"\b(\d{1,2})/(\d{1,2})/(\d{4}|\d{2})\b|\b(\d{4})-(\d{2})-(\d{2})\b")]
    private static partial Regex DateGroupRegex();

    /// <summary>Removes zero-width characters and turns dashes and quotes into spaces.</summary>
    internal static string Sanitize(string text)
        => PunctuationQuoteRegex().Replace(PunctuationDashRegex().Replace(DashRegex().Replace(text, string.Empty), " "), " ");

    /// <summary>Collapses whitespace runs to a single space and trims.</summary>
    internal static string CollapseWhitespace(string text) => WhitespaceRegex().Replace(text, " ").Trim();

    /// <summary>Removes the currency marker after a number, then joins Vietnamese thousands groups
    /// ("100 000"→"100000", "1 000 000"→"1000000").</summary>
    internal static string NormalizeNumbers(string text)
        => ThousandsRegex().Replace(CurrencyRegex().Replace(text, "$1"), m => m.Value.Replace(" ", string.Empty));

    /// <summary>Sanitizes, strips every diacritic mark after decomposition (NFD) and lower-cases; đ/Đ become d.</summary>
    internal static string RemoveDiacritics(string text)
    {
        var sb = new StringBuilder(text.Length);
        // Zero-width characters go first so they cannot split a letter from its marks. NFD then
        // turns each accented letter into a base letter plus marks, and the loop drops those
        // marks.
        var decomposed = Sanitize(text).Normalize(NormalizationForm.FormD);
        foreach (var ch in decomposed)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark) continue;
            // đ/Đ have no NFD decomposition, so they are mapped by hand. Invariant lower-casing
            // keeps the result independent of the current culture.
            sb.Append(ch is 'đ' or 'Đ' ? 'd' : char.ToLowerInvariant(ch));
        }
        return sb.ToString();
    }

    /// <summary>Look-alike character fold table, applied in order (ordinal, case-sensitive).</summary>
    private static readonly (string From, string To)[] OcrFold =
    [
        ("ο", "o"), ("О", "O"),
        ("С", "C"), ("с", "c"),
        ("‚", ","),
        ("¸", "c"),
        ("|", "l"), ("1", "l"), ("I", "l"), ("｜", "l"),
    ];

    private static string ApplyOcrFold(string text)
        => OcrFold.Aggregate(text, (acc, pair) => acc.Replace(pair.From, pair.To, StringComparison.Ordinal));

    /// <summary>Sanitize, NFC, lower case, đ→d, look-alike fold and whitespace collapse.</summary>
    internal static string Canonicalize(string text)
        => CollapseWhitespace(ApplyOcrFold(Sanitize(text).Normalize(NormalizationForm.FormC).ToLowerInvariant().Replace('đ', 'd')));

    /// <summary>Keeps letters and digits only. When a separator run lies between two digits,
    /// the output position (plus offset) of the second digit is added to seps.</summary>
    internal static string ExtractAlphanumerics(string text, int offset, HashSet<int> seps)
    {
        var sb = new StringBuilder(text.Length);
        var pendingSep = false;
        foreach (var ch in text)
        {
            if (char.IsLetterOrDigit(ch))
            {
                // Only a break between two ASCII digits is recorded, at the second digit's index.
                // For example, "12-34" gives "1234" with seps {offset+2}. Leading separators are
                // ignored because pendingSep needs earlier output.
                if (pendingSep && char.IsAsciiDigit(ch) && sb.Length > 0 && char.IsAsciiDigit(sb[^1]))
                    seps.Add(offset + sb.Length);
                sb.Append(ch);
                pendingSep = false;
            }
            else if (sb.Length > 0) pendingSep = true;
        }
        return sb.ToString();
    }

    /// <summary>Checks the separator positions inside a match (offset+1..offset+m-1) against the candidate's.</summary>
    internal static bool SeparatorsMatch(HashSet<int> cand, HashSet<int> text, int offset, int m)
    {
        if (cand.Count == 0) return true;  // no separators → any position matches
        var bsides = new List<int>();
        for (var p = offset + 1; p < offset + m; p++)
            if (text.Contains(p)) bsides.Add(p - offset);
        // Positions are taken relative to the match start. A match with no inner separators is
        // accepted. Otherwise the sets must be equal: key "12/34" (seps {2}) matches "12 34" found
        // at index 5 when the text seps hold 7.
        return bsides.Count == 0 || (bsides.Count == cand.Count && bsides.All(cand.Contains));
    }

    /// <summary>True when the compact key occurs in source with compatible separator positions.</summary>
    internal static bool ContainsCompactMatch(string source, HashSet<int> srcSeps, SearchKey comp)
    {
        // Searching again from idx + 1 also finds overlapping occurrences.
        for (var idx = source.IndexOf(comp.Compact, StringComparison.Ordinal); idx >= 0; idx = source.IndexOf(comp.Compact, idx + 1, StringComparison.Ordinal))
            if (SeparatorsMatch(comp.Seps, srcSeps, idx, comp.Compact.Length)) return true;
        return false;
    }

    /// <summary>Yields alternative spellings of every valid date found in the text.
    /// Invalid months/days are skipped.</summary>
    internal static IEnumerable<string> EnumerateDates(string text)
    {
        foreach (Match m in DateGroupRegex().Matches(text))
        {
            int day, month, year;
            // Group 1 succeeds only for the slash form; otherwise the ISO groups 4–6 matched.
            if (m.Groups[1].Success)
            {
                day = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                month = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
                year = int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);
                // Two-digit years are placed in 2000–2099, so "5/3/24" gives 2024.
                if (year < 100) year += 2000;
            }
            else
            {
                year = int.Parse(m.Groups[4].Value, CultureInfo.InvariantCulture);
                month = int.Parse(m.Groups[5].Value, CultureInfo.InvariantCulture);
                day = int.Parse(m.Groups[6].Value, CultureInfo.InvariantCulture);
            }
            // The day is checked only against 1..31, not against the month's length.
            if (month is < 1 or > 12 || day is < 1 or > 31) continue;
            var y2 = string.Create(CultureInfo.InvariantCulture, $"{year % 100:00}");
            // Day-first and month-first spellings are both emitted, each with four- and two-digit
            // years. "5/3/2024" gives 05/03/2024, 05/03/24, 03/05/2024 and 03/05/24. ISO input
            // also comes out in slash form.
            yield return string.Create(CultureInfo.InvariantCulture, $"{day:00}/{month:00}/{year}");
            yield return string.Create(CultureInfo.InvariantCulture, $"{day:00}/{month:00}/{y2}");
            yield return string.Create(CultureInfo.InvariantCulture, $"{month:00}/{day:00}/{year}");
            yield return string.Create(CultureInfo.InvariantCulture, $"{month:00}/{day:00}/{y2}");
        }
    }

    /// <summary>Normalizes text rune by rune in the given mode; each output character keeps
    /// the range of the source rune it came from.</summary>
    internal static MappedText MapText(string text, Mode mode)
    {
        var sb = new StringBuilder(text.Length);
        var ranges = new List<(int Start, int End)>(text.Length);
        var seps = new HashSet<int>();
        var pos = 0;
        var pendingSep = false;
        // Runes keep surrogate pairs together, so a range never splits one.
        foreach (var rune in text.EnumerateRunes())
        {
            var source = rune.ToString();
            var mapped = mode == Mode.Accent
                ? source.Normalize(NormalizationForm.FormC).ToLowerInvariant().Replace('đ', 'd')
                : RemoveDiacritics(source);
            if (mode == Mode.Compact)
            {
                mapped = new string(mapped.Where(char.IsLetterOrDigit).ToArray());
                // A rune that leaves nothing, such as a space or dash after sanitizing, starts a
                // separator run, but only once output exists.
                if (mapped.Length == 0)
                    pendingSep = sb.Length > 0;
                else if (pendingSep && char.IsAsciiDigit(mapped[0]) && sb.Length > 0 && char.IsAsciiDigit(sb[^1]))
                    seps.Add(sb.Length);
                if (mapped.Length > 0)
                    pendingSep = false;
            }
            foreach (var ch in mapped)
            {
                sb.Append(ch);
                // Every char produced by one rune gets that rune's full source range. Ranges
                // therefore always has one entry per output char.
                ranges.Add((pos, pos + source.Length));
            }
            pos += source.Length;
        }
        var result = sb.ToString();
        // The fold runs after the ranges are built. Every table entry swaps one char for one char,
        // so Text and Ranges keep the same length. Any new entry must keep that.
        return new MappedText(mode == Mode.Accent ? ApplyOcrFold(result) : result, ranges.ToArray(), seps);
    }

    /// <summary>A search term in all three forms.</summary>
    internal sealed record SearchKey(string Accent, string Fold, string Compact, HashSet<int> Seps, bool UsesAccent, bool TryCompact)
    {
        public static SearchKey Create(string text)
        {
            var fold = RemoveDiacritics(text);
            var seps = new HashSet<int>();
            var compact = ExtractAlphanumerics(fold, 0, seps);
            // UsesAccent is also true when lower-casing or sanitizing alone changed the text.
            // TryCompact needs at least one digit and at least one non-digit: "A-12" gives true,
            // "2024" gives false.
            return new SearchKey(Canonicalize(text), fold, compact, seps, text != fold,
                fold.Any(char.IsAsciiDigit) && !fold.All(char.IsAsciiDigit));
        }
    }

    /// <summary>Normalized text with the source range of every character.</summary>
    internal sealed record MappedText(string Text, (int Start, int End)[] Ranges, HashSet<int> Seps);

    internal enum Mode
    {
        Accent = 0,
        Fold = 1,
        Compact = 2,
    }
}
