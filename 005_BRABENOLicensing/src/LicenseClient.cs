using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BRABENO.Licensing.Internal;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace BRABENO.Licensing;

/// <summary>Client giấy phép gắn với một sản phẩm.</summary>
public sealed class LicenseClient : IDisposable
{
    /// <summary>Tên file giấy phép trong <see cref="StoreDir"/>.</summary>
    public const string LicenseFileName = "license.dqslic";

    /// <summary>Tên file giấy phép đã bị thu hồi trong <see cref="StoreDir"/>.</summary>
    public const string RevokedLicenseFileName = "license.revoked.dqslic";

    /// <summary>Tên file trạng thái trong <see cref="StoreDir"/>.</summary>
    public const string StateFileName = "state.json";

    private const long RollbackTolerance = 21_600;
    private const long CheckInterval = 86_400;
    private const long HwWriteStep = 3_600;

    private readonly IReadOnlyDictionary<string, string> _roots;
    private readonly HashSet<string> _revokedKids;
    private readonly string _apiBase;
    private readonly string _aiBase;
    private readonly long? _buildTime;
    private readonly Func<long> _clock;
    private readonly Lazy<IReadOnlyDictionary<string, string>> _fingerprint;
    private readonly HttpClient _http;
    private readonly bool _ownsHttp;
    private string? _revCacheBundle;
    private RevocationList? _revCacheValue;
    /// <summary>Bảo vệ đăng ký khoá với Cổng AI.</summary>
    private readonly SemaphoreSlim _aiGate = new(1, 1);
    /// <summary>
    /// Khóa mọi thao tác đọc rồi ghi lại giấy phép và state, để hai luồng chạy cùng lúc
    /// không ghi đè nhau bằng dữ liệu cũ.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>Kiểm tra cấu hình; <paramref name="options"/> không được null.</summary>
    public LicenseClient(LicenseClientOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (!Syntax.IsProd(options.Product))
        {
            throw new ArgumentException("Product không hợp lệ (spec §5: [a-z0-9][a-z0-9-]{1,31}).", nameof(options));
        }

        if (options.InstallId != null && !Syntax.IsInst(options.InstallId))
        {
            throw new ArgumentException("InstallId phải khớp [A-Za-z0-9_-]{8,64} (spec §5.1).", nameof(options));
        }

        if (options.Roots == null || options.Roots.Count == 0)
        {
            throw new ArgumentException("Cần ít nhất một root tin cậy.", nameof(options));
        }

        if (string.IsNullOrWhiteSpace(options.StoreDir))
        {
            throw new ArgumentException("Cần StoreDir.", nameof(options));
        }

        Product = options.Product;
        // The roots and revoked key ids are copied, so later changes to the options object have no
        // effect.
        _roots = new Dictionary<string, string>(options.Roots, StringComparer.Ordinal);
        _revokedKids = new HashSet<string>(options.RevokedKids ?? [], StringComparer.Ordinal);
        // The trailing '/' is trimmed because request paths start with '/'.
        _apiBase = (options.ApiBase ?? DefaultApiBase).TrimEnd('/');
        _aiBase = (options.AiBase ?? DefaultAiBase).TrimEnd('/');
        _buildTime = options.BuildTime;
        InstallId = options.InstallId;
        App = options.App;
        StoreDir = options.StoreDir;
        _clock = options.Clock ?? (() => DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        var fp = options.Fingerprint == null
            ? null
            : new Dictionary<string, string>(options.Fingerprint, StringComparer.Ordinal);
        // The machine fingerprint is built on first use, and only if none was supplied.
        _fingerprint = new Lazy<IReadOnlyDictionary<string, string>>(
            () => fp ?? BRABENO.Licensing.Fingerprint.Machine(Product));
        if (options.HttpClient != null)
        {
            _http = options.HttpClient;
        }
        else
        {
            _http = Transport.NewClient(options.HttpHandler);
            _ownsHttp = true;
        }
    }

    /// <summary>Sản phẩm — ghi vào giấy phép, yêu cầu và bộ thu hồi.</summary>
    public string Product { get; }
    /// <summary>Thư mục chứa giấy phép và state; khác máy hoặc khác app thì tách.</summary>
    public string StoreDir { get; }
    /// <summary>Mã cài đặt có mặt mới ghi vào yêu cầu; ở ngoài <c>[A-Za-z0-9_-]{8,64}</c> bị bỏ.</summary>
    public string? InstallId { get; }
    /// <summary>Ứng dụng trong sản phẩm, cũng ghi vào yêu cầu.</summary>
    public string? App { get; }
    /// <summary>Dấu vân máy của client — tự dựng khi không cung cấp.</summary>
    public IReadOnlyDictionary<string, string> Fingerprint => _fingerprint.Value;
    /// <summary>File giấy phép trong <see cref="StoreDir"/>.</summary>
    public string LicensePath => Path.Combine(StoreDir, LicenseFileName);

    /// <summary>Nơi giấy phép bị thu hồi được chuyển tới, xem <see cref="LicenseFileName"/>.</summary>
    public string RevokedLicensePath => Path.Combine(StoreDir, RevokedLicenseFileName);

    /// <summary>File trạng thái trong <see cref="StoreDir"/>.</summary>
    public string StatePath => Path.Combine(StoreDir, StateFileName);

    /// <summary>
    /// Giải phóng tài nguyên (chỉ dọn khi chính client sở hữu <c>HttpClient</c> nội bộ).
    /// </summary>
    public void Dispose()
    {
        if (_ownsHttp)
        {
            // A caller-supplied HttpClient is left for the caller to dispose.
            _http.Dispose();
        }
    }

    /// <summary>
    /// Đánh giá trạng thái hiện tại mà không đụng mạng: đọc giấy phép, đồng hồ máy,
    /// bộ thu hồi đã lưu và lease; trả quyền nếu hợp lệ, ngược lại gắn mã lý do
    /// (kèm <see cref="ClientResult.Why"/> nếu bị thu hồi).
    /// </summary>
    public ClientResult Evaluate()
    {
        lock (_gate) {
        var loaded = ReadLicense();
        if (loaded == null) {
            // Không còn giấy phép, vì thu hồi hay vì không bao giờ có.
            return File.Exists(RevokedLicensePath)
                ? new ClientResult("license_revoked", null, null, false, LoadState().Why)
                : new ClientResult("no_license", null, null, false, null);
        }

        var state = LoadState();
        var sys = _clock();
        // The clock counts as rolled back only when it is more than RollbackTolerance (21,600 s,
        // six hours) behind the high-water mark. For example, with Hw = 1,000,000, a clock reading
        // of 978,399 is rejected and 978,400 is still accepted. The result is marked due so the
        // caller goes online to recover.
        if (sys + RollbackTolerance < state.Hw)
        {
            return new ClientResult("clock_rollback", null, null, true);
        }

        // Expiry and lease checks use the later of the system clock and the high-water mark, so a
        // clock turned back inside the tolerance cannot revive an expired licence or lease.
        var now = Math.Max(sys, state.Hw);
        // The high-water mark is persisted only once the clock has moved more than HwWriteStep
        // (3,600 s) past it, so not every Evaluate writes to disk. The write is not flushed
        // durably, and IO or access errors are ignored because this call has already used the
        // in-memory value.
        if (sys > state.Hw + HwWriteStep) {
            state.Hw = sys;
            try {
                SaveState(state, durable: false);
            } catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
            }
        }

        var v = Verify(loaded, state, now, out var lic);
        if (!v.Ok) {
            // An online check is suggested only when the token parsed as authentic, is not revoked
            // and is not offline-only. A revoked licence is never reported as due.
            var due = lic != null && v.Code != "license_revoked" && lic.OnlineMode != "none" && Due(sys, state.LastCheck);
            return new ClientResult(v.Code, null, null, due,
                v.Code == "license_revoked" ? state.Why : null);
        }

        var grantVerified = v.License!;
        var lease = grantVerified.OnlineMode != "none" ? Lease(state, grantVerified.Lid, now) : null;
        // A licence in "req" online mode is refused without a valid, unexpired lease even when the
        // token itself verifies.
        if (grantVerified.OnlineMode == "req" && lease == null) {
            return new ClientResult("lease_required", null, null, true);
        }

        var due2 = grantVerified.OnlineMode != "none" && Due(sys, state.LastCheck);
        return new ClientResult("ok", grantVerified, lease, due2);
        }
    }

    /// <summary>
    /// Cài token ngoại tuyến: xác minh, lưu giấy phép đã chuẩn hóa cùng trạng thái rồi trả
    /// kết quả như <see cref="Evaluate"/>; token không hợp lệ thì không ghi gì.
    /// </summary>
    public ClientResult Install(string text)
    {
        lock (_gate) {
        var state = LoadState();
        var now = Math.Max(_clock(), state.Hw);
        var v = Verify(text, state, now, out var lic);
        if (!v.Ok) {
            return new ClientResult(v.Code);
        }

        StoreNewLicense(Armor.TryNormalize(text)!, v.License!, state);
        SaveState(state);
        }

        return Evaluate();
    }

    /// <summary>Mã yêu cầu của máy này để gửi cho nhà phát hành.</summary>
    public string RequestCode(string? host = null, string? app = null) =>
        Request.Encode(Product, Fingerprint, InstallId, host ?? DefaultHost(), app ?? App, _clock());

    /// <summary>Không lấy được thì null thay vì văng, phần tên máy là tùy chọn.</summary>
    internal static string? DefaultHost()
    {
        try {
            var h = Environment.GetEnvironmentVariable("COMPUTERNAME");
            if (string.IsNullOrEmpty(h)) {
                h = Environment.MachineName;
            }

            return string.IsNullOrEmpty(h) ? null : h;
        } catch (InvalidOperationException) {
            return null;
        }
    }

    /// <summary>Kích hoạt bằng mã kích hoạt; lỗi trả về trong kết quả, không ném.</summary>
    public Task<ClientResult> ActivateAsync(string code, CancellationToken cancellationToken = default)
    {
        var normalized = ActivationCode.Normalize(code);
        if (normalized == null)
        {
            return Task.FromResult(new ClientResult("code_invalid"));
        }

        var nonce = NewNonce();
        var body = "{\"code\":" + Q(normalized) + ",\"req\":" + Q(RequestCode()) + ",\"nonce\":" +
                   Q(nonce) + "}";
        return ObtainAsync("/v1/activate", body, nonce, cancellationToken);
    }

    /// <summary>Xin giấy phép bản trial cho máy này.</summary>
    public Task<ClientResult> StartTrialAsync(CancellationToken cancellationToken = default)
    {
        var nonce = NewNonce();
        var body = "{\"req\":" + Q(RequestCode()) + ",\"nonce\":" + Q(nonce) + "}";
        return ObtainAsync("/v1/trial", body, nonce, cancellationToken);
    }

    /// <summary>Nhận giấy phép đã được cấp sẵn cho máy này.</summary>
    public Task<ClientResult> ClaimAsync(CancellationToken cancellationToken = default)
    {
        var nonce = NewNonce();
        var body = "{\"req\":" + Q(RequestCode()) + ",\"nonce\":" + Q(nonce) + "}";
        return ObtainAsync("/v1/claim", body, nonce, cancellationToken);
    }

    private async Task<ClientResult> ObtainAsync(string path, string body, string nonce, CancellationToken ct)
    {
        JsonElement data;
        try {
            data = await CallAsync(HttpMethod.Post, path, body, ct).ConfigureAwait(false);
        } catch (ApiFailure f) {
            return new ClientResult(f.Code);
        }

        var license = PyJson.GetStr(data, "license");
        var status = PyJson.GetStr(data, "status");
        if (license == null || status == null) {
            return new ClientResult("malformed");
        }

        lock (_gate) {
        var state = LoadState();
        var sys = _clock();
        // This first pass uses only local time and exists to get the authentic licence's lid. The
        // status is then verified against that lid and this request's nonce, so a reply captured
        // from another request is rejected.
        var v = Verify(license, state, Math.Max(sys, state.Hw), out var lic);
        if (lic == null) {
            return new ClientResult(v.Code);
        }

        var lid = lic.Lid;
        var sr = LicenseVerifier.VerifyStatus(status, Product, lid, _roots, RevokedSets(state).Kids, nonce);
        if (!sr.Ok) {
            return new ClientResult(sr.Code);
        }

        var sta = sr.Status!;
        // A revoked reply is recorded and saved before the licence is stored, so a revoked token
        // is never written as the current licence.
        if (sta.State == "revoked") {
            ApplyStatus(state, sta, status, lid);
            SaveState(state);
            return new ClientResult("license_revoked", null, null, false, sta.Reason);
        }

        // Verify again with the server's time as a lower bound, so a licence that is valid by the
        // server clock is not rejected because the local clock runs slow.
        v = Verify(license, state, Math.Max(sys, sta.Now), out var fresh);
        if (!v.Ok) {
            return new ClientResult(v.Code);
        }

        StoreNewLicense(Armor.TryNormalize(license)!, v.License!, state);
        ApplyStatus(state, sta, status, lid);
        // The check mark uses the local clock read before the call, because Due compares it
        // against the local clock.
        state.LastCheck = sys;
        SaveState(state);
        }

        return Evaluate();
    }

    /// <summary>
    /// Gọi check rồi tải bộ thu hồi; chỉ chạm mạng khi cần. Ở cuối luôn
    /// đánh giá lại để áp các quyết định (thu hồi…) đã lưu.
    /// </summary>
    public async Task<ClientResult> CheckOnlineAsync(bool force = false, CancellationToken cancellationToken = default)
    {
        long iat;
        string nonce;
        JsonElement data;
        string? status;
        string lid;
        long sys0;
        // Không giữ khóa trong lúc gọi mạng.
        lock (_gate) {
        var loaded = ReadLicense();
        if (loaded == null) {
            // Monitor locks are reentrant, so calling Evaluate while holding _gate does not
            // deadlock.
            return Evaluate();
        }

        var state0 = LoadState();
        sys0 = _clock();
        // A clock found rolled back forces an online check even when force is false and none is
        // due yet.
        var back = sys0 + RollbackTolerance < state0.Hw;
        // The revocation check comes before the null check on lic0. It relies on a license_revoked
        // result carrying the authentic licence.
        if (Verify(loaded, state0, Math.Max(sys0, state0.Hw), out var lic0).Code == "license_revoked") {
            RetireLicense(lic0!.Lid);
            return new ClientResult("license_revoked", null, null, false, state0.Why);
        }

        if (lic0 == null) {
            return Evaluate();
        }

        lid = lic0.Lid;
        iat = lic0.IssuedAt;
        if (lic0.OnlineMode == "none" || (!force && !back && !Due(sys0, state0.LastCheck))) {
            return Evaluate();
        }
        } // mở khóa trước khi gửi yêu cầu.
        // Nonce riêng cho từng yêu cầu, một gói bắt về không phát lại được.
        nonce = NewNonce();
        var body = "{\"prod\":" + Q(Product) + ",\"lid\":" + Q(lid) + ",\"nonce\":" + Q(nonce) +
                   ",\"iat\":" + iat.ToString(CultureInfo.InvariantCulture) + ",\"req\":" +
                   Q(RequestCode()) + "}";
        try {
            data = await CallAsync(HttpMethod.Post, "/v1/check", body, cancellationToken).ConfigureAwait(false);
        } catch (ApiFailure f) {
            return new ClientResult(f.Code);
        }

        status = PyJson.GetStr(data, "status");
        lock (_gate) {
        var state = LoadState();
        var sr = LicenseVerifier.VerifyStatus(status, Product, lid, _roots, RevokedSets(state).Kids, nonce);
        if (!sr.Ok) {
            return new ClientResult(sr.Code);
        }

        var sta = sr.Status!;
        ApplyStatus(state, sta, status!, lid);
        // The last check is recorded even when the reply is a revocation, and it uses the clock
        // read before the request.
        state.LastCheck = sys0; // dù thu hồi hay không cũng tính là lần hỏi xong
        if (sta.State == "revoked") {
            RetireLicense(lid);
            SaveState(state);
            return new ClientResult("license_revoked", null, null, false, sta.Reason);
        }

        // Server có thể gửi kèm giấy mới; chỉ lưu khi hợp lệ và cùng lid.
        if (sta.License != null) {
            var cv = Verify(sta.License, state, Math.Max(sys0, sta.Now), out var fresh);
            // A licence sent with the reply replaces the stored one only if it verifies and keeps
            // the same lid, so a reply cannot switch this install to another licence.
            if (cv.Ok && cv.License!.Lid == lid) {
                SaveLicense(Armor.TryNormalize(sta.License)!, cv.License);
            }
        }

        SaveState(state);
        }

        // Tải bộ thu hồi; lỗi tải thì giữ nguyên bộ đã lưu.
        string? rs;
        try {
            rs = PyJson.GetStr(await CallAsync(HttpMethod.Get, "/v1/revocations/" + Product, null, cancellationToken).ConfigureAwait(false), "rev");
        } catch (ApiFailure) {
            rs = null;
        }

        lock (_gate) {
        var state = LoadState();
        if (rs != null) {
            var rr = LicenseVerifier.VerifyRevocations(rs, Product, _roots, RevokedSets(state).Kids);
            var curr = StoredRevocations(state);
            // Only a bundle with a strictly higher sequence replaces the stored one, so an older
            // signed bundle cannot roll revocations back. With nothing stored the floor is -1, so
            // sequence 0 is accepted.
            if (rr.Ok && rr.Revocations!.Seq > (curr?.Seq ?? -1)) {
                state.Rev = rs;
                SaveState(state);
            }
        }

        var rv = StoredRevocations(state);
        // The licence is retired by lid after the list is refreshed. A list that failed to
        // download falls back to the one already stored.
        if (rv != null && Contains(rv.Lids, lid)) {
            RetireLicense(lid);
            MarkRevoked(state, lid);
            SaveState(state);
            return new ClientResult("license_revoked", null, null, false, state.Why);
        }
        }

        return Evaluate();
    }

    /// <summary>
    /// <c>POST /v1/ping</c>: gửi mã yêu cầu, lid và các ngày không liên lạc được; theo phản hồi
    /// thì nhận giấy phép hoặc kiểm tra online ngay.
    /// </summary>
    public async Task<ApiResult> PingAsync(bool bye = false, CancellationToken cancellationToken = default)
    {
        List<string> sent;
        string? lid;
        string body;
        try {
            var session = Evaluate();
            lid = session.License?.Lid;
            if (lid == null)
            {
                lock (_gate)
                {
                    lid = PeekLid(ReadLicense());
                }
            }

            lock (_gate)
            {
                sent = LoadState().Off;
            }

            body = BRABENO.Licensing.LicenseApi.PingBody(RequestCode(), session.Code,
                Syntax.IsLid(lid) ? lid : null, sent, bye);
        } catch (Exception) {
            // Any failure while building the body returns bad_request with a 900-second next
            // interval, and nothing is sent.
            return new ApiResult("bad_request", next: 900, claim: false, check: false);
        }

        JsonElement data;
        try {
            data = await CallAsync(HttpMethod.Post, "/v1/ping", body, cancellationToken).ConfigureAwait(false);
        } catch (ApiFailure f) {
            // Only a failed call records today as a day without a connection.
            RememberOffDay();
            return new ApiResult(f.Code, next: 900, claim: false, check: false);
        }

        if (sent.Count > 0)
        { // server đã nhận nên bỏ khỏi danh sách kẻo ping sau gửi lại; ghi lỗi thì gửi lại cũng không sao.
            lock (_gate)
            {
                try {
                    var state = LoadState();
                    state.Off.RemoveAll(sent.Contains);
                    SaveState(state, durable: false);
                } catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
                }
            }
        }

        var claim = BRABENO.Licensing.LicenseApi.PingClaim(data);
        // A farewell ping never starts a claim or a check.
        if (claim && !bye) {
            try {
                await ClaimAsync(cancellationToken).ConfigureAwait(false);
            } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
                throw;
            } catch (Exception) {
            }
        }

        var check = BRABENO.Licensing.LicenseApi.PingCheck(data);
        if (check && !bye) {
            try {
                await CheckOnlineAsync(force: true, cancellationToken).ConfigureAwait(false);
            } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
                throw;
            } catch (Exception) {
            }
        }

        return new ApiResult("ok", next: BRABENO.Licensing.LicenseApi.PingNext(data), claim: claim, check: check);
    }

    /// <summary>Ghi nhận hôm nay là một ngày không liên lạc được với server.</summary>
    private void RememberOffDay()
    {
        lock (_gate)
        {
            try {
                var state = LoadState();
                var day = BRABENO.Licensing.LicenseApi.VnDay(_clock());
                if (!state.Off.Contains(day)) {
                    state.Off.Add(day);
                    SaveState(state, durable: false);
                }
            } catch (Exception) {
            }
        }
    }

    // ─── nội bộ ────────────────────────────────────────────────

    private VerifyResult Verify(string token, State state, long now, out License? authentic)
    {
        var (kids, licenses) = RevokedSets(state);
        return LicenseVerifier.VerifyLicenseDetailed(
            token, Product, _roots, now, kids, licenses, _buildTime, Fingerprint, InstallId, out authentic);
    }

    private RevocationList? StoredRevocations(State state)
    {
        if (string.IsNullOrEmpty(state.Rev)) {
            return null;
        }

        // Chỉ xác minh lại khi gói đã lưu thay đổi.
        if (!string.Equals(_revCacheBundle, state.Rev, StringComparison.Ordinal))
        {
            // The stored bundle is checked against the configured revoked key ids only, not
            // against key ids taken from the bundle itself. The result, including a failure as
            // null, is cached under the exact bundle string.
            var r = LicenseVerifier.VerifyRevocations(state.Rev, Product, _roots, _revokedKids);
            _revCacheValue = r.Ok ? r.Revocations : null;
            _revCacheBundle = state.Rev;
        }

        return _revCacheValue;
    }

    private (HashSet<string> Kids, HashSet<string> Lids) RevokedSets(State state)
    {
        var s = StoredRevocations(state);
        var kids = new HashSet<string>(_revokedKids, StringComparer.Ordinal);
        // Revoked lids combine those recorded locally with those in the stored bundle. A bundle
        // that fails verification adds nothing.
        var lids = new HashSet<string>(state.Revoked, StringComparer.Ordinal);
        if (s != null)
        {
            kids.UnionWith(s.Kids);
            lids.UnionWith(s.Lids);
        }

        return (kids, lids);
    }

    private long? Lease(State state, string lid, long now)
    {
        if (string.IsNullOrEmpty(state.Lease))
        {
            return null;
        }

        var v = LicenseVerifier.VerifyStatus(state.Lease, Product, lid, _roots, RevokedSets(state).Kids);
        if (!v.Ok || v.Status!.State != "ok")
        {
            return null;
        }

        // A lease without an end time, or whose end is already past, counts as no lease.
        if (!(v.Status.LeaseUntil is { } until) || now > until)
        {
            return null;
        }

        return until;
    }

    private static bool Due(long sys, long lastCheck)
    {
        var gap = sys - lastCheck;
        // A negative gap, meaning the clock is now earlier than the last check, also counts as
        // due. For example, lastCheck = 1,000 and sys = 87,400 gives a gap of 86,400, which is
        // due; sys = 87,399 is not due.
        return gap < 0 || gap >= CheckInterval;
    }

    private static void ApplyStatus(State state, LicenseStatus sta, string bundle, string lid)
    {
        // The server's time becomes the new high-water mark for every status applied, whatever the
        // state.
        state.Hw = sta.Now;
        if (sta.State == "ok")
        {
            state.Lease = bundle;
            return;
        }

        if (sta.State == "revoked")
        {
            state.Lease = null;
            state.Why = sta.Reason;
            MarkRevoked(state, lid);
        }
    }

    private static void MarkRevoked(State state, string lid)
    {
        if (!state.Revoked.Contains(lid))
        {
            state.Revoked.Add(lid);
        }
    }

    private static bool Contains(IReadOnlyList<string> list, string value)
    {
        foreach (var item in list)
        {
            if (item == value)
            {
                return true;
            }
        }

        return false;
    }

    private string? ReadLicense()
    {
        byte[] raw;
        try {
            raw = File.ReadAllBytes(LicensePath);
        } catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException) {
            return null;
        } catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
            // A read error returns an empty token rather than null, so the caller reports an
            // invalid licence instead of no licence.
            return ""; // lỗi đọc thì trả chuỗi rỗng (token rỗng bị từ chối).
        }

        try {
            return Syntax.StrictUtf8.GetString(raw);
        } catch (ArgumentException) {
            // UTF-8 hỏng cũng trả chuỗi rỗng như lỗi đọc.
            return "";
        }
    }

    private void SaveLicense(string token, License lic) =>
        // UTF-8 không BOM.
        WriteAtomic(LicensePath, Encoding.UTF8.GetBytes(Armor.Wrap(token, ArmorHeader(lic))), true);

    /// <summary>
    /// Lưu giấy phép mới; nếu lid đổi thì xóa lease, mốc kiểm tra và lý do thu hồi cũ.
    /// </summary>
    private void StoreNewLicense(string token, License lic, State state)
    {
        // A different lid, or no readable licence, clears the lease, the check mark and the
        // revocation reason. Keeping them would let them carry over to the new licence. Setting
        // LastCheck to 0 makes the next check due.
        if (PeekLid(ReadLicense()) != lic.Lid)
        {
            state.Lease = null;
            state.LastCheck = 0;
            state.Why = null;
        }

        SaveLicense(token, lic);
    }

    /// <summary>Chuyển giấy phép đang lưu sang file thu hồi nếu nó mang lid này.</summary>
    private void RetireLicense(string lid)
    {
        if (PeekLid(ReadLicense()) != lid)
        {
            return;
        }

        try {
            // Overwriting keeps only the latest revoked licence. Move failures are ignored and the
            // revocation is still recorded in state.
            File.Move(LicensePath, RevokedLicensePath, true);
        } catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
        }
    }

    internal static string? PeekLid(string? token)
    {
        if (string.IsNullOrEmpty(token))
        {
            return null;
        }

        try {
            var armored = Armor.TryNormalize(token);
            if (armored == null)
            {
                return null;
            }

            // The lid is read without checking the signature, so this is only for lookup and
            // comparison, never for granting. A '~' suffix is dropped and the payload is the
            // second dot-separated part.
            var compact = armored.Split('~')[0];
            var parts = compact.Split('.');
            if (parts.Length < 2 || !Base64Url.TryDecode(parts[1], out var payload))
            {
                return null;
            }

            return PyJson.GetStr(PyJson.ParseObject(payload), "lid");
        } catch (Exception) {
            return null;
        }
    }

    // Dòng chú thích cho người mở file giấy phép.
    private static string ArmorHeader(License lic)
    {
        // Tên khách do người nhập: ký tự xuống dòng hoặc điều khiển trong dòng chú thích sẽ làm
        // hỏng file, nên thay bằng dấu cách. Xét theo code point để không cắt đôi cặp surrogate.
        bool IsPrintable(UnicodeCategory cat) => cat switch
        {
            UnicodeCategory.SpaceSeparator or UnicodeCategory.Format or
            UnicodeCategory.Control or UnicodeCategory.Surrogate or
            UnicodeCategory.PrivateUse or UnicodeCategory.LineSeparator or
            UnicodeCategory.ParagraphSeparator or UnicodeCategory.OtherNotAssigned => false,
            _ => true,
        };

        // An empty customer name falls back to the customer id.
        var name = lic.CustomerName.Length > 0 ? lic.CustomerName : lic.CustomerId;
        var raw = $"Cấp cho: {name} — {lic.Product} gói {lic.Plan}";
        var clean = new StringBuilder(raw.Length);
        for (var i = 0; i < raw.Length; i++)
        {
            var ch = raw[i];
            // A valid surrogate pair is classified as one code point and kept or replaced as a
            // whole.
            if (char.IsHighSurrogate(ch) && i + 1 < raw.Length && char.IsLowSurrogate(raw[i + 1]))
            {
                if (IsPrintable(CharUnicodeInfo.GetUnicodeCategory(raw, i)))
                {
                    clean.Append(ch).Append(raw[i + 1]);
                }
                else
                {
                    clean.Append(' ');
                }

                i++;
                continue;
            }

            // Lone surrogates and non-printable characters each become a single space, so the
            // header stays on one line.
            if (char.IsSurrogate(ch) || !IsPrintable(CharUnicodeInfo.GetUnicodeCategory(ch)))
            {
                clean.Append(' ');
                continue;
            }

            clean.Append(ch);
        }

        return clean.ToString();
    }

    private byte[] StateKey()
    {
        // The key depends only on the product and on the fingerprint values in key order. If any
        // value changes, the stored MAC no longer matches and LoadState starts from an empty
        // state.
        var keys = new List<string>(Fingerprint.Keys);
        // Sắp theo code point để thứ tự không phụ thuộc văn hóa.
        keys.Sort(PyJson.CodePointComparer.Instance);
        var material = new StringBuilder();
        foreach (var k in keys)
        {
            material.Append(Fingerprint[k]);
        }

        return SHA256.HashData(Syntax.StrictUtf8.GetBytes($"brabeno-state-v1|{Product}|{material}"));
    }

    /// <summary>MAC của state, khóa gắn với máy.</summary>
    private string StateMac(string canonicalFields) =>
        Base64Url.Encode(HMACSHA256.HashData(StateKey(), Syntax.StrictUtf8.GetBytes(canonicalFields)));

    private State LoadState()
    {
        try {
            var root = PyJson.Parse(File.ReadAllBytes(StatePath));
            if (root.ValueKind != JsonValueKind.Object)
            {
                return new State();
            }

            var props = PyJson.Props(root);
            // The MAC is removed before the remaining fields are canonicalized, so it covers every
            // other field. The canonical form must match the string SaveState signs.
            if (!props.Remove("mac", out var macEl))
            {
                return new State();
            }

            var macClaimed = PyJson.Str(macEl);
            if (macClaimed == null)
            {
                return new State();
            }

            var canonical = new StringBuilder();
            PyJson.WriteCanonicalObject(canonical, props);
            var expected = StateMac(canonical.ToString());
            // The comparison runs in fixed time. Any mismatch discards the whole file rather than
            // keeping some fields.
            if (!CryptographicOperations.FixedTimeEquals(
                    Encoding.UTF8.GetBytes(macClaimed),
                    Encoding.UTF8.GetBytes(expected)))
            {
                return new State();
            }

            var state = new State();
            // hw and last_check must be integers, and lease and rev must be strings or null.
            // Anything else resets the state.
            if (!props.TryGetValue("hw", out var hwEl) || !PyJson.IsInt(hwEl, out state.Hw))
            {
                return new State();
            }

            if (!props.TryGetValue("last_check", out var lcEl) || !PyJson.IsInt(lcEl, out state.LastCheck))
            {
                return new State();
            }

            if (!propStr(props, "lease", out state.Lease) || !propStr(props, "rev", out state.Rev))
            {
                return new State();
            }

            if (!props.TryGetValue("revoked", out var revokedEl) || revokedEl.ValueKind != JsonValueKind.Array)
            {
                return new State();
            }

            foreach (var item in revokedEl.EnumerateArray())
            {
                var str = PyJson.Str(item);
                if (str == null)
                {
                    return new State();
                }

                state.Revoked.Add(str);
            }

            // off và why có thể vắng.
            if (props.TryGetValue("off", out var offEl))
            {
                if (offEl.ValueKind != JsonValueKind.Array)
                {
                    return new State();
                }

                foreach (var item in offEl.EnumerateArray())
                {
                    var str = PyJson.Str(item);
                    if (str == null)
                    {
                        return new State();
                    }

                    state.Off.Add(str);
                }
            }

            if (props.TryGetValue("why", out var whyEl))
            {
                var str = PyJson.Str(whyEl);
                if (str == null)
                {
                    return new State();
                }

                state.Why = str;
            }

            return state;
        } catch (Exception) {
            // Unreadable, missing or malformed state all yield a fresh state with Hw = 0, so the
            // rollback check starts over.
            return new State();
        }
    }

    private void SaveState(State state, bool durable = true)
    {
        static string SortedList(List<string> items, int keep)
        {
            // Duplicates are removed and the items sorted by code point before trimming, so the
            // kept entries are the last ones in that order.
            var list = new List<string>(new HashSet<string>(items, StringComparer.Ordinal));
            list.Sort(PyJson.CodePointComparer.Instance);
            // Chỉ giữ các mục cuối cùng để state.json không lớn mãi.
            if (list.Count > keep)
            {
                list.RemoveRange(0, list.Count - keep);
            }

            var sb = new StringBuilder("[");
            for (var i = 0; i < list.Count; i++)
            {
                if (i > 0)
                {
                    sb.Append(',');
                }

                PyJson.WriteString(sb, list[i], true);
            }

            return sb.Append(']').ToString();
        }

        var revoked = SortedList(state.Revoked, int.MaxValue);
        // At most 62 offline days are kept. The revoked lids are never trimmed.
        var off = SortedList(state.Off, 62);
        var hw = state.Hw.ToString(CultureInfo.InvariantCulture);
        var lastCheck = state.LastCheck.ToString(CultureInfo.InvariantCulture);
        var lease = state.Lease == null ? "null" : PyJson.Quote(state.Lease, true);
        var rev = state.Rev == null ? "null" : PyJson.Quote(state.Rev, true);
        var why = state.Why == null ? "" : ",\"why\":" + PyJson.Quote(state.Why, true);
        // Keys are in sorted order and "why" is omitted when null. This must match
        // PyJson.WriteCanonicalObject in LoadState, or every saved state fails its MAC on the next
        // load.
        var canonical =
            "{\"hw\":" + hw + ",\"last_check\":" + lastCheck + ",\"lease\":" + lease +
            ",\"off\":" + off + ",\"rev\":" + rev + ",\"revoked\":" + revoked + why + "}";
        var mac = StateMac(canonical);
        // The written form is the canonical form with "mac" inserted at its sorted position
        // between "lease" and "off".
        var serialized =
            "{\"hw\":" + hw + ",\"last_check\":" + lastCheck + ",\"lease\":" + lease +
            ",\"mac\":" + PyJson.Quote(mac, true) + ",\"off\":" + off + ",\"rev\":" + rev + ",\"revoked\":" +
            revoked + why + "}";
        WriteAtomic(StatePath, Encoding.UTF8.GetBytes(serialized), durable);
    }

    private void WriteAtomic(string path, byte[] data, bool durable)
    {
        // Each write goes to a new temp file and is then moved over the target, so readers see
        // either the old file or the new one, never a partial write.
        Directory.CreateDirectory(StoreDir);
        // Tên tạm ngẫu nhiên để nhiều tiến trình ghi cùng lúc không đè nhau.
        var temp = Path.Combine(
            StoreDir, "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try {
            // CreateNew fails rather than reuse an existing temp file. Flush(true) forces the data
            // to disk only for durable writes.
            using (var fs = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                fs.Write(data, 0, data.Length);
                if (durable)
                {
                    fs.Flush(true);
                }
            }

            File.Move(temp, path, true);
        } catch {
            try {
                File.Delete(temp);
            } catch (Exception) {
            }

            // The temp file is removed on any failure and the original exception is rethrown.
            throw;
        }
    }

    private async Task<JsonElement> CallAsync(HttpMethod method, string path, string? jsonBody, CancellationToken ct)
    {
        var got = await Transport.SendAsync(_http, method, _apiBase + path, jsonBody, ct).ConfigureAwait(false);
        // A missing reply, a body that is not JSON, or a non-object body are all reported as
        // "offline".
        if (got is not { } reply)
        {
            throw new ApiFailure("offline");
        }

        var (status, raw) = reply;
        JsonElement data;
        try {
            data = PyJson.Parse(raw);
        } catch (FormatException) {
            throw new ApiFailure("offline");
        }

        if (data.ValueKind != JsonValueKind.Object)
        {
            throw new ApiFailure("offline");
        }

        if (status is < 200 or >= 300)
        {
            // A non-2xx status uses the server's "error" code, or "offline" when that code is
            // missing or empty.
            var code = PyJson.GetStr(data, "error");
            throw new ApiFailure(string.IsNullOrEmpty(code) ? "offline" : code!);
        }

        return data;
    }

    /// <summary>Địa chỉ API giấy phép mặc định.</summary>
    public const string DefaultApiBase = "https://license.vendor.example";

    // ─── Cổng AI ───────────────────────────────────────────────

    /// <summary>Tên file khoá thiết bị AI trong <see cref="StoreDir"/>.</summary>
    public const string AiKeyFileName = "ai-device.key";

    /// <summary>File khoá thiết bị AI, tách khỏi giấy phép.</summary>
    public string AiKeyPath => Path.Combine(StoreDir, AiKeyFileName);

    /// <summary>Địa chỉ Cổng AI mặc định.</summary>
    public const string DefaultAiBase = "https://ai.vendor.example";

    /// <summary>Endpoint của một module AI trong sản phẩm này.</summary>
    public Uri AiEndpoint(string module)
    {
        if (string.IsNullOrEmpty(module) ||
            !module.All(ch => char.IsAsciiLetterOrDigit(ch) || ch == '_') ||
            module.Length > 64)
        {
            throw new ArgumentException("Tên module AI: chữ, số, dấu _.", nameof(module));
        }

        return new Uri($"{_aiBase}/{Product}/{module}/");
    }

    /// <summary>Handler ký các yêu cầu gửi tới Cổng AI.</summary>
    public DelegatingHandler CreateAiHandler(HttpMessageHandler? inner = null) =>
        new AiSigningHandler(this) { InnerHandler = inner ?? new HttpClientHandler() };

    /// <summary>
    /// Báo một lượt gọi AI không tính phí; trả <c>"ok"</c> hoặc mã lỗi, chỉ ném khi bị hủy.
    /// </summary>
    public async Task<string> ReportAiUsageAsync(
        string requestId, string reason = "no_rows", CancellationToken cancellationToken = default)
    {
        // The request id must be exactly 26 ASCII letters or digits. Anything else returns
        // bad_request without going to the network.
        if (string.IsNullOrEmpty(requestId) || requestId.Length != 26 ||
            !requestId.All(char.IsAsciiLetterOrDigit))
        {
            return "bad_request";
        }

        var path = "/usage/" + requestId;
        // The exact bytes sent are also the bytes hashed into the signature, so the body must not
        // be re-encoded after signing.
        var body = Encoding.UTF8.GetBytes(
            "{\"billable\":false,\"reason\":" + Q(reason.Length > 40 ? reason[..40] : reason) + "}");
        try {
            using var resp = await SendAiSignedAsync(path, body, cancellationToken).ConfigureAwait(false);
            return resp.IsSuccessStatusCode
                ? "ok"
                : (await AiError.ReadAsync(resp, cancellationToken).ConfigureAwait(false))?.Type ?? "offline";
        } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
            throw;
        } catch (Exception) {
            return "offline";
        }
    }

    /// <summary>Tài khoản AI của sản phẩm trong khoảng ngày; <paramref name="limit"/> từ 1 tới 500.</summary>
    public async Task<AiAccount> GetAiAccountAsync(
        DateOnly? from = null, DateOnly? to = null, int limit = 200, CancellationToken ct = default)
    {
        if (limit is < 1 or > 500)
        {
            throw new ArgumentOutOfRangeException(nameof(limit), "limit từ 1 tới 500.");
        }

        var fields = new List<string>();
        if (from.HasValue)
        {
            fields.Add("\"from\":" + Q(from.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
        }

        if (to.HasValue)
        {
            fields.Add("\"to\":" + Q(to.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
        }

        fields.Add("\"limit\":" + limit.ToString(CultureInfo.InvariantCulture));
        var body = Encoding.UTF8.GetBytes("{" + string.Join(",", fields) + "}");
        var path = "/" + Product + "/account";

        var enroll = await EnsureAiEnrolledAsync(false, ct).ConfigureAwait(false);
        if (enroll != null)
        {
            throw await AiException.FromAsync(enroll, ct).ConfigureAwait(false);
        }

        var resp = await SendAiSignedAsync(path, body, ct).ConfigureAwait(false);
        try {
            // If the server no longer knows this device key, the client forces a fresh enrollment
            // and retries once. A second failure is thrown, not retried.
            if (resp.StatusCode == HttpStatusCode.Unauthorized &&
                (await AiError.ReadKeepingAsync(resp, ct, true).ConfigureAwait(false))?.Type == "device_unknown") {
                resp.Dispose();
                ForgetAiEnrollment();
                var reenroll = await EnsureAiEnrolledAsync(true, ct).ConfigureAwait(false);
                if (reenroll != null)
                {
                    throw await AiException.FromAsync(reenroll, ct).ConfigureAwait(false);
                }

                resp = await SendAiSignedAsync(path, body, ct).ConfigureAwait(false);
            }

            if (!resp.IsSuccessStatusCode)
            {
                throw await AiException.FromAsync(resp, ct).ConfigureAwait(false);
            }

            var raw = await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
            try {
                return JsonSerializer.Deserialize<AiAccount>(raw, AiAccount.Json)
                    ?? throw new AiException(new AiError
                    {
                        Type = "api_error", Message = "Cổng AI trả về dữ liệu lạ.",
                        HttpStatus = (int)resp.StatusCode,
                    });
            } catch (JsonException) {
                throw new AiException(new AiError
                {
                    Type = "api_error", Message = "Cổng AI trả về dữ liệu lạ.",
                    HttpStatus = (int)resp.StatusCode,
                });
            }
        } finally {
            resp.Dispose();
        }
    }

    private async Task<HttpResponseMessage> SendAiSignedAsync(
        string path, byte[] body, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Each AI request is capped at Transport.Timeout even if the caller's token never cancels.
        cts.CancelAfter(Transport.Timeout);
        using var req = new HttpRequestMessage(HttpMethod.Post, _aiBase + path)
        {
            Content = new ByteArrayContent(body),
        };
        req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        req.Headers.UserAgent.ParseAdd("brabeno-licensing-dotnet/1");
        req.Headers.TryAddWithoutValidation("Authorization", SignAi("POST", path, body));
        return await _http.SendAsync(req, cts.Token).ConfigureAwait(false);
    }

    /// <summary>Khoá thiết bị AI; chưa có hoặc hỏng thì tạo mới và phải đăng ký lại.</summary>
    private Ed25519PrivateKeyParameters AiKey()
    {
        lock (_gate) {
            try {
                // The key file holds 32 bytes as base64url. A corrupt or wrong-length file is
                // replaced with a new key. Read errors other than a missing file or directory
                // propagate.
                if (Base64Url.TryDecode(File.ReadAllText(AiKeyPath, Encoding.ASCII).Trim(), out var sk) &&
                    sk.Length == 32)
                {
                    return new Ed25519PrivateKeyParameters(sk, 0);
                }
            } catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException) {
            }

            var key = RandomNumberGenerator.GetBytes(32);
            WriteAtomic(AiKeyPath, Encoding.ASCII.GetBytes(Base64Url.Encode(key)), durable: true);
            // Khoá mới chưa được server biết, phải đăng ký lại.
            _aiEnrolled = false;
            return new Ed25519PrivateKeyParameters(key, 0);
        }
    }

    /// <summary>Chuỗi được ký cho một yêu cầu gửi Cổng AI.</summary>
    internal static string AiSigningString(string method, string path, long ts, string nonce, byte[] body) =>
        $"brabeno-ai-v1\n{method}\n{path}\n{ts}\n{nonce}\n{Base64Url.Encode(SHA256.HashData(body))}";

    /// <summary>Giá trị header Authorization ký bằng khoá thiết bị AI.</summary>
    internal string SignAi(string method, string path, byte[] body)
    {
        // Lid của giấy phép đang lưu, rỗng nếu chưa có.
        var lid = PeekLid(ReadLicense()) ?? "";
        // The timestamp uses the real UTC clock, not the injected clock, so the server sees wall
        // time.
        var ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var nonce = NewNonce();
        var signer = new Ed25519Signer();
        signer.Init(true, AiKey());
        var msg = Encoding.UTF8.GetBytes(AiSigningString(method, path, ts, nonce, body));
        signer.BlockUpdate(msg, 0, msg.Length);
        return $"BRABENO-AI lid={lid}, ts={ts}, nonce={nonce}, sig={Base64Url.Encode(signer.GenerateSignature())}";
    }

    /// <summary>
    /// Đăng ký khoá thiết bị với Cổng AI nếu chưa có; trả null khi xong, ngược lại trả phản hồi lỗi.
    /// </summary>
    internal async Task<HttpResponseMessage?> EnsureAiEnrolledAsync(bool force, CancellationToken ct)
    {
        if (_aiEnrolled && !force)
        {
            return null;
        }

        await _aiGate.WaitAsync(ct).ConfigureAwait(false);
        try {
            // This is checked again under the semaphore so that concurrent callers enroll only
            // once.
            if (_aiEnrolled && !force)
            {
                return null;
            }

            var token = ReadLicense();
            if (string.IsNullOrEmpty(token))
            {
                return AiError.Synthesize(HttpStatusCode.Unauthorized, "license_invalid", "Máy chưa có giấy phép.");
            }

            var pub = AiKey().GeneratePublicKey().GetEncoded();
            var body = "{\"license\":" + Q(token) + ",\"req\":" + Q(RequestCode()) + ",\"pub\":" +
                       Q(Base64Url.Encode(pub)) + "}";
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(Transport.Timeout);
            using var req = new HttpRequestMessage(HttpMethod.Post, _aiBase + "/enroll")
            {
                Content = new StringContent(body, Encoding.UTF8),
            };
            req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            req.Headers.UserAgent.ParseAdd("brabeno-licensing-dotnet/1");
            var resp = await _http.SendAsync(req, cts.Token).ConfigureAwait(false);
            if (resp.IsSuccessStatusCode)
            {
                resp.Dispose();
                _aiEnrolled = true;
                return null;
            }

            // The caller owns the returned failure response and must dispose it.
            return resp;
        } finally {
            _aiGate.Release();
        }
    }

    internal void ForgetAiEnrollment()
    {
        _aiEnrolled = false;
    }

    /// <summary>Khoá thiết bị đã được đăng ký với Cổng AI.</summary>
    private volatile bool _aiEnrolled;

    /// <summary>
    /// Each nonce is 16 random bytes, base64url-encoded.
    /// </summary>
    private static string NewNonce() =>
        Base64Url.Encode(RandomNumberGenerator.GetBytes(16));

    private static string Q(string s) => PyJson.Quote(s, true);

    /// <summary>Đọc chuỗi tùy chọn: vắng hoặc null thì hợp lệ với giá trị null; khác chuỗi thì không hợp lệ.</summary>
    internal static bool propStr(Dictionary<string, JsonElement> f, string name, out string? value)
    {
        value = null;
        if (!f.TryGetValue(name, out var el) || el.ValueKind == JsonValueKind.Null)
        {
            return true;
        }

        value = PyJson.Str(el);
        return value != null;
    }

    private sealed class State
    {
        public long Hw;
        public string? Lease;
        public string? Rev;
        public long LastCheck;
        public string? Why;
        public List<string> Revoked = [];
        public List<string> Off = [];
    }

    private sealed class ApiFailure(string code) : Exception(code)
    {
        public string Code { get; } = code;
    }
}
