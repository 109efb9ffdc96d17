/*
 * Summarizes a licence's standing as one immutable record and derives checks from it: whether it
 * is Ok, whether it is a trial or sold, which flags and parts it allows, and how many cameras it
 * permits. FromLicense builds it from a License and an optional map of machine values.
 * LicenseResult pairs a code with a standing.
 */
using BRABENO.Licensing;

namespace DeviceDiscovery;

public sealed record LicenseStanding {

    public string Code { get; init; } = Resources.Messages.aEH();
    public bool Ok => Code == Resources.Messages.XQ();
    /// <summary>
    /// Known depends only on Lid having at least one character.
    /// </summary>
    public bool Known => Lid.Length > 0;
    public bool Trial => CustomerId == Resources.Messages.aew();

    public bool Open { get; init; }
    public bool Sold => Ok && !Trial;
    /// <summary>The licence was revoked (the code LicenseService gives a licence read from the revoked path).</summary>
    public bool Revoked => Code == Resources.Messages.aEI();
    /// <summary>
    /// Open grants every flag. Otherwise the standing must be Ok and Flags must contain the flag,
    /// compared by default string equality.
    /// </summary>
    public bool HasFlag(string flag) => Open || (Ok && Flags.Contains(flag));
    public string Lid { get; init; } = Resources.Messages.aW();
    public string Plan { get; init; } = Resources.Messages.aW();
    public string CustomerId { get; init; } = Resources.Messages.aW();
    public string CustomerName { get; init; } = Resources.Messages.aW();
    public IReadOnlyList<string> Flags { get; init; } = Array.Empty<string>();
    public long Cameras { get; init; }

    public IReadOnlyList<string>? Shown { get; init; }
    /// <summary>
    /// Only an Ok standing with a Shown list restricts parts. For example, Shown ["a"] allows "a",
    /// blocks "b" unless "b" is a flag, and a non-Ok standing allows both.
    /// </summary>
    public bool IsPartAllowed(string part) => HasFlag(part) || !Ok || Shown is null || Shown.Contains(part);
    public int CameraLimit {
        get {
            if(Open) {
                return 50_000;
            }

            // Cameras are held between 256 and 50,000, so 100 gives 256, 1,000 gives 1,000 and
            // 80,000 gives 50,000. A standing that is not Ok always gets 256.
            return Ok ? (int)Math.Clamp(Math.Max(256L, Cameras), 256L, 50_000L) : 256;
        }
    }
    public DateTimeOffset? IssuedAt { get; init; }
    public DateTimeOffset? ExpiresAt { get; init; }
    public DateTimeOffset? UpdatesUntil { get; init; }
    public DateTimeOffset? LastCheck { get; init; }
    public string RevokedReason { get; init; } = Resources.Messages.aW();
    public string RevokedPlan { get; init; } = Resources.Messages.aW();
    public IReadOnlyList<string> ChangedParts { get; init; } = Array.Empty<string>();

    public static LicenseStanding FromLicense(string code, License? shown, IReadOnlyDictionary<string, string>? machine = null, DateTimeOffset? checkedAt = null) {
        if(shown is null) {
            // Without a licence, only Code and LastCheck are set and every other property keeps
            // its default.
            return new() { Code = code, LastCheck = checkedAt };
        }

        // Lists fingerprint keys that are missing from machine or hold a different value there,
        // mapped to names from LicenseConstants.MachineParts or kept as the raw key.
        string[] changedParts = code == Resources.Messages.aEi() && shown.BindFingerprint is { } fingerprint && machine is not null
            ? fingerprint.Where(part => !machine.TryGetValue(part.Key, out string? actual) || actual != part.Value).Select(part => LicenseConstants.MachineParts.GetValueOrDefault(part.Key, part.Key)).ToArray()
            : Array.Empty<string>();

        // A comma list under this Extra property is trimmed and stripped of empty entries. If the
        // property is absent or not a string, Shown is null and IsPartAllowed does not restrict
        // parts.
        string[]? shownParts = shown.Extra is {} extra && extra.ValueKind is System.Text.Json.JsonValueKind.Object && extra.TryGetProperty(Resources.Messages.aex(), out System.Text.Json.JsonElement shownValue) && shownValue.ValueKind is System.Text.Json.JsonValueKind.String
            ? shownValue.GetString()!.Split(',', System.StringSplitOptions.TrimEntries | System.StringSplitOptions.RemoveEmptyEntries)
            : null;

        // The licence timestamps are Unix seconds.
        LicenseStanding standing = new() { Code = code, Lid = shown.Lid, Plan = shown.Plan, CustomerId = shown.CustomerId, CustomerName = shown.CustomerName, Flags = shown.Features.ToArray(), Cameras = shown.Limit(Resources.Messages.aeX()), IssuedAt = DateTimeOffset.FromUnixTimeSeconds(shown.IssuedAt), ExpiresAt = shown.ExpiresAt is {} expires ? DateTimeOffset.FromUnixTimeSeconds(expires) : null, UpdatesUntil = shown.UpdatesUntil is {} updates ? DateTimeOffset.FromUnixTimeSeconds(updates) : null, LastCheck = checkedAt, ChangedParts = changedParts, Shown = shownParts };
        return standing;
    }

    /// <summary>
    /// A single shared default instance, which cannot be changed because its properties are
    /// init-only.
    /// </summary>
    private static readonly LicenseStanding free = new();
    public static LicenseStanding Free => free;
}

public sealed record LicenseResult(string Code, LicenseStanding Standing) {

    /// <summary>
    /// Ok reads this result's own Code, not Standing.Code.
    /// </summary>
    public bool Ok => Code == Resources.Messages.XQ();
}
