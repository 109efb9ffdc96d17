using System.Text.Json;

namespace BRABENO.Licensing;

/// <summary>Kết quả phía client của một lần gọi API.</summary>
public sealed class ApiResult
{
    /// <summary>
    /// Every field except Code is optional; a failed call typically carries only the error code.
    /// </summary>
    internal ApiResult(string code, string? token = null, License? license = null, LicenseStatus? status = null,
                       string? statusBundle = null, RevocationList? revocations = null,
                       string? revocationsBundle = null, int? next = null, bool claim = false, bool check = false)
    {
        Code = code;
        Token = token;
        License = license;
        Status = status;
        StatusBundle = statusBundle;
        Revocations = revocations;
        RevocationsBundle = revocationsBundle;
        Next = next;
        Claim = claim;
        Check = check;
    }

    /// <summary><c>ok</c> hoặc mã lỗi dạng snake_case.</summary>
    public string Code { get; }

    /// <summary>
    /// Success is an exact ordinal match on "ok"; any other code, including casing variants, counts
    /// as failure.
    /// </summary>
    public bool Ok => Code == "ok";

    /// <summary>Token giấy phép (nếu có).</summary>
    public string? Token { get; }

    public License? License { get; }

    /// <summary>Trạng thái giấy phép (nếu có).</summary>
    public LicenseStatus? Status { get; }

    /// <summary>Gói trạng thái giấy phép dạng chuỗi (nếu có).</summary>
    public string? StatusBundle { get; }

    /// <summary>Danh sách thu hồi (nếu có).</summary>
    public RevocationList? Revocations { get; }

    /// <summary>Gói danh sách thu hồi dạng chuỗi (nếu có).</summary>
    public string? RevocationsBundle { get; }

    /// <summary>
    /// Exposed as received; a null value means the response did not supply it.
    /// </summary>
    public int? Next { get; }

    public bool Claim { get; }

    public bool Check { get; }

    /// <summary>
    /// When a license is present its summary is appended, e.g. "ok (prod/plan lid=... cust=...)".
    /// </summary>
    public override string ToString() => License is { } d ? $"{Code} ({d})" : Code;
}
