using System.Text;

namespace BRABENO.Licensing;

/// <summary>
/// Mã kích hoạt (Crockford Base32, 20 ký tự), dạng chuẩn <c>DDDDD-DDDDD-DDDDD-DDDDD</c>.
/// <para>- Khoảng trắng và <c>-</c> được bỏ qua (an toàn khi copy); chấp nhận cả chữ thường.</para>
/// <para>- <c>I</c>/<c>L</c> thành <c>1</c>, <c>O</c> thành <c>0</c> (dễ đánh nhầm khi đọc).</para>
/// <para>- Sai độ dài hoặc có ký tự lạ → null.</para>
/// </summary>
public static class ActivationCode
{
    private const string Crockford = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    /// <summary>Mã → dạng chuẩn; ký tự lạ → <see langword="null"/>. Không kiểm chữ ký/cấu hình ở đây.</summary>
    public static string? Normalize(string? code)
    {
        if (code is null)
        {
            return null;
        }

        var raw = new StringBuilder(24);
        foreach (var ch in code.ToUpperInvariant())
        {
            if (ch == '-' || char.IsWhiteSpace(ch))
            {
                continue;
            }

            // Ký tự phân cách FS/GS/RS/US (0x1C..0x1F): bỏ qua.
            if (ch is >= (char)0x1C and <= (char)0x1F)
            {
                continue;
            }
            // Folding I/L to 1 and O to 0 happens before the alphabet check, so those letters
            // never cause a rejection.
            raw.Append(ch is 'I' or 'L' ? '1' : ch == 'O' ? '0' : ch);
        }
        var s = raw.ToString();
        // Length is counted after separators are dropped, so "ABCDE FGHJK..." and the dashed form
        // both reach 20.
        if (s.Length != 20)
        {
            return null;
        }
        foreach (var ch in s)
        {
            // Only Crockford digits survive; U is absent from the alphabet, so a code containing U
            // is rejected rather than mapped.
            if (Crockford.IndexOf(ch) < 0)
            {
                return null;
            }
        }
        // Example: "abcde fghjk mnpqr stvwx" becomes "ABCDE-FGHJK-MNPQR-STVWX".
        return $"{s[..5]}-{s[5..10]}-{s[10..15]}-{s[15..]}";
    }
}
