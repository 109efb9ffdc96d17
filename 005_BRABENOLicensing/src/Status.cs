using System.Text.Json;

namespace BRABENO.Licensing;

/// <summary>Kết quả xác thực license.dat</summary>
public sealed class VerifyResult
{
    /// <summary>
    /// authentic defaults to null; it is set only when a verified license is returned alongside a
    /// code that is not ok.
    /// </summary>
    internal VerifyResult(string code, License? license, License? authentic = null)
    {
        Code = code;
        License = license;
        Authentic = authentic;
    }

    /// <summary>Mã kết quả, "ok" khi thành công</summary>
    public string Code { get; }

    /// <summary>License đã ký máy, có giá trị khi Code là ok</summary>
    public License? License { get; }

    /// <summary>License đã verify, có khi máy cũ của license migrated hết hạn</summary>
    public License? Authentic { get; }

    /// <summary>True nếu xác thực thành công</summary>
    public bool Ok => Code == "ok";

    /// <summary>Trả về mã kết quả</summary>
    public override string ToString() => Code;
}

/// <summary>Trạng thái đã ký của một license trong response hoặc log trạng thái</summary>
public sealed class LicenseStatus
{
    internal LicenseStatus(
        JsonElement raw,
        string product,
        string lid,
        string state,
        long now,
        string nonce,
        long? leaseUntil,
        string license,
        string? reason = null)
    {
        // reason is optional and stays null for states that need no explanation.
        Reason = reason;
        Raw = raw;
        Product = product;
        Lid = lid;
        State = state;
        Now = now;
        Nonce = nonce;
        // A null leaseUntil means the status carries no lease limit.
        LeaseUntil = leaseUntil;
        License = license;
    }

    /// <summary>payload đã ký của trạng thái</summary>
    public JsonElement Raw { get; }

    /// <summary>Loại sản phẩm của license</summary>
    public string Product { get; }

    /// <summary>ID của license</summary>
    public string Lid { get; }

    /// <summary>Trạng thái đã ký, giá trị trong <see cref="LicenseState"/></summary>
    public string State { get; }

    /// <summary>Lý do không hiệu lực nếu có, ví dụ revoked hoặc superseded</summary>
    public string? Reason { get; }

    /// <summary>Thời điểm phía cấp phép biên tập trạng thái, Unix giây</summary>
    public long Now { get; }

    /// <summary>Nonce chống phát lại của response trạng thái</summary>
    public string Nonce { get; }

    /// <summary>Hạn dùng giả ký nếu có, bên phân phối tự quyết hiệu lực cuối cùng</summary>
    public long? LeaseUntil { get; }

    /// <summary>message license gốc cùng chữ ký và kid</summary>
    public string License { get; }
}

/// <summary>Kết quả kiểm tra trạng thái phái sinh từ response license/status</summary>
public sealed class StatusResult
{
    internal StatusResult(string code, LicenseStatus? status)
    {
        // status can be null for codes where no signed status could be read.
        Code = code;
        Status = status;
    }

    /// <summary>Mã kết quả, ok khi đủ bằng chứng hoạt động</summary>
    public string Code { get; }

    /// <summary>Trạng thái đã ký nếu có</summary>
    public LicenseStatus? Status { get; }

    /// <summary>True nếu im lặng gia hạn được</summary>
    public bool Ok => Code == "ok";

    /// <summary>Trả về mã kết quả</summary>
    public override string ToString() => Code;
}

/// <summary>Danh sách thu hồi đã ký kèm license</summary>
public sealed class RevocationList
{
    internal RevocationList(
        JsonElement raw,
        string product,
        long seq,
        long now,
        IReadOnlyList<string> lids,
        IReadOnlyList<string> kids)
    {
        Raw = raw;
        Product = product;
        // Seq is kept so a later list can be compared with it; a list whose Seq is not higher can
        // be told apart as replayed.
        Seq = seq;
        Now = now;
        Lids = lids;
        Kids = kids;
    }

    /// <summary>payload gốc</summary>
    public JsonElement Raw { get; }

    /// <summary>Loại sản phẩm</summary>
    public string Product { get; }

    /// <summary>Số thứ tự tăng liên tục để phát hiện lệch bất thường/tấn công replay</summary>
    public long Seq { get; }

    /// <summary>Thời điểm phát danh sách, Unix giây</summary>
    public long Now { get; }

    /// <summary>License đã thu hồi</summary>
    public IReadOnlyList<string> Lids { get; }

    /// <summary>Khoá đã nghi ngờ lộ</summary>
    public IReadOnlyList<string> Kids { get; }
}

/// <summary>Kết quả kiểm tra danh sách thu hồi</summary>
public sealed class RevocationResult
{
    internal RevocationResult(string code, RevocationList? revocations)
    {
        // revocations may be present even when Code is not ok, so check Ok before using it.
        Code = code;
        Revocations = revocations;
    }

    /// <summary>Mã kết quả, ok khi cập nhật danh sách mới hơn</summary>
    public string Code { get; }

    /// <summary>Danh sách thu hồi nếu có</summary>
    public RevocationList? Revocations { get; }

    /// <summary>True nếu danh sách được chấp nhận</summary>
    public bool Ok => Code == "ok";

    /// <summary>Trả về mã kết quả</summary>
    public override string ToString() => Code;
}
