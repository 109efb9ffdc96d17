using BRABENO.Licensing.Internal;

namespace BRABENO.Licensing;

/// <summary>
/// Bọc / gỡ bọc token giấy phép trong khối ASCII <c>BEGIN…END</c>.
/// <para>Khi bọc, token được xuống dòng mỗi 64 ký tự.</para>
/// </summary>
public static class Armor
{
    public const string Begin = "-----BEGIN BRABENO LICENSE-----";
    public const string End = "-----END BRABENO LICENSE-----";

    /// <summary>Bọc token trong khối. <paramref name="header"/> là dòng gợi ý đặt trên đầu (bỏ qua nếu rỗng hoặc chứa <c>-----</c>).</summary>
    public static string Wrap(string token, string header = "")
    {
        ArgumentNullException.ThrowIfNull(token);
        var sb = new System.Text.StringBuilder(token.Length + token.Length / 64 + 96);
        // Newlines are flattened so the header stays on a single line and cannot push a marker
        // line into the block.
        var h = (header ?? "").Replace('\r', ' ').Replace('\n', ' ').TrimPy();
        if (h.Length > 0 && !h.Contains("-----", StringComparison.Ordinal))
        {
            sb.Append(h).Append('\n');
        }
        sb.Append(Begin).Append('\n');
        // Mỗi dòng tối đa 64 ký tự, không tách cặp surrogate.
        var i = 0;
        while (i < token.Length)
        {
            var start = i;
            // Example: a 150-character ASCII token gives lines of 64, 64 and 22.
            for (var n = 0; n < 64 && i < token.Length; n++)
            {
                // Advancing two code units for a valid surrogate pair keeps a pair on one line, so
                // a line may hold up to 128 code units.
                i += char.IsHighSurrogate(token[i]) && i + 1 < token.Length && char.IsLowSurrogate(token[i + 1]) ? 2 : 1;
            }
            sb.Append(token, start, i - start).Append('\n');
        }
        sb.Append(End).Append('\n');
        return sb.ToString();
    }

    // Cắt hai đầu như str.strip() của Python: khoảng trắng Unicode cộng thêm 28..31 (FS/GS/RS/US).
    private static string TrimPy(this string s)
    {
        static bool Ws(char c) => char.IsWhiteSpace(c) || c is >= (char)28 and <= (char)31;
        var a = 0;
        var b = s.Length;
        while (a < b && Ws(s[a]))
        {
            a++;
        }
        while (b > a && Ws(s[b - 1]))
        {
            b--;
        }
        return s[a..b];
    }

    /// <summary>Lấy phần giữa <c>BEGIN…END</c> (hoặc cả chuỗi nếu không có BEGIN) và bỏ khoảng trắng. Có BEGIN mà không có END → <see cref="FormatException"/>.</summary>
    public static string Normalize(string text) =>
        TryNormalize(text) ?? throw new FormatException("Có dòng BEGIN mà không có END.");

    /// <summary>
    /// null chỉ khi có BEGIN mà không có END.
    /// </summary>
    internal static string? TryNormalize(string text)
    {
        var k = text.IndexOf(Begin, StringComparison.Ordinal);
        if (k >= 0)
        {
            var a = k + Begin.Length;
            // END is searched only after BEGIN, so an END marker placed before BEGIN does not
            // count.
            var z = text.IndexOf(End, a, StringComparison.Ordinal);
            if (z < 0)
            {
                return null;
            }
            text = text[a..z];
        }
        // Without BEGIN the whole text is taken as the token, so a bare token pasted in also
        // works.
        return Syntax.StripWhitespace(text);
    }
}
