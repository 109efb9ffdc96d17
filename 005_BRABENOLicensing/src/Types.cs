/*
 * Defines the licensing client's data types: a wallet transaction record, the client's options,
 * and a classifier that sorts pasted text into a license token, a license request or an activation
 * code. LicenseInput.Parse first cuts away any BEGIN/END armor and strips whitespace. It then
 * tries a license, then a request, then an activation code, and falls back to a shared Unknown
 * value.
 */
using BRABENO.Licensing.Internal;

namespace BRABENO.Licensing;

/// <summary>Mot giao dich trong vi AI noi bo.</summary>
public sealed record AiWalletTx(string Id, long At, string Kind, long AmountVnd, long BalanceAfter, string? Note);

/// <summary>Tùy chọn cho LicenseClient.</summary>
public sealed class LicenseClientOptions
{
    public required string Product { get; init; }
    public required IReadOnlyDictionary<string, string> Roots { get; init; }
    public required string StoreDir { get; init; }

    public long? BuildTime { get; init; }
    public string? InstallId { get; init; }
    public string? App { get; init; }
    public IReadOnlyDictionary<string, string>? Fingerprint { get; init; }
    /// <summary>
    /// Defaults to an empty collection, so callers that revoke nothing may omit it.
    /// </summary>
    public IEnumerable<string> RevokedKids { get; init; } = [];

    public string ApiBase { get; init; } = "https://license.vendor.example";

    /// <summary>AI gateway.</summary>
    public string AiBase { get; init; } = "https://ai.vendor.example";

    public Func<long>? Clock { get; init; }
    public HttpMessageHandler? HttpHandler { get; init; }

    public HttpClient? HttpClient { get; init; }
}

/// <summary>Chuoi nhap da phan loai: giay phep, yeu cau hoac ma kich hoat.</summary>
public sealed record LicenseInput(LicenseInputKind Kind, string Value)
{
    /// <summary>
    /// A full token is an L segment and a C segment joined by a tilde, and its final segment must
    /// be exactly 86 URL-safe characters; the match may sit anywhere inside the flattened text.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex TokenInText =
        new(@"BRABENO1L\.[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+~BRABENO1C\.[A-Za-z0-9_-]+\.[A-Za-z0-9_-]{86}",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    private static readonly System.Text.RegularExpressions.Regex RequestInText =
        new(@"BRABENO1Q\.[A-Za-z0-9_-]+",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>Ma kich hoat dang XXXXX-XXXXX-XXXXX-XXXXX nam trong van ban.</summary>
    private static readonly System.Text.RegularExpressions.Regex CodeInText =
        new(@"(?:^|[^0-9A-Za-z-])([0-9A-Za-z]{5}-[0-9A-Za-z]{5}-[0-9A-Za-z]{5}-[0-9A-Za-z]{5})(?![0-9A-Za-z-])",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// Shared result returned for null or unrecognized input.
    /// </summary>
    private static readonly LicenseInput None = new(LicenseInputKind.Unknown, "");

    /// <summary>
    /// Phan loai giay phep / yeu cau / ma (lay phan giua BEGIN/END neu co).
    /// </summary>
    public static LicenseInput Parse(string? text)
    {
        if (text is null) return None;
        var b = text;
        var hb = b.IndexOf("-----BEGIN BRABENO LICENSE-----", StringComparison.Ordinal);
        if (hb >= 0) b = b[(hb + "-----BEGIN BRABENO LICENSE-----".Length)..];
        // When a header exists, END is searched only after it. Without a header, an END marker
        // alone still truncates the text.
        var e = b.IndexOf("-----END BRABENO LICENSE-----", StringComparison.Ordinal);
        if (e >= 0) b = b[..e];
        var flat = Syntax.StripWhitespace(b);
        var m = TokenInText.Match(flat);
        if (m.Success) return new LicenseInput(LicenseInputKind.License, m.Value);

        // Fallback when the strict pattern fails: everything from the first L prefix to the end is
        // kept as a license.
        var il = flat.IndexOf("BRABENO1L.", StringComparison.Ordinal);
        if (il >= 0) return new LicenseInput(LicenseInputKind.License, flat[il..]);
        // An armor header alone is enough to classify the flattened body as a license.
        if (hb >= 0) return new LicenseInput(LicenseInputKind.License, flat);

        m = RequestInText.Match(flat);
        if (m.Success) return new LicenseInput(LicenseInputKind.Request, m.Value);

        // Uses the original text rather than the flattened one, because the code pattern needs
        // non-alphanumeric neighbours that whitespace removal could erase.
        var nc = ActivationCode.Normalize(text);
        if (nc == null)
        {
            // Only the first embedded code is taken, and it must still pass normalization.
            m = CodeInText.Match(text);
            nc = m.Success ? ActivationCode.Normalize(m.Groups[1].Value) : null;
        }

        return nc is not null ? new LicenseInput(LicenseInputKind.Code, nc) : None;
    }
}
