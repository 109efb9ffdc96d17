using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using BRABENO.Licensing.Internal;

namespace BRABENO.Licensing;

/// <summary>Tenant-admin HTTP client (spec §9.3, §21), .NET 8. Gửi mã Kích hoạt + request code tới license
/// server; phản hồi mang license/status đều được XÁC MINH trước khi trả kết quả. Mọi hàm trả
/// <c>ApiResult{Code}</c>, không ném exception cho lỗi nghiệp vụ (spec §22).</summary>
/// <remarks>HttpClient không tự retry; roots/fingerprint được đóng băng lúc khai báo (spec §13).</remarks>
public sealed class LicenseApi : IDisposable
{
    /// <summary>next mặc định khi phản hồi ping thiếu hoặc không phải số nguyên.</summary>
    public const int PingDefaultNext = 3600;

    /// <summary>Sàn next ping (= 300).</summary>
    public const int PingMinNext = 300;

    /// <summary>Trần next ping (= 86400).</summary>
    public const int PingMaxNext = 86400;

    /// <summary>Thử lại khi offline/429 (= 900).</summary>
    public const int PingRetry = 900;

    /// <summary>Số ngày off tối đa trong một ping — spec §10.1.</summary>
    public const int PingOffDays = 62;

    private readonly IReadOnlyDictionary<string, string> _roots;
    private readonly string[] _revokedKids;
    private readonly string _apiBase;
    private readonly long? _buildTime;
    private readonly Lazy<IReadOnlyDictionary<string, string>> _fingerprint;
    private readonly HttpClient _http;
    private readonly bool _ownsHttp;

    /// <summary>Tạo client. Đóng băng roots/fingerprint; áp lỗi khai báo (spec §5, §5.1, §13, §22).</summary>
    public LicenseApi(LicenseApiOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Configuration errors throw, unlike request-time errors, which return ApiResult codes.
        if (!Syntax.IsProd(options.Product))
            throw new ArgumentException("Product không hợp lệ (spec §5: [a-z0-9][a-z0-9-]{1,31}).", nameof(options));
        // A null InstallId is allowed; only a non-null value must match the pattern.
        if (options.InstallId != null && !Syntax.IsInst(options.InstallId))
            throw new ArgumentException("InstallId phải khớp [A-Za-z0-9_-]{8,64} (spec §5.1).", nameof(options));
        if (options.Roots == null || options.Roots.Count == 0)
            throw new ArgumentException("Cần ít nhất một root tin cậy.", nameof(options));
        Product = options.Product;
        // The options are copied with ordinal keys, so later changes to the caller's dictionary do
        // not change which roots are trusted.
        _roots = new Dictionary<string, string>(options.Roots, StringComparer.Ordinal);
        // RevokedKids is materialized once so a lazy sequence is not re-enumerated on every
        // verification.
        _revokedKids = (options.RevokedKids ?? Array.Empty<string>()).ToArray();
        _apiBase = (options.ApiBase ?? "https://license.vendor.example").TrimEnd('/');
        _buildTime = options.BuildTime;
        InstallId = options.InstallId;
        var fp = options.Fingerprint == null
            ? null
            : new Dictionary<string, string>(options.Fingerprint, StringComparer.Ordinal);
        // The machine fingerprint is computed on first use, not in the constructor. A supplied
        // fingerprint is copied now, which freezes it.
        _fingerprint = new Lazy<IReadOnlyDictionary<string, string>>(() => fp ?? BRABENO.Licensing.Fingerprint.Machine(Product));
        // Only a client created here is marked as owned, so Dispose never closes a host's
        // HttpClient.
        if (options.HttpClient != null) _http = options.HttpClient;
        else { _http = Transport.NewClient(options.HttpHandler); _ownsHttp = true; }
    }

    /// <summary>Product slug (spec §5).</summary>
    public string Product { get; }

    /// <summary>install_id cấp phát (spec §5.1), hoặc <c>null</c>.</summary>
    public string? InstallId { get; }

    /// <summary>machine_fp của máy — tính một lần ở lần truy cập đầu (spec §8).</summary>
    public IReadOnlyDictionary<string, string> Fingerprint => _fingerprint.Value;

    /// <summary>Đóng HttpClient do client sở hữu (HttpClient do host cấp thì bỏ qua).</summary>
    public void Dispose() { if (_ownsHttp) _http.Dispose(); }

    // ─────────────── request code builder ───────────────
    /// <summary>Encode request code <c>LREQ1.…</c> từ fingerprint + install_id của client (spec §6.1).</summary>
    public string RequestCode(string? host = null, string? app = null)
        => Request.Encode(Product, Fingerprint, InstallId, host ?? LicenseClient.DefaultHost(), app,
            DateTimeOffset.UtcNow.ToUnixTimeSeconds());

    // ─────────────── 7.1 /v1/activate — Kích hoạt ───────────────
    /// <summary>Nạp mã Kích hoạt cho máy này. Phản hồi xác minh trước khi trả; offline → <c>offline</c>.
    /// Có thể ném OperationCanceledException nếu Token bị huỷ.</summary>
    /// <param name="requestCode">Mặc định là RequestCode().</param>
    /// <param name="cancellationToken">Hủy yêu cầu khi đang chờ phản hồi.</param>
    public Task<ApiResult> ActivateAsync(string code, string? requestCode = null,
        CancellationToken cancellationToken = default)
    {
        // A code that will not normalize is rejected locally with no network call.
        var normalized = ActivationCode.Normalize(code);
        if (normalized == null) return Task.FromResult(new ApiResult("code_invalid"));
        var req = requestCode ?? RequestCode();
        // A request code that cannot be decoded is rejected before the nonce is generated or the
        // server is contacted.
        if (!Request.TryDecode(req, out _)) return Task.FromResult(new ApiResult("bad_request"));
        // A fresh nonce is created for each request and passed on to ObtainAsync, which must match
        // it in the signed status.
        var nonce = NewNonce();
        // The body is built by hand; Q escapes every value, so caller strings cannot break the
        // JSON.
        var body = "{\"code\":" + Q(normalized) + ",\"req\":" + Q(req) + ",\"nonce\":" + Q(nonce) + "}";
        return ObtainAsync("/v1/activate", body, nonce, cancellationToken);
    }

    // ─────────────── 7.2 /v1/trial ───────────────
    /// <summary>Xin license dùng thử cho máy này; phản hồi xác minh trước khi trả.</summary>
    public Task<ApiResult> StartTrialAsync(string? requestCode = null, CancellationToken cancellationToken = default)
    {
        var req = requestCode ?? RequestCode();
        if (!Request.TryDecode(req, out _)) return Task.FromResult(new ApiResult("bad_request"));
        var nonce = NewNonce();
        var body = "{\"req\":" + Q(req) + ",\"nonce\":" + Q(nonce) + "}";
        return ObtainAsync("/v1/trial", body, nonce, cancellationToken);
    }

    // ─────────────── 7.3 /v1/claim ───────────────
    /// <summary>Xin license shop cho máy này; phản hồi xác minh trước khi trả.</summary>
    public Task<ApiResult> ClaimAsync(string? requestCode = null, CancellationToken cancellationToken = default)
    {
        var req = requestCode ?? RequestCode();
        if (!Request.TryDecode(req, out _)) return Task.FromResult(new ApiResult("bad_request"));
        var nonce = NewNonce();
        var body = "{\"req\":" + Q(req) + ",\"nonce\":" + Q(nonce) + "}";
        return ObtainAsync("/v1/claim", body, nonce, cancellationToken);
    }

    // ─────────────── 7.4 /v1/contact — trial form + SĐT (spec §16) ───────────────
    /// <summary>Gửi thông tin liên hệ của shop. Thư viện chuẩn hoá SĐT trước khi gửi; request code phải thuộc
    /// đúng product. <paramref name="code"/> không bắt buộc; nếu có thì phải là mã Kích hoạt hợp lệ.</summary>
    public async Task<ApiResult> SubmitContactAsync(string shop, string phone, string? address = null,
        string? code = null, string? requestCode = null, CancellationToken cancellationToken = default)
    {
        var req = requestCode ?? RequestCode();
        if (!Request.TryDecode(req, out var body)!) return new ApiResult("bad_request");
        // Only this call requires the request code to be for this client's product. The other
        // calls only check that it decodes.
        if (!string.Equals(body!.Product, Product, StringComparison.Ordinal)) return new ApiResult("product_mismatch");
        var normalized = PhoneNumber.Normalize(phone);
        // The phone number is normalized locally; an unparsable number never reaches the server.
        if (normalized == null) return new ApiResult("invalid_phone");
        var sb = new StringBuilder("{\"req\":").Append(Q(req)).Append(",\"shop\":").Append(Q(shop ?? ""))
            .Append(",\"phone\":").Append(Q(normalized));
        // Null and empty addresses are both left out of the body rather than sent as "".
        if (!string.IsNullOrEmpty(address)) sb.Append(",\"address\":").Append(Q(address));
        if (!string.IsNullOrEmpty(code))
        {
            var c = ActivationCode.Normalize(code);
            // A supplied but invalid code aborts the whole submission instead of being dropped
            // silently.
            if (c == null) return new ApiResult("code_invalid");
            sb.Append(",\"code\":").Append(Q(c));
        }
        sb.Append('}');
        var (err, _) = await CallAsync(HttpMethod.Post, "/v1/contact", sb.ToString(), cancellationToken).ConfigureAwait(false);
        // This endpoint returns no signed data, so only the result code is passed back.
        return new ApiResult(err!);
    }

    /// <summary>Gửi yêu cầu cấp license, xác minh status theo nonce rồi xác minh license trước khi trả.</summary>
    private async Task<ApiResult> ObtainAsync(string path, string body, string nonce, CancellationToken ct)
    {
        var (err, response) = await CallAsync(HttpMethod.Post, path, body, ct).ConfigureAwait(false);
        if (err != "ok") return new ApiResult(err!);
        // Both license and status must be present strings; if either is missing, nothing is
        // verified.
        var token = PyJson.GetStr(response, "license");
        var status = PyJson.GetStr(response, "status");
        if (token == null || status == null) return new ApiResult("bad_response");
        // If no lid can be read from the token, the result is "malformed" before the status is
        // checked.
        var lid = LicenseClient.PeekLid(token);
        if (lid == null) return new ApiResult("malformed");
        // The status is checked against this request's nonce, so a replayed reply from another
        // call fails. The lid is taken from the license before it is verified, and the verified
        // status must name that same lid.
        var verified = LicenseVerifier.VerifyStatus(status, Product, lid, _roots, _revokedKids, nonce);
        if (!verified.Ok) return new ApiResult(verified.Code);
        var snapshot = verified.Status!;
        // Any state other than "ok" stops here. The caller still gets the verified snapshot and
        // raw status but no license.
        if (snapshot.State != "ok") return new ApiResult("license_revoked", null, null, snapshot, status);
        // The license is verified against the status's signed Now, not the local clock.
        var v = Verify(token, snapshot.Now);
        if (!v.Ok) return new ApiResult(v.Code, null, null, snapshot, status);
        // The armored form is returned when it normalizes; otherwise the token is returned exactly
        // as the server sent it.
        return new ApiResult("ok", Armor.TryNormalize(token) ?? token, v.License, snapshot, status);
    }

    // ─────────────── 7.5 /v1/check ───────────────
    /// <summary>Kiểm tra trạng thái license qua <c>POST /v1/check</c>; status ký được xác minh theo nonce.
    /// Nếu server kèm license cùng lid, hợp lệ và có <c>iat</c> lớn hơn <paramref name="iat"/> thì trả kèm
    /// license đó. Có thể ném OperationCanceledException nếu Token bị huỷ.</summary>
    public async Task<ApiResult> CheckAsync(string lid, long iat, string? requestCode = null,
        CancellationToken cancellationToken = default)
    {
        var nonce = NewNonce();
        // iat is written in invariant culture so the number never takes a locale's digit grouping.
        // req is sent only when given; here it is not defaulted to RequestCode().
        var body = "{\"prod\":" + Q(Product) + ",\"lid\":" + Q(lid) + ",\"nonce\":" + Q(nonce) + ",\"iat\":"
            + iat.ToString(CultureInfo.InvariantCulture) + (requestCode == null ? "" : ",\"req\":" + Q(requestCode)) + "}";
        var (err, body2) = await CallAsync(HttpMethod.Post, "/v1/check", body, cancellationToken).ConfigureAwait(false);
        if (err != "ok") return new ApiResult(err!);
        var status = PyJson.GetStr(body2, "status");
        if (status == null) return new ApiResult("bad_response");
        var verified = LicenseVerifier.VerifyStatus(status, Product, lid, _roots, _revokedKids, nonce);
        if (!verified.Ok) return new ApiResult(verified.Code);
        var snapshot = verified.Status!;
        // Chỉ nhận license mới khi hợp lệ, cùng lid và iat mới hơn.
        if (snapshot.State == "ok" && snapshot.License != null)
        {
            var v = Verify(snapshot.License, snapshot.Now);
            // The comparison is strict, so a license whose iat equals the caller's is not returned
            // as new. A valid license for a different lid is also dropped.
            if (v.Ok && v.License!.Lid == lid && v.License.IssuedAt > iat)
                return new ApiResult("ok", Armor.TryNormalize(snapshot.License) ?? snapshot.License,
                    v.License, snapshot, status);
        }
        // A verified status without a usable newer license is still "ok", with no license
        // attached.
        return new ApiResult("ok", null, null, snapshot, status);
    }

    // ─────────────── GET /v1/revocations/{product} ───────────────
    /// <summary>Lấy danh sách revocation của product qua <c>GET /v1/revocations/{product}</c>. Trả
    /// <see cref="ApiResult.Revocations"/> đã xác minh và <see cref="ApiResult.RevocationAttestation"/> gốc.
    /// Có thể ném OperationCanceledException nếu Token bị huỷ.</summary>
    public async Task<ApiResult> FetchRevocationsAsync(CancellationToken cancellationToken = default)
    {
        var (err, body) = await CallAsync(HttpMethod.Get, "/v1/revocations/" + Product, null, cancellationToken)
            .ConfigureAwait(false);
        if (err != "ok") return new ApiResult(err!);
        // The raw attestation is returned too, so the caller can store it and verify it again
        // later.
        var attestation = PyJson.GetStr(body, "rev");
        if (attestation == null) return new ApiResult("bad_response");
        var v = LicenseVerifier.VerifyRevocations(attestation, Product, _roots, _revokedKids);
        if (!v.Ok) return new ApiResult(v.Code);
        return new ApiResult("ok", null, null, null, null, v.Revocations, attestation);
    }

    // ─────────────── 10.2–10.4 /v1/ping ───────────────
    /// <summary>Report nhịp: body = {req, code, lid?, off?, bye?}.</summary>
    /// <remarks><paramref name="code">code</paramref> phải là ping code hợp lệ (spec §10.2).
    /// <paramref name="off">off</paramref>: các ngày offline, được bỏ trùng và sắp thứ tự trước khi gửi; tối đa
    /// 62 ngày. <paramref name="lid">lid</paramref> gửi kèm nếu có. <paramref name="bye">bye</paramref> =
    /// goodbye (spec §10.4). Phản hồi {next, claim?, check?}: next được kẹp trong 300..86400.
    /// <paramref name="cancellationToken"/> có thể ném OperationCanceledException.</remarks>
    public async Task<ApiResult> PingAsync(string code, string? lid = null,
        IEnumerable<string>? off = null, bool bye = false, string? requestCode = null, CancellationToken cancellationToken = default)
    {
        var req = requestCode ?? RequestCode();
        if (!Request.TryDecode(req, out _) || !Syntax.IsPingCode(code)) return new ApiResult("bad_request");
        // Ordinal sorting removes duplicate days and gives the server a stable order.
        var days = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var d in off ?? Array.Empty<string>())
        {
            // One malformed day rejects the whole ping before anything is sent.
            if (!Syntax.IsDay(d)) return new ApiResult("bad_request");
            days.Add(d);
        }
        // The limit is checked after duplicates are removed, so 70 entries covering 62 distinct
        // days are accepted.
        if (days.Count > PingOffDays) return new ApiResult("bad_request");
        var (err, body) = await CallAsync(HttpMethod.Post, "/v1/ping", PingBody(req, code, lid, days, bye), cancellationToken)
            .ConfigureAwait(false);
        if (err != "ok") return new ApiResult(err!);
        return new ApiResult("ok", null, null, null, null, null, null, PingNext(body), PingClaim(body), PingCheck(body));
    }

    /// <summary>Ngày Việt (UTC+7), định dạng "yyyy-MM-dd".</summary>
    public static string VnDay(long unixSeconds) =>
        DateTimeOffset.FromUnixTimeSeconds(unixSeconds + 25200).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    // ──────────────────── Payload ping ────────────────────
    internal static string PingBody(string req, string code, string? lid, IReadOnlyCollection<string> off, bool bye)
    {
        var sb = new StringBuilder("{\"req\":").Append(Q(req)).Append(",\"code\":").Append(Q(code));
        // Null and empty lids are both left out of the body.
        if (!string.IsNullOrEmpty(lid)) sb.Append(",\"lid\":").Append(Q(lid));
        // An empty off set is left out entirely instead of being sent as [].
        if (off.Count > 0)
        {
            sb.Append(",\"off\":[");
            var first = true;
            foreach (var o in off) { if (!first) sb.Append(','); first = false; sb.Append(Q(o)); }
            sb.Append(']');
        }
        // bye is sent only when true; false is never written.
        if (bye) sb.Append(",\"bye\":true");
        return sb.Append('}').ToString();
    }

    /// <summary>
    /// A missing or non-integer next gives 3600. Integers are clamped to 300..86400, so 10 becomes
    /// 300 and 100000 becomes 86400. A literal too large for long is treated as long.MaxValue, or
    /// long.MinValue if negative, so 1e30 written as digits still clamps to 86400.
    /// </summary>
    internal static int PingNext(JsonElement response) =>
        !PyJson.TryGet(response, "next", out var n) || !PyJson.IsIntegerLiteral(n)
            ? PingDefaultNext
            : (int)Math.Clamp(n.TryGetInt64(out var lv) ? lv
                : n.GetRawText().StartsWith('-') ? long.MinValue : long.MaxValue, PingMinNext, PingMaxNext);

    /// <summary>
    /// Only a JSON true counts; "true", 1 or a missing field all give false.
    /// </summary>
    internal static bool PingClaim(JsonElement response) =>
        PyJson.TryGet(response, "claim", out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Only a JSON true counts; "true", 1 or a missing field all give false.
    /// </summary>
    internal static bool PingCheck(JsonElement response) =>
        PyJson.TryGet(response, "check", out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Every license check uses this client's product, roots, revoked kids, build time, fingerprint
    /// and install id.
    /// </summary>
    private VerifyResult Verify(string token, long now)
        => LicenseVerifier.VerifyLicense(token, Product, _roots, now, _revokedKids, null, _buildTime,
            Fingerprint, InstallId);

    /// <summary>Gửi yêu cầu tới server. Không kết nối được → offline; body không phải JSON object →
    /// bad_response; 2xx → ok kèm body; còn lại trả trường <c>error</c> của server hoặc bad_response.</summary>
    private async Task<(string? Err, JsonElement Body)> CallAsync(HttpMethod method, string path,
        string? jsonBody, CancellationToken ct)
    {
        (int Status, byte[] Body) raw;
        // A null result from the transport means the server could not be reached; it is reported
        // as "offline" rather than thrown.
        if (await Transport.SendAsync(_http, method, _apiBase + path, jsonBody, ct).ConfigureAwait(false) is { } r) raw = r;
        else return ("offline", default);
        JsonElement body;
        // Any parse failure, of whatever exception type, becomes bad_response.
        try { body = PyJson.Parse(raw.Body); } catch (Exception) { return ("bad_response", default); }
        if (body.ValueKind != JsonValueKind.Object) return ("bad_response", default);
        // Any status from 200 to 299 counts as success. The body is parsed first, so even an error
        // reply must be a JSON object; otherwise the server's error field is never read.
        if (raw.Status >= 200 && raw.Status < PingMinNext) return ("ok", body);
        var serverErr = PyJson.GetStr(body, "error");
        // An empty or missing error field becomes bad_response, so callers always get a non-empty
        // code.
        return (string.IsNullOrEmpty(serverErr) ? "bad_response" : serverErr, default);
    }

    /// <summary>Nonce mỗi yêu cầu: 16 byte ngẫu nhiên, base64url.</summary>
    private static string NewNonce() => Base64Url.Encode(RandomNumberGenerator.GetBytes(16));

    /// <summary>
    /// Every string placed in a hand-built JSON body goes through this quoting.
    /// </summary>
    private static string Q(string s) => PyJson.Quote(s, true);
}

/// <summary>Cấu hình <see cref="LicenseApi"/> (spec §22).</summary>
public sealed class LicenseApiOptions
{
    /// <summary>Product slug của app (spec §5).</summary>
    public required string Product { get; init; }

    /// <summary>Root tin cậy dùng xác minh chữ ký — spec §21.3.</summary>
    public required IReadOnlyDictionary<string, string> Roots { get; init; }

    /// <summary>Thời điểm build của app, chuyển cho bước xác minh license.</summary>
    public long? BuildTime { get; init; }

    /// <summary>install_id cấp phát (spec §5.1).</summary>
    public string? InstallId { get; init; }

    /// <summary>machine_fp dùng thay cho fingerprint của máy (spec §8).
    /// Mặc định Fingerprint.Machine(Product).</summary>
    public IReadOnlyDictionary<string, string>? Fingerprint { get; init; }

    /// <summary>Base URL của license server.</summary>
    public string ApiBase { get; init; } = "https://license.vendor.example";

    /// <summary>kid đã thu hồi, dùng trong mọi bước xác minh (spec §21.2).</summary>
    public IEnumerable<string> RevokedKids { get; init; } = Array.Empty<string>();

    /// <summary>HttpMessageHandler tùy chỉnh cho HttpClient do thư viện tạo.</summary>
    public HttpMessageHandler? HttpHandler { get; init; }

    /// <summary>HttpClient dùng chung do host cấp (null = thư viện tạo mới và sở hữu Dispose).</summary>
    public HttpClient? HttpClient { get; init; }
}
