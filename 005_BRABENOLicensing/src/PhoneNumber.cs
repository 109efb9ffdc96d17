using System.Text;

namespace BRABENO.Licensing;

/// <summary>Chuẩn hoá số điện thoại</summary>
public static class PhoneNumber
{
    /// <summary>Chuẩn hoá số điện thoại về dạng Việt Nam bắt đầu bằng 0, không hợp lệ thì trả về null</summary>
    public static string? Normalize(string? text)
    {
        if (text is null)
        {
            return null;
        }

        // Separators are dropped anywhere in the string, so "(+84) 912-345.678" collapses to
        // "+84912345678" before the prefix checks run.
        var b = new StringBuilder(text.Length);
        foreach (var ch in text)
        {
            if (char.IsWhiteSpace(ch) || ch is >= '\x1c' and <= '\x1f' || ch is '(' or ')' or '-' or '.')
            {
                continue;
            }

            b.Append(ch);
        }

        var t = b.ToString();
        // "+84" is always rewritten, whatever the length; the later length check rejects anything
        // that ends up outside 10 to 11 digits.
        if (t.StartsWith("+84", StringComparison.Ordinal))
        {
            t = "0" + t[3..];
        }
        else if (t.StartsWith("84", StringComparison.Ordinal) && t.Length is 11 or 12)
        {
            t = "0" + t[2..];
        }

        // The length is tested before t[0], so an empty string returns null instead of indexing
        // out of range.
        if (t.Length is < 10 or > 11 || t[0] != '0')
        {
            return null;
        }

        for (var i = 0; i < t.Length; i++)
        {
            if (t[i] < '0' || t[i] > '9')
            {
                return null;
            }
        }

        return t;
    }
}
