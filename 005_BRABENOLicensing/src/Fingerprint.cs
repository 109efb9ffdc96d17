using System.Security.Cryptography;
using System.Text;
using BRABENO.Licensing.Internal;

namespace BRABENO.Licensing;

/// <summary>
/// Dấu vân tay máy: chuẩn hoá và băm các thành phần phần cứng.
/// </summary>
public static class Fingerprint
{
    private static readonly HashSet<string> Junk = new(StringComparer.Ordinal)
    {
        "TOBEFILLEDBYOEM", "DEFAULTSTRING", "NONE", "NA", "NOTAPPLICABLE", "NOTSPECIFIED",
        "SYSTEMSERIALNUMBER", "SYSTEMPRODUCTNAME", "BASEBOARDSERIALNUMBER", "CHASSISSERIALNUMBER",
        "OEM", "123456789", "0123456789",
    };

    /// <summary>Chỉ giữ <c>A–Z 0–9</c> (chữ thường đổi thành chữ hoa). Trả null nếu rỗng, là giá trị rác, hoặc toàn <c>0</c>/<c>F</c>.</summary>
    public static string? NormalizeComponent(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        var sb = new StringBuilder(value.Length);
        foreach (var ch in value)
        {
            // Only ASCII a–z is upper-cased; other letters, including accented ones, are then
            // dropped by the range check.
            var c = ch is >= 'a' and <= 'z' ? (char)(ch - 32) : ch;
            if ((c is >= 'A' and <= 'Z') || (c is >= '0' and <= '9'))
            {
                sb.Append(c);
            }
        }
        var s = sb.ToString();
        // Example: "to be filled by o.e.m." normalises to TOBEFILLEDBYOEM and is rejected;
        // "0000-0000" becomes all zeros and is rejected.
        return s.Length == 0 || Junk.Contains(s) || AllSame(s, '0') || AllSame(s, 'F') ? null : s;
    }

    private static bool AllSame(string s, char c)
    {
        foreach (var ch in s)
        {
            if (ch != c)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>Băm một thành phần (kèm sản phẩm và tên thành phần); null nếu giá trị không dùng được.</summary>
    public static string? HashComponent(string product, string name, string raw)
    {
        var n = NormalizeComponent(raw);
        if (n is null)
        {
            return null;
        }
        // Product and component name are in the hashed input, so the same serial hashes
        // differently per product and per slot. Only the first 9 bytes of the digest are kept,
        // giving a 12-character string.
        return Base64Url.Encode(SHA256.HashData(Syntax.StrictUtf8.GetBytes($"brabeno-fp-v1|{product}|{name}|{n}")).AsSpan(0, 9));
    }

    /// <summary>Băm các thành phần thô thành dấu vân tay; bỏ qua giá trị null và giá trị rác.</summary>
    public static Dictionary<string, string> HashFingerprint(string product, IEnumerable<KeyValuePair<string, string>> raw)
    {
        ArgumentNullException.ThrowIfNull(raw);
        var fp = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (name, value) in raw)
        {
            // Null values are skipped here because NormalizeComponent throws on null.
            if (value is null)
            {
                continue;
            }
            var h = HashComponent(product, name, value);
            if (h is not null)
            {
                // Components whose values normalise to nothing are left out entirely, so the
                // result may be empty.
                fp[name] = h;
            }
        }
        return fp;
    }

    /// <summary>Thành phần thô của máy; ngoài Windows trả về rỗng.</summary>
    public static Dictionary<string, string> CollectRaw() =>
        OperatingSystem.IsWindows() ? WindowsFingerprint.Collect() : new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>Dấu vân tay đã băm của máy hiện tại.</summary>
    public static Dictionary<string, string> Machine(string product) => HashFingerprint(product, CollectRaw());
}
