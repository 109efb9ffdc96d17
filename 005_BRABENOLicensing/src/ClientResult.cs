using System.Text.Json;
using BRABENO.Licensing.Internal;

namespace BRABENO.Licensing;

/// <summary>Kết quả kiểm tra giấy phép ở client. Nội dung giấy phép nằm ở <see cref="License"/>.</summary>
public sealed class ClientResult
{
    internal ClientResult(string code, License? license = null, long? leaseUntil = null,
                          bool needsOnline = false, string? revokedReason = null)
    {
        Code = code;
        // A reason is kept only for license_revoked and only if it is non-blank; otherwise it is
        // null.
        RevokedReason = code == "license_revoked" && !string.IsNullOrWhiteSpace(revokedReason)
            ? revokedReason
            : null;
        // Chỉ giữ giấy phép khi kết quả là ok.
        License = code == "ok" ? license : null;
        LeaseUntil = leaseUntil;
        NeedsOnline = needsOnline;
    }

    /// <summary>Mã kết quả (<c>ok</c> khi hợp lệ).</summary>
    public string Code { get; }

    /// <summary>Giấy phép; chỉ có khi kết quả là <c>ok</c>.</summary>
    public License? License { get; }

    /// <summary>Lý do thu hồi; chỉ có khi mã là <c>license_revoked</c>.</summary>
    public string? RevokedReason { get; }

    /// <summary>Thời điểm hết hạn thuê (unix giây), nếu có.</summary>
    public long? LeaseUntil { get; }

    /// <summary>Cần kết nối mạng để kiểm tra.</summary>
    public bool NeedsOnline { get; }

    public bool Ok => Code == "ok";

    /// <summary>Giấy phép có tính năng này.</summary>
    public bool Has(string feature) => License is not null && License.Has(feature);

    /// <summary>Tính năng được hiển thị (có hoặc chỉ được hiện).</summary>
    public bool Shows(string feature) => License is not null && License.Shows(feature);

    /// <summary>
    /// With no license, the caller's default is returned, not zero.
    /// </summary>
    public long Limit(string name, long @default = 0) => License?.Limit(name, @default) ?? @default;

    public override string ToString() => License is { } d ? $"{Code} ({d})" : Code;
}
