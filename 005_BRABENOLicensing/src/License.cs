/*
 * Turns an already verified license payload into typed, read-only properties by reading short JSON
 * keys such as lid, prod, cust, feat, lim, iat, nbf, exp, upd, bind, on and x. All parsing happens
 * once in the constructor. Features, show-only names and limits are kept in private ordinal
 * collections, so Has, Shows and Limit are plain lookups afterward. Raw and Extra keep the JSON
 * for anything not mapped to a property.
 */
using System.Text.Json;
using BRABENO.Licensing.Internal;

namespace BRABENO.Licensing;

/// <summary>
/// Nội dung giấy phép: khách hàng, gói, tính năng, giới hạn, thời hạn, ràng buộc máy và chế độ trực tuyến.
/// </summary>
public sealed class License
{
    private readonly HashSet<string> _features;
    private readonly HashSet<string> _shown;
    private readonly Dictionary<string, long> _limits;

    /// <summary>Tạo từ payload đã xác thực.</summary>
    internal License(JsonElement payload)
    {
        // _shown is created before any parsing, so it exists even when x or its show entry is
        // absent; in that case Shows answers the same as Has.
        _shown = new HashSet<string>(StringComparer.Ordinal);

        Raw = payload;
        Lid = PyJson.GetStr(payload, "lid");
        Product = PyJson.GetStr(payload, "prod");
        PyJson.TryGet(payload, "cust", out var cust);
        CustomerId = PyJson.GetStr(cust, "id");
        CustomerName = PyJson.GetStr(cust, "name") ?? "";
        Plan = PyJson.GetStr(payload, "plan");

        PyJson.TryGet(payload, "feat", out var features);
        var feats = new List<string>();
        _features = new HashSet<string>(StringComparer.Ordinal);
        // Each feature goes into the set and, only if it is new there, into the list, so Features
        // keeps first-seen order without repeats: ["a","b","a"] gives [a, b].
        foreach (var f in features.EnumerateArray())
        {
            var s = PyJson.Str(f);
            if (_features.Add(s))
            {
                feats.Add(s);
            }
        }
        Features = feats.AsReadOnly();

        PyJson.TryGet(payload, "lim", out var lim);
        _limits = new Dictionary<string, long>(StringComparer.Ordinal);
        foreach (var (k, v) in PyJson.Props(lim))
        {
            PyJson.IsInt(v, out var n);
            _limits[k] = n;
        }

        PyJson.TryGet(payload, "iat", out var iat);
        PyJson.IsInt(iat, out var issuedAt);
        IssuedAt = issuedAt;
        // Without an integer nbf the license counts from its issue time, while exp and upd instead
        // stay null when missing or not an integer.
        NotBefore = PyJson.TryGet(payload, "nbf", out var nbf) && PyJson.IsInt(nbf, out var n1) ? n1 : issuedAt;
        ExpiresAt = PyJson.TryGet(payload, "exp", out var exp) && PyJson.IsInt(exp, out var n2) ? n2 : (long?)null;
        UpdatesUntil = PyJson.TryGet(payload, "upd", out var upd) && PyJson.IsInt(upd, out var n3) ? n3 : (long?)null;

        PyJson.TryGet(payload, "bind", out var bind);
        BindMode = PyJson.GetStr(bind, "m");
        // Only hw and inst bindings read further fields; any other mode leaves BindFingerprint,
        // BindThreshold and BindInstallId null.
        if (BindMode == "hw")
        {
            PyJson.TryGet(bind, "fp", out var fp);
            var fpMap = new Dictionary<string, string?>(StringComparer.Ordinal);
            foreach (var (k, v) in PyJson.Props(fp))
            {
                fpMap[k] = PyJson.Str(v);
            }
            BindFingerprint = fpMap;
            BindThreshold = PyJson.TryGet(bind, "k", out var thrEl) && PyJson.IsInt(thrEl, out var thr) ? (int?)thr : null;
        }
        else if (BindMode == "inst")
        {
            BindInstallId = PyJson.GetStr(bind, "id");
        }

        PyJson.TryGet(payload, "on", out var online);
        OnlineMode = PyJson.GetStr(online, "m");
        LeaseDays = PyJson.TryGet(online, "d", out var d) && PyJson.IsInt(d, out var n4) ? n4 : (long?)null;

        Extra = PyJson.TryGet(payload, "x", out JsonElement x) ? x : null;
        if (Extra is { } ex)
        {
            var show = PyJson.GetStr(ex, "show");
            if (show is not null)
            {
                // The show entry is a comma list, trimmed with empty items dropped, so " a, ,b"
                // yields a and b; these names widen Shows but never make Has true.
                foreach (var f in show.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
                {
                    _shown.Add(f);
                }
            }
        }
    }

    /// <summary>Payload gốc của giấy phép.</summary>
    public JsonElement Raw { get; }
    public string? Lid { get; }
    public string? Product { get; }
    public string? CustomerId { get; }
    public string CustomerName { get; }
    public string? Plan { get; }
    public IReadOnlyList<string> Features { get; }
    /// <summary>
    /// Limits is a read-only view over the same dictionary that Limit reads, not a separate copy.
    /// </summary>
    public IReadOnlyDictionary<string, long> Limits => _limits;
    public long IssuedAt { get; }
    public long NotBefore { get; }
    public long? ExpiresAt { get; }
    public long? UpdatesUntil { get; }
    public string? BindMode { get; }
    public IReadOnlyDictionary<string, string?>? BindFingerprint { get; }
    public int? BindThreshold { get; }
    public string? BindInstallId { get; }
    public string? OnlineMode { get; }
    public long? LeaseDays { get; }
    public JsonElement? Extra { get; }

    /// <summary>Giấy phép có tính năng này.</summary>
    public bool Has(string feature) => _features.Contains(feature);

    /// <summary>Tính năng được hiển thị: có trong giấy phép hoặc nằm trong danh sách chỉ hiện.</summary>
    public bool Shows(string feature) => _features.Contains(feature) || _shown.Contains(feature);

    /// <summary>Giá trị giới hạn; không có thì trả về mặc định.</summary>
    public long Limit(string name, long @default = 0) => _limits.TryGetValue(name, out var v) ? v : @default;

    /// <summary>
    /// Null properties print as empty text, so a license without a product shows as "/plan lid=…".
    /// </summary>
    public override string ToString() => $"{Product}/{Plan} lid={Lid} cust={CustomerId}";
}
