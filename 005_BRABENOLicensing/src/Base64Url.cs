using System.Diagnostics.CodeAnalysis;
using BRABENO.Licensing.Internal;

namespace BRABENO.Licensing;

/// <summary>Base64 dạng URL: không có <c>=</c>, dùng <c>-</c> <c>_</c> — an toàn trong URL, tên tệp và dòng lệnh.</summary>
public static class Base64Url
{
    public static string Encode(ReadOnlySpan<byte> data)
    {
        var s = Convert.ToBase64String(data);
        var e = s.Length;
        // Example: 1 byte encodes to "AQ==" and is emitted as "AQ".
        while (e > 0 && s[e - 1] == '=')
        {
            e--;
        }
        return string.Create(e, s, (span, src) =>
        {
            for (var i = 0; i < span.Length; i++)
            {
                var c = src[i];
                span[i] = c == '+' ? '-' : c == '/' ? '_' : c;
            }
        });
    }

    /// <summary>Giải mã nghiêm ngặt; ký tự lạ, độ dài sai hoặc bit thừa khác 0 → <see cref="FormatException"/>.</summary>
    public static byte[] Decode(string text)
    {
        if (!TryDecode(text, out var data))
        {
            throw new FormatException("b64u không hợp lệ");
        }
        return data;
    }

    public static bool TryDecode(string? text, [NotNullWhen(true)] out byte[]? data)
    {
        data = null;
        // A length of 1 mod 4 can never come from whole bytes, so it is rejected before padding.
        if (text is null || !Syntax.IsB64uAlphabet(text) || text.Length % 4 == 1)
        {
            return false;
        }
        // Example: length 6 gets 2 '=' signs, length 7 gets 1, and length 8 gets none.
        var pad = (4 - text.Length % 4) % 4;
        var std = new char[text.Length + pad];
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            std[i] = c == '-' ? '+' : c == '_' ? '/' : c;
        }
        for (var i = text.Length; i < std.Length; i++)
        {
            std[i] = '=';
        }
        byte[] decoded;
        try
        {
            decoded = Convert.FromBase64CharArray(std, 0, std.Length);
        }
        catch (FormatException)
        {
            return false;
        }
        // Mã hoá lại phải khớp tuyệt đối (bit thừa = 0).
        if (!string.Equals(Encode(decoded), text, StringComparison.Ordinal))
        {
            return false;
        }
        data = decoded;
        return true;
    }
}
