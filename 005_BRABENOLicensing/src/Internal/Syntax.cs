/*
 * Validates the textual shape of identifiers, product names, fingerprint keys, instance IDs, ping
 * codes and calendar days, and measures or trims strings by Unicode code points instead of UTF-16
 * units. Most checks go through All, which bounds the length first and then tests each char
 * against a predicate, so only ASCII letters, digits and a few listed punctuation marks pass. The
 * class holds no mutable state.
 */
using System.Globalization;
using System.Text;

namespace BRABENO.Licensing.Internal;

/// <summary>Kiểm tra định dạng định danh và bộ hạng giống hàm Python</summary>
internal static class Syntax
{
    public const int MaxToken = 8192;
    /// <summary>
    /// 2^53 − 1, the largest integer a double stores exactly.
    /// </summary>
    public const long MaxSafeInt = 9007199254740991L;

    /// <summary>
    /// Emits no BOM and throws DecoderFallbackException on invalid bytes instead of inserting
    /// replacement characters.
    /// </summary>
    public static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    private static bool IsAlnum(char c) =>
        (c is >= 'A' and <= 'Z') || (c is >= 'a' and <= 'z') || (c is >= '0' and <= '9');

    private static bool IsLowerAlnum(char c) =>
        (c is >= 'a' and <= 'z') || (c is >= '0' and <= '9');

    /// <summary>
    /// Length here counts UTF-16 units, not code points, and any char outside ok, such as a
    /// non-ASCII letter, fails the whole string.
    /// </summary>
    private static bool All(string s, int lo, int hi, Func<char, bool> ok)
    {
        if (s.Length < lo || s.Length > hi)
        {
            return false;
        }

        foreach (var c in s)
        {
            if (!ok(c))
            {
                return false;
            }
        }

        return true;
    }

    public static bool IsId(string? s) =>
        s is not null && All(s, 1, 64, c => IsAlnum(c) || c is '-' or '.' or '_');

    public static bool IsLid(string? s) =>
        s is not null && All(s, 1, 64, c => IsAlnum(c) || c is '-' or '_');

    /// <summary>
    /// The first char must be a lowercase letter or digit, so "a-b" passes but "-ab" fails.
    /// </summary>
    public static bool IsProd(string? s) =>
        s is not null && s.Length is >= 2 and <= 32 && IsLowerAlnum(s[0])
        && All(s, 2, 32, c => IsLowerAlnum(c) || c == '-');

    public static bool IsName(string? s) =>
        s is not null && All(s, 1, 64, c => IsAlnum(c) || c is '-' or '.' or ':' or '_');

    public static bool IsFpKey(string? s) =>
        s is not null && All(s, 1, 16, c => IsLowerAlnum(c) || c == '_');

    public static bool IsInst(string? s) =>
        s is not null && All(s, 8, 64, c => IsAlnum(c) || c is '-' or '_');

    /// <summary>
    /// The first char must be a-z, so "a1_x" passes while "1a" fails.
    /// </summary>
    public static bool IsPingCode(string? s) =>
        s is not null && s.Length >= 1 && s[0] is >= 'a' and <= 'z'
        && All(s, 1, 32, c => IsLowerAlnum(c) || c == '_');

    public static bool IsDay(string? s)
    {
        // Only the YYYY-MM-DD shape is accepted, with dashes at indexes 4 and 7.
        if (s is null || s.Length != 10 || s[4] != '-' || s[7] != '-')
        {
            return false;
        }

        for (var i = 0; i < 10; i++)
        {
            if (i is not 4 and not 7 && (s[i] < '0' || s[i] > '9'))
            {
                return false;
            }
        }

        // NumberStyles.None is enough because every char was already checked to be a digit.
        var y = int.Parse(s.AsSpan(0, 4), NumberStyles.None, CultureInfo.InvariantCulture);
        var m = int.Parse(s.AsSpan(5, 2), NumberStyles.None, CultureInfo.InvariantCulture);
        var d = int.Parse(s.AsSpan(8, 2), NumberStyles.None, CultureInfo.InvariantCulture);
        // Year 0000 fails, and DaysInMonth makes day 29 of month 02 pass only in leap years.
        return y >= 1 && m is >= 1 and <= 12 && d >= 1 && d <= DateTime.DaysInMonth(y, m);
    }

    /// <summary>
    /// Lower bound 0 lets the empty string pass.
    /// </summary>
    public static bool IsB64uAlphabet(string s) =>
        All(s, 0, int.MaxValue, c => IsAlnum(c) || c is '-' or '_');

    /// <summary>
    /// A surrogate pair counts once and an unpaired surrogate counts alone, so "a😀" is 3 chars but
    /// 2 code points.
    /// </summary>
    public static int CodePoints(string s)
    {
        var n = 0;
        for (var i = 0; i < s.Length; i++)
        {
            if (char.IsHighSurrogate(s[i]) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
            {
                i++;
            }

            n++;
        }

        return n;
    }

    public static bool StrLenOk(string? s, int lo, int hi)
    {
        if (s is null)
        {
            return false;
        }

        var n = CodePoints(s);
        return n >= lo && n <= hi;
    }

    /// <summary>
    /// Never splits a surrogate pair: max 2 on "a😀b" stops at i = 3 and returns "a😀".
    /// </summary>
    public static string TruncateCodePoints(string s, int max)
    {
        var n = 0;
        var i = 0;
        while (i < s.Length && n < max)
        {
            i += char.IsHighSurrogate(s[i]) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]) ? 2 : 1;
            n++;
        }

        return i < s.Length ? s[..i] : s;
    }

    private static readonly char[] Ws = [' ', '\t', '\r', '\n'];

    /// <summary>Bỏ mọi ký tự space, tab, CR và LF trong chuỗi</summary>
    public static string StripWhitespace(string s)
    {
        // When nothing needs removing, the same instance is returned without copying.
        if (s.IndexOfAny(Ws) < 0)
        {
            return s;
        }

        var sb = new StringBuilder(s.Length);
        foreach (var c in s)
        {
            if (!(c == ' ' || c == '\t' || c == '\r' || c == '\n'))
            {
                sb.Append(c);
            }
        }

        return sb.ToString();
    }
}
