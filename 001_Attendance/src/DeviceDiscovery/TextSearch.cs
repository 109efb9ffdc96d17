/*
 * Implements accent-, case- and punctuation-insensitive search over entity text. SearchQuery.Parse
 * turns the user's text into normalized tokens, and SearchTerms.Build indexes an entity's values
 * once into accent, fold and compact forms. MatchesTerms then checks the tokens against those
 * forms. SearchText wraps both for one-off matching and, through FindMatchRanges, maps hits back
 * to positions in the original text for highlighting.
 */
using System.Globalization;
using System.Text;

namespace DeviceDiscovery;

/// <summary>
/// Parsed search query. Every token must be found in the indexed text for an entity to match,
/// independent of accents, case and punctuation.
/// </summary>
public sealed class SearchQuery
{
    private readonly IReadOnlyList<TextNormalizer.SearchKey> _tokens;
    internal IReadOnlyList<TextNormalizer.SearchKey> Tokens => _tokens;
    public bool IsEmpty => Tokens.Count == 0;
    private SearchQuery(IReadOnlyList<TextNormalizer.SearchKey> tokens) => _tokens = tokens;

    public static readonly SearchQuery Empty = new(Array.Empty<TextNormalizer.SearchKey>());

    public static SearchQuery Parse(string query)
    {
        // Null, blank and whitespace-only input all return the shared Empty instance.
        if (string.IsNullOrWhiteSpace(query)) return Empty;
        // Tokens whose folded form is empty are dropped, such as tokens made only of punctuation,
        // so a query of just "--" parses to Empty.
        var toks = TextNormalizer.NormalizeNumbers(
                TextNormalizer.CollapseWhitespace(TextNormalizer.Sanitize(query)))
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(TextNormalizer.SearchKey.Create)
            .Where(t => t.Fold.Length > 0)
            .ToArray();
        return toks.Length == 0 ? Empty : new SearchQuery(toks);
    }

    /// <summary>
    /// A token matches when its accent or fold form is a substring, choosing the accent form when
    /// the token carries accents. Otherwise, if the token allows it, it can match in the compact
    /// stream with separators checked. An empty query matches everything because All is true on no
    /// tokens.
    /// </summary>
    public bool MatchesTerms(SearchTerms terms) => Tokens.All(tok =>
        (tok.UsesAccent ? terms.Accent.Contains(tok.Accent, StringComparison.Ordinal)
                        : terms.Fold.Contains(tok.Fold, StringComparison.Ordinal)) ||
        (tok.TryCompact && tok.Compact.Length > 0 &&
         TextNormalizer.ContainsCompactMatch(terms.Compact, terms.Seps, tok)));
}

/// <summary>Precomputed searchable text for one entity, so a keystroke never re-normalizes.</summary>
public sealed class SearchTerms
{
    internal string Accent => _accent;
    internal string Fold => _fold;
    internal string Compact => _compact;
    internal HashSet<int> Seps => _seps;

    private readonly string _accent, _fold, _compact; private readonly HashSet<int> _seps;
    private SearchTerms(string accent, string fold, string compact, HashSet<int> seps)
    { _accent = accent; _fold = fold; _compact = compact; _seps = seps; }

    /// <summary>
    /// Indexes every non-empty value, plus the dates found in it, into one buffer in accent and
    /// fold forms and a compact stream for punctuation-insensitive matching.
    /// </summary>
    public static SearchTerms Build(params string[] values)
    {
        var expanded = values.Where(v => !string.IsNullOrEmpty(v)).Select(v => v).ToList();
        // Loops over a copy, because AddRange on the list being enumerated would throw. Dates are
        // taken from the original values only, not from dates already added.
        foreach (var value in expanded.ToArray()) expanded.AddRange(TextNormalizer.EnumerateDates(value));
        var seps = new HashSet<int>();
        var compact = new StringBuilder();
        foreach (var value in expanded)
        {
            // The '|' keeps adjacent values apart in the compact stream.
            if (compact.Length > 0) compact.Append('|');
            var enhanced = TextNormalizer.RemoveDiacritics(value);
            // The current buffer length is the offset where this value's alphanumerics begin.
            compact.Append(TextNormalizer.ExtractAlphanumerics(enhanced, compact.Length, seps));
        }
        return new SearchTerms(
            string.Join(' ', expanded.Select(TextNormalizer.Canonicalize)),
            string.Join(' ', expanded.Select(v => TextNormalizer.CollapseWhitespace(TextNormalizer.RemoveDiacritics(v)))),
            compact.ToString(),
            seps);
    }
}

public static class SearchText
{
    /// <summary>Whether every token matches the indexed values, independent of accents,
    /// uppercase, punctuation and other separators.</summary>
    public static bool Matches(string query, params string[] values) => SearchQuery.Parse(query).MatchesTerms(SearchTerms.Build(values));

    /// <summary>
    /// Trims, removes diacritics, maps `đ`/`Đ` to "d", and lower-cases.
    /// </summary>
    public static string FoldDiacritics(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        var builder = new StringBuilder(text.Length);
        // FormD splits accented letters into a base letter plus combining marks, which the loop
        // then skips. 'đ' has no such decomposition, so it is mapped explicitly: "  Đặng " becomes
        // "dang".
        var decomposed = text.Trim().Normalize(NormalizationForm.FormD);
        for (var i = 0; i < decomposed.Length; i++)
        {
            var ch = decomposed[i];
            if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark) continue;
            builder.Append(ch is 'đ' or 'Đ' ? 'd' : char.ToLowerInvariant(ch));
        }

        return builder.ToString();
    }

    /// <summary>Removes spaces, dashes and colons, allowing searches to ignore formatting.</summary>
    public static string RemoveSeparators(string text) => new(text.Where(ch => ch is not (' ' or '-' or ':')).ToArray());

    /// <summary>
    /// Ranges in <paramref name="text"/> covered by at least one query token, as start and length,
    /// with overlapping ranges merged.
    /// </summary>
    public static IReadOnlyList<(int Start, int Length)> FindMatchRanges(string text, string query)
    {
        var qx = SearchQuery.Parse(query);
        if (qx.IsEmpty || string.IsNullOrEmpty(text)) return Array.Empty<(int, int)>();
        var accent = TextNormalizer.MapText(text, TextNormalizer.Mode.Accent);
        var fold = TextNormalizer.MapText(text, TextNormalizer.Mode.Fold);
        TextNormalizer.MappedText compact = null;
        var matches = new List<(int Start, int Length)>();
        foreach (var tok in qx.Tokens)
        {
            // An accented token searches the accent mapping, and any other token searches the fold
            // mapping.
            var target = !tok.UsesAccent ? fold : accent;
            var needle = !tok.UsesAccent ? tok.Fold : tok.Accent;
            var compactTokenMatch = false;
            // Falls back to the compact mapping when the plain form is missing and the token
            // allows compact matching or is all digits of at least five characters.
            if (!target.Text.Contains(needle, StringComparison.Ordinal) &&
                (tok.TryCompact || tok.Compact.Length >= 5 && tok.Compact.All(char.IsAsciiDigit)))
            {
                // The compact mapping is built at most once per call and reused by later tokens.
                target = compact ??= TextNormalizer.MapText(text, TextNormalizer.Mode.Compact);
                needle = tok.Compact;
                compactTokenMatch = true;
            }

            // Skips empty needles, which IndexOf would find at every position.
            if (needle.Length == 0) continue;
            var from = 0;
            while (from <= target.Text.Length - needle.Length)
            {
                var at = target.Text.IndexOf(needle, from, StringComparison.Ordinal);
                if (at < 0) break;
                // A compact hit whose separators differ from the token's is rejected, and the
                // search retries one position later.
                if (compactTokenMatch && !TextNormalizer.SeparatorsMatch(tok.Seps, target.Seps, at, needle.Length))
                {
                    from = at + 1;
                    continue;
                }

                // Ranges maps positions in the normalized text back to the original text. The
                // tuple's Length element here holds the end position.
                matches.Add((target.Ranges[at].Start, target.Ranges[at + needle.Length - 1].End));
                from = at + needle.Length;
            }
        }

        var merged = new List<(int Start, int End)>();
        // Hits are sorted by start, then by end, so overlaps are merged in one pass. For example,
        // hits (2,5), (4,8) and (9,11) merge into (2,8) and (9,11).
        foreach (var h in matches.OrderBy(h => h.Start).ThenBy(h => h.Length))
        {
            if (merged.Count > 0 && h.Start <= merged[merged.Count - 1].End)
                merged[merged.Count - 1] = (merged[merged.Count - 1].Start,
                    Math.Max(merged[merged.Count - 1].End, h.Length));
            else merged.Add(h);
        }

        // Converts each end back to a length, so (2,8) and (9,11) become (2,6) and (9,2).
        return merged.Select(h => (h.Start, h.End - h.Start)).ToArray();
    }
}
