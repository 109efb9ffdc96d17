/*
 * Holds fixed license values for other code to read: product and role slugs, the free camera
 * limit, a feature name, a trial flag, and two read-only lookup tables whose keys and values all
 * come from Resources.Messages accessors.
 */
namespace DeviceDiscovery;

public static class LicenseConstants
{
    public const string ProductSlug = "cammesh";

    public const int FreeCameraLimit = 256;

    public const string TechnicalRoleSlug = "ky-thuat";

    public const string AcceptanceRoleSlug = "nghiem-thu";

    public const string BrandingFeature = "branding";

    public const string TrialFlag = "TRIAL";

    public static IReadOnlyDictionary<string, string> Roots { get; } = new Dictionary<string, string>
    {
        [Resources.Messages.aeq()] = Resources.Messages.aeR()
    };

    /// <summary>
    /// Entries use indexer assignment, so if two accessors returned the same key the later value
    /// would replace the earlier one instead of throwing.
    /// </summary>
    public static IReadOnlyDictionary<string, string> MachineParts { get; } = new Dictionary<string, string>
    {
        [Resources.Messages.aer()] = Resources.Messages.aeS(),
        [Resources.Messages.aes()] = Resources.Messages.aeT(),
        [Resources.Messages.aet()] = Resources.Messages.aeU(),
        [Resources.Messages.aeu()] = Resources.Messages.aeV(),
        [Resources.Messages.aev()] = Resources.Messages.aeW()
    };
}
