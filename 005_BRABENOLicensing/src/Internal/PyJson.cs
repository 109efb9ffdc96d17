using System.Globalization;
using System.Numerics;
using System.Text;
using System.Text.Json;

namespace BRABENO.Licensing.Internal;

/// <summary>Hàm JSON nghiêm của thư viện</summary>
internal static class PyJson
{
    /// <summary>Độ sâu tối đa của JSON đầu vào</summary>
    public const int MaxDepth = 3000;

    private static readonly JsonDocumentOptions Options = new()
    {
        MaxDepth = MaxDepth,
        AllowTrailingCommas = false,
        CommentHandling = JsonCommentHandling.Disallow,
    };

    /// <summary>Đọc object JSON gốc và trả về FormatException nếu gốc không phải object</summary>
    public static JsonElement ParseObject(ReadOnlySpan<byte> utf8)
    {
        var e = Parse(utf8);
        // Arrays, strings and numbers at the top level are rejected so callers can always read
        // fields.
        if (e.ValueKind != JsonValueKind.Object)
        {
            throw new FormatException("JSON gốc không phải object");
        }

        return e;
    }

    /// <summary>Đọc JSON nghiêm theo Python và trả về FormatException nếu BOM, UTF-8 lỗi hoặc cú pháp không hợp lệ</summary>
    public static JsonElement Parse(ReadOnlySpan<byte> utf8)
    {
        try
        {
            // Strict UTF-8 is checked first, because JsonDocument alone may handle invalid bytes
            // differently from Python.
            Syntax.StrictUtf8.GetCharCount(utf8);
        }
        catch (DecoderFallbackException)
        {
            throw new FormatException("UTF-8 không hợp lệ");
        }

        // A UTF-8 BOM is refused outright instead of being skipped.
        if (utf8.Length >= 3 && utf8[0] == 0xEF && utf8[1] == 0xBB && utf8[2] == 0xBF)
        {
            throw new FormatException("JSON có BOM");
        }

        try
        {
            using var doc = JsonDocument.Parse(utf8.ToArray(), Options);
            var root = doc.RootElement;
            // Clone is required because the document is disposed when this block ends and its
            // elements would become invalid.
            return root.Clone();
        }
        catch (JsonException se)
        {
            throw new FormatException("JSON không hợp lệ", se);
        }
    }

    /// <summary>Tìm trường theo tên, trùng tên thì trả về trường cuối giống dict Python, không phân biệt escape trong tên</summary>
    public static bool TryGet(JsonElement obj, string name, out JsonElement value)
    {
        value = default;
        if (obj.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        var found = false;
        // The loop does not stop at the first match, so duplicate names resolve to the last one,
        // as a Python dict does.
        foreach (var prop in obj.EnumerateObject())
        {
            // NameEquals so tên đã giải mã escape; InvalidOperationException khi tên chứa surrogate đơn
            // như \uD800, lúc đó so tên tự giải mã
            bool same;
            try
            {
                same = prop.NameEquals(name);
            }
            catch (InvalidOperationException)
            {
                same = string.Equals(Name(prop), name, StringComparison.Ordinal);
            }

            if (same)
            {
                value = prop.Value;
                found = true;
            }
        }

        return found;
    }

    /// <summary>Kiểm tra object có trường tên đó</summary>
    public static bool Has(JsonElement obj, string name)
    {
        return TryGet(obj, name, out _);
    }

    /// <summary>Lấy giá trị chuỗi, không phải chuỗi thì null</summary>
    public static string? Str(JsonElement e)
    {
        if (e.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        try
        {
            return e.GetString();
        }
        catch (InvalidOperationException)
        {
            // surrogate đơn như \uD800 thì tự giải mã chuỗi gốc
            return UnescapeLiteral(e.GetRawText(), 0, out _);
        }
    }

    /// <summary>Lấy giá trị của trường tên đó, không phải chuỗi thì null</summary>
    public static string? GetStr(JsonElement obj, string name)
    {
        return TryGet(obj, name, out var value) ? Str(value) : null;
    }

    /// <summary>Tên khoá object, tên chứa surrogate đơn thì tự giải mã</summary>
    public static string Name(JsonProperty p)
    {
        try
        {
            return p.Name;
        }
        catch (InvalidOperationException)
        {
            // JsonProperty.ToString gives the raw property text starting with the quoted name, so
            // unescaping from 0 yields the name.
            return UnescapeLiteral(p.ToString(), 0, out _);
        }
    }

    /// <summary>Dict trường của object, trùng tên chỉ giữ trường cuối giống dict Python</summary>
    public static Dictionary<string, JsonElement> Props(JsonElement obj)
    {
        var d = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var prop in obj.EnumerateObject())
        {
            // Later duplicates overwrite earlier ones, keeping the last value for each name.
            d[Name(prop)] = prop.Value;
        }

        return d;
    }

    private static readonly char[] FloatMarks = ['.', 'e', 'E'];

    /// <summary>Số nguyên không float</summary>
    public static bool IsIntegerLiteral(JsonElement e)
    {
        // Any '.', 'e' or 'E' in the literal marks a float, so 1.0 and 1e0 are not integers even
        // though they equal 1.
        return e.ValueKind == JsonValueKind.Number
            && e.GetRawText().IndexOfAny(FloatMarks) < 0;
    }

    /// <summary>Số nguyên trong giới hạn phía bên phân phối, không lấy bool hay float</summary>
    public static bool IsInt(JsonElement e, out long value)
    {
        value = 0;
        if (!IsIntegerLiteral(e) || !e.TryGetInt64(out var v))
        {
            return false;
        }

        // Negative values and values above 2^53 − 1 are rejected; 9007199254740992 fails even
        // though it fits in a long.
        if (v < 0 || v > Syntax.MaxSafeInt)
        {
            return false;
        }

        value = v;
        return true;
    }

    /// <summary>Số nguyên trong giới hạn phía bên phân phối không cần out</summary>
    public static bool IsInt(JsonElement e)
    {
        return IsInt(e, out _);
    }

    /// <summary>Trường v có giá trị 1, True hoặc 1.0 đều bị từ chối</summary>
    public static bool IsVersionOne(JsonElement obj)
    {
        return TryGet(obj, "v", out var e)
            && IsIntegerLiteral(e)
            && e.GetRawText() == "1";
    }

    /// <summary>Giải mã chuỗi JSON theo cú pháp nghiêm của Python</summary>
    private static string UnescapeLiteral(string raw, int start, out int end)
    {
        if (start >= raw.Length || raw[start] != '"')
        {
            throw new FormatException("không phải chuỗi JSON");
        }

        var sb = new StringBuilder();
        var i = start + 1;
        while (i < raw.Length)
        {
            var c = raw[i];
            if (c == '"')
            {
                end = i + 1;
                return sb.ToString();
            }

            if (c != '\\')
            {
                sb.Append(c);
                i++;
                continue;
            }

            if (i + 1 >= raw.Length)
            {
                break;
            }

            var e = raw[i + 1];
            switch (e)
            {
                case '"':
                    sb.Append('"');
                    i += 2;
                    break;
                case '\\':
                    sb.Append('\\');
                    i += 2;
                    break;
                case '/':
                    sb.Append('/');
                    i += 2;
                    break;
                case 'b':
                    sb.Append('\b');
                    i += 2;
                    break;
                case 'f':
                    sb.Append('\f');
                    i += 2;
                    break;
                case 'n':
                    sb.Append('\n');
                    i += 2;
                    break;
                case 'r':
                    sb.Append('\r');
                    i += 2;
                    break;
                case 't':
                    sb.Append('\t');
                    i += 2;
                    break;
                case 'u':
                    if (i + 6 > raw.Length)
                    {
                        throw new FormatException("escape \\u cụt");
                    }

                    sb.Append((char)int.Parse(raw.AsSpan(i + 2, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                    i += 6;
                    break;
                default:
                    throw new FormatException("escape lạ");
            }
        }

        throw new FormatException("chuỗi JSON không đóng");
    }

    /// <summary>Ghi chuỗi JSON an toàn cho payload ký và cho log</summary>
    public static void WriteString(StringBuilder sb, string s, bool ensureAscii)
    {
        sb.Append('"');
        foreach (var raw in s)
        {
            var c = raw;
            switch (c)
            {
                case '"':
                    sb.Append("\\\"");
                    continue;
                case '\\':
                    sb.Append("\\\\");
                    continue;
                case '\n':
                    sb.Append("\\n");
                    continue;
                case '\r':
                    sb.Append("\\r");
                    continue;
                case '\t':
                    sb.Append("\\t");
                    continue;
                case '\b':
                    sb.Append("\\b");
                    continue;
                case '\f':
                    sb.Append("\\f");
                    continue;
                default:
                    if (c < 0x20 || (ensureAscii && c > 0x7E))
                    {
                        sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        sb.Append(c);
                    }

                    break;
            }
        }

        sb.Append('"');
    }

    /// <summary>Bọc chuỗi JSON, ensureAscii giống ensure_ascii của json.dumps trong Python</summary>
    public static string Quote(string s, bool ensureAscii)
    {
        var sb = new StringBuilder(s.Length + 2);
        WriteString(sb, s, ensureAscii);
        return sb.ToString();
    }

    /// <summary>Chuỗi Canonical UTF-8 cho license và status</summary>
    /// <remarks>
    /// Số nguyên viết thẳng, số thực giữ literal. Chuỗi escape mọi ký tự ngoài ASCII in được thành \uXXXX,
    /// khoá object sort theo code point.
    /// </remarks>
    public static void WriteCanonical(StringBuilder sb, JsonElement e)
    {
        switch (e.ValueKind)
        {
            case JsonValueKind.Object:
                // Props removes duplicate keys first, keeping the last, so duplicates never reach
                // the canonical output.
                WriteCanonicalObject(sb, Props(e));
                break;
            case JsonValueKind.Array:
                sb.Append('[');
                var first = true;
                foreach (var item in e.EnumerateArray())
                {
                    if (!first)
                    {
                        sb.Append(',');
                    }

                    first = false;
                    WriteCanonical(sb, item);
                }

                sb.Append(']');
                break;
            case JsonValueKind.String:
                WriteString(sb, Str(e)!, true);
                break;
            case JsonValueKind.Number:
            {
                var raw = e.GetRawText();
                if (raw.IndexOfAny(FloatMarks) < 0)
                {
                    // Integers are written as BigInteger so values beyond long survive and "-0"
                    // becomes "0".
                    sb.Append(BigInteger.Parse(raw, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture)
                        .ToString(CultureInfo.InvariantCulture));
                }
                else
                {
                    // Floats keep their literal text exactly, so 1.50 stays 1.50; canonical output
                    // relies on the signer using the same text.
                    sb.Append(raw);
                }

                break;
            }
            case JsonValueKind.True:
                sb.Append("true");
                break;
            case JsonValueKind.False:
                sb.Append("false");
                break;
            default:
                // Both Null and Undefined fall through to here and are written as null.
                sb.Append("null");
                break;
        }
    }

    /// <summary>Canonical của một object, khoá sort theo code point</summary>
    public static void WriteCanonicalObject(StringBuilder sb, IReadOnlyDictionary<string, JsonElement> props)
    {
        var keys = new List<string>(props.Keys);
        // Sorting by code point, not by UTF-16 unit, puts U+FFFF before an astral key, as Python
        // string ordering does.
        keys.Sort(CodePointComparer.Instance);
        sb.Append('{');
        for (var i = 0; i < keys.Count; i++)
        {
            if (i > 0)
            {
                sb.Append(',');
            }

            WriteString(sb, keys[i], true);
            sb.Append(':');
            WriteCanonical(sb, props[keys[i]]);
        }

        sb.Append('}');
    }

    /// <summary>So sánh theo thứ tự code point</summary>
    public sealed class CodePointComparer : IComparer<string>
    {
        public static readonly CodePointComparer Instance = new();

        public int Compare(string? x, string? y)
        {
            if (ReferenceEquals(x, y))
            {
                return 0;
            }

            if (x is null)
            {
                return -1;
            }

            if (y is null)
            {
                return 1;
            }

            var ix = 0;
            var iy = 0;
            while (ix < x.Length && iy < y.Length)
            {
                var a = Next(x, ref ix);
                var b = Next(y, ref iy);
                if (a != b)
                {
                    return a < b ? -1 : 1;
                }
            }

            // When one string is a prefix of the other, the shorter one sorts first; two equal
            // strings give 0.
            return (ix < x.Length ? 1 : 0) - (iy < y.Length ? 1 : 0);
        }

        private static int Next(string s, ref int i)
        {
            var c = s[i++];
            // An unpaired surrogate is compared as its own unit value.
            if (char.IsHighSurrogate(c) && i < s.Length && char.IsLowSurrogate(s[i]))
            {
                return char.ConvertToUtf32(c, s[i++]);
            }

            return c;
        }
    }
}
