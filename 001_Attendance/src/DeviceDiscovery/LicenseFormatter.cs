/*
 * Turns a LicenseStanding into display text for license screens: a one-line status with a good,
 * bad or unknown flag, label and value rows for a license table, and feature rows built from
 * FeatureCatalog and FeatureSettings. All methods are static and keep no state, and callers pass
 * in now so every day count uses the same instant. Plan names and feature keys map to display
 * strings through chained equality guards. Dates are shown in machine local time with the
 * invariant culture, and an expiry at exactly local midnight is shown as the previous day.
 */
using System.Globalization;

namespace DeviceDiscovery;

public static class LicenseFormatter
{
    /// <summary>
    /// A future expiry this many days away or less gets a countdown in the status line and a
    /// highlighted expiry row.
    /// </summary>
    public const int TrialWarningDays = 30;

    public const string FreeEditionBanner = "CamMesh Free — 256 camera, miễn phí vĩnh viễn";

    /// <summary>
    /// Each guard compares with ==, so matching is ordinal and case-sensitive, and an unmatched
    /// plan is returned unchanged.
    /// </summary>
    public static string GetPlanDisplayName(string plan) => plan switch
    {
        _ when plan == Resources.Messages.adz() => Resources.Messages.aEc(),
        _ when plan == Resources.Messages.aEA() => Resources.Messages.aED(),
        _ when plan == Resources.Messages.aEa() => Resources.Messages.aEd(),
        _ when plan == Resources.Messages.aEB() => Resources.Messages.aEE(),
        _ when plan == Resources.Messages.aEb() => Resources.Messages.aEe(),
        _ when plan == Resources.Messages.aEC() => Resources.Messages.aEF(),
        _ => plan,
    };

    /// <summary>
    /// Open wins over everything, then Ok, then Code picks the message. The flag is true for Open
    /// or Ok, null for one code, and false for every other code.
    /// </summary>
    public static (string Text, bool? Good) DescribeLicenseStatus(LicenseStanding standing, DateTimeOffset now)
    {
        if (standing.Open)
            return (Resources.Messages.aEf(), true);
        // Appended to most failure messages; the first two code cases leave it off.
        string suffix = Resources.Messages.aEg();
        if (standing.Ok)
        {
            string plan = GetPlanDisplayName(standing.Plan);
            // The countdown appears only when the expiry is strictly in the future and at most 30
            // days away. Ceiling rounds partial days up, so 29.2 days left shows 30 and 0.5 days
            // shows 1.
            if (standing.ExpiresAt is { } expires && expires > now && (expires - now).TotalDays <= TrialWarningDays)
                return ($"{plan}{Resources.Messages.aEG()}{(int)Math.Ceiling((expires - now).TotalDays)}{Resources.Messages.BJ()}", true);
            return (plan, true);
        }
        string code = standing.Code;
        // Some cases add detail only when it exists: the midnight-adjusted local date of
        // ExpiresAt, a non-empty RevokedReason, ChangedParts joined when the list has entries, or
        // the UpdatesUntil date. Unknown codes get a generic message.
        return code switch
        {
            _ when code == Resources.Messages.aEj() => (Resources.Messages.aEo(), false),
            _ when code == Resources.Messages.aEH() => (Resources.Messages.aEL(), null),
            _ when code == Resources.Messages.aEh() => (Resources.Messages.aEl() + (standing.ExpiresAt is { } expiry ? Resources.Messages.Nc() + FormatDate(ToDisplayExpiry(expiry)) : Resources.Messages.aW()) + suffix, false),
            _ when code == Resources.Messages.aEk() => (Resources.Messages.aEP() + suffix, false),
            _ when code == Resources.Messages.aEK() => (Resources.Messages.aEp() + suffix, false),
            _ when code == Resources.Messages.aEI() => (Resources.Messages.aEM() + (standing.RevokedReason.Length > 0 ? $"{Resources.Messages.ao()}{standing.RevokedReason}{Resources.Messages.ci()}" : Resources.Messages.aW()) + suffix, false),
            _ when code == Resources.Messages.aEi() => (Resources.Messages.aEm() + (standing.ChangedParts.Count > 0 ? Resources.Messages.aEN() + string.Join(Resources.Messages.aN(), standing.ChangedParts) + Resources.Messages.ci() : Resources.Messages.aW()) + suffix, false),
            _ when code == Resources.Messages.aEJ() => (Resources.Messages.aEn() + (standing.UpdatesUntil is { } until ? $"{Resources.Messages.ao()}{FormatDate(until)}{Resources.Messages.ci()}" : Resources.Messages.aW()) + $"{Resources.Messages.aEO()}{suffix}", false),
            _ => (Resources.Messages.aEQ() + suffix, false),
        };
    }

    /// <summary>
    /// Two keys share one title, and any key not listed gets a default title. Several keys here are
    /// the same values DescribeLicenseStatus uses as status codes.
    /// </summary>
    public static string GetFeatureTitle(string key) => key switch
    {
        _ when key == Resources.Messages.XQ() => Resources.Messages.aEV(),
        _ when key == Resources.Messages.aEq() => Resources.Messages.aEv(),
        _ when key == Resources.Messages.aES() => Resources.Messages.aEW(),
        _ when key == Resources.Messages.aER() => Resources.Messages.aEw(),
        _ when key == Resources.Messages.aET() || key == Resources.Messages.aEt() => Resources.Messages.aEX(),
        _ when key == Resources.Messages.aEU() => Resources.Messages.aEx(),
        _ when key == Resources.Messages.aEu() => Resources.Messages.aEy(),
        _ when key == Resources.Messages.aEs() => Resources.Messages.aEY(),
        _ when key == Resources.Messages.aEk() => Resources.Messages.aeC(),
        _ when key == Resources.Messages.XU() => Resources.Messages.aEZ(),
        _ when key == Resources.Messages.aEr() => Resources.Messages.aEz(),
        _ when key == Resources.Messages.aEh() => Resources.Messages.aea(),
        _ when key == Resources.Messages.aEi() => Resources.Messages.aeA(),
        _ when key == Resources.Messages.aEI() => Resources.Messages.aeB(),
        _ when key == Resources.Messages.aEJ() => Resources.Messages.aeb(),
        _ when key == Resources.Messages.aEj() => Resources.Messages.aec(),
        _ => Resources.Messages.aeD()
    };

    /// <summary>
    /// Row order depends on state. Open gives the status row and cameras. A standing that is not
    /// Known adds a third row under the expiry label. Otherwise the rows run: plan, optional
    /// revoked plan, customer, cameras, expiry, optional UpdatesUntil, a flag row, Lid, and
    /// optional last check.
    /// </summary>
    public static IReadOnlyList<LicenseRow> BuildLicenseRows(LicenseStanding standing, int cameraCount, DateTimeOffset now)
    {
        List<LicenseRow> rows = [];
        int limit = standing.CameraLimit;
        // With limit 256 and 300 cameras, used is 256 and over is 44, and the row is highlighted.
        // With 100 cameras, over is 0 and no extra text is added.
        int used = Math.Min(cameraCount, limit);
        int over = Math.Max(0, cameraCount - limit);
        // Built before the branches because every path adds it.
        LicenseRow cameras = new(Resources.Messages.aed(), $"{FormatCount(limit)}{Resources.Messages.aeE()}{FormatCount(used)}{Resources.Messages.bo()}{FormatCount(limit)}{(over > 0 ? $"{Resources.Messages.bI()}{FormatCount(over)}{Resources.Messages.aee()}" : Resources.Messages.aW())}", over > 0);
        if (standing.Open)
        {
            rows.Add(new LicenseRow(Resources.Messages.aeF(), Resources.Messages.aef(), false));
            rows.Add(cameras);
            return rows;
        }
        if (!standing.Known)
        {
            rows.Add(new LicenseRow(Resources.Messages.aeF(), Resources.Messages.aeG(), false));
            rows.Add(cameras);
            rows.Add(new LicenseRow(Resources.Messages.aeg(), Resources.Messages.aeH(), false));
            return rows;
        }
        // Highlighted when not Ok, and in that case an extra suffix follows the plan name.
        rows.Add(new LicenseRow(Resources.Messages.aeF(), GetPlanDisplayName(standing.Plan) + (standing.Ok ? Resources.Messages.aW() : Resources.Messages.aeh()), !standing.Ok));
        // Shown only while the current plan is Ok and a revoked plan name is present.
        if (standing.Ok && standing.RevokedPlan.Length > 0)
            rows.Add(new LicenseRow(Resources.Messages.aeI(), GetPlanDisplayName(standing.RevokedPlan) + Resources.Messages.aei(), true));
        // Trial licenses never show the customer name. Blank or whitespace names are skipped, and
        // others are trimmed.
        if (!standing.Trial && !string.IsNullOrWhiteSpace(standing.CustomerName))
            rows.Add(new LicenseRow(Resources.Messages.aeJ(), standing.CustomerName.Trim(), false));
        rows.Add(cameras);
        rows.Add(BuildExpiryRow(standing, now));
        if (standing.UpdatesUntil is { } until)
            rows.Add(new LicenseRow(Resources.Messages.aej(), FormatDate(until), standing.Code == Resources.Messages.aEJ()));
        rows.Add(new LicenseRow(Resources.Messages.aeK(), standing.Flags.Contains(Resources.Messages.abr()) ? Resources.Messages.aek() : Resources.Messages.Bg(), false));
        rows.Add(new LicenseRow(Resources.Messages.aeL(), standing.Lid, false));
        if (standing.LastCheck is { } lastCheck)
            rows.Add(new LicenseRow(Resources.Messages.ael(), lastCheck.ToLocalTime().ToString(Resources.Messages.aeM(), CultureInfo.InvariantCulture), false));
        return rows;
    }

    /// <summary>Dòng hạn dùng, theo giờ máy.</summary>
    private static LicenseRow BuildExpiryRow(LicenseStanding standing, DateTimeOffset now)
    {
        // With no expiry, the row is not highlighted and uses its own text.
        if (standing.ExpiresAt is not { } expires)
            return new LicenseRow(Resources.Messages.aeg(), Resources.Messages.aem(), false);

        string text = Resources.Messages.aeN() + FormatDate(ToDisplayExpiry(expires));
        // An expiry equal to now already counts as passed: the row is highlighted and shows no
        // countdown.
        if (expires <= now)
            return new LicenseRow(Resources.Messages.aeg(), text + Resources.Messages.aen(), true);

        // A future expiry always shows a countdown but is highlighted only at 30 days or less, so
        // 45.1 days shows 46 and is not highlighted.
        int num = (int)Math.Ceiling((expires - now).TotalDays);
        return new LicenseRow(Resources.Messages.aeg(), $"{text}{Resources.Messages.aEG()}{num}{Resources.Messages.BJ()}", num <= TrialWarningDays);
    }

    /// <summary>
    /// Hạn đúng 00:00 theo giờ máy được hiển thị là ngày trước đó.
    /// </summary>
    private static DateTimeOffset ToDisplayExpiry(DateTimeOffset expires)
    {
        // A local 00:00 expiry is shown on the previous calendar day, while 00:00:01 keeps its own
        // day. Only display text uses this; comparisons use the raw expiry.
        DateTimeOffset x = expires.ToLocalTime();
        return x.TimeOfDay == TimeSpan.Zero ? x.AddDays(-1) : x;
    }

    /// <summary>
    /// Only entries FeatureCatalog makes available to the standing appear, in FeatureCatalog.All
    /// order. Unlicensed entries are NotLicensed whatever the settings say. Licensed ones follow
    /// their FeatureMode, and any mode other than Disabled or Hidden counts as Granted.
    /// </summary>
    public static IReadOnlyList<FeatureRow> BuildFeatureRows(LicenseStanding standing, FeatureSettings settings) => FeatureCatalog.All
        .Where(entry => FeatureCatalog.IsAvailableTo(standing, entry))
        .Select(entry => !FeatureCatalog.IsPermittedBy(standing, entry)
            ? new FeatureRow(entry.Key, entry.Name, CaltaRio.Core.FeatureStanding.NotLicensed, Resources.Messages.aeO())
            : settings.GetMode(entry.Key) switch
            {
                CaltaRio.Core.FeatureMode.Disabled => new FeatureRow(entry.Key, entry.Name, CaltaRio.Core.FeatureStanding.TurnedOff, Resources.Messages.aeo()),
                CaltaRio.Core.FeatureMode.Hidden => new FeatureRow(entry.Key, entry.Name, CaltaRio.Core.FeatureStanding.Hidden, Resources.Messages.aeP()),
                _ => new FeatureRow(entry.Key, entry.Name, CaltaRio.Core.FeatureStanding.Granted, Resources.Messages.aep())
            })
        .ToList();

    /// <summary>
    /// Converts to local time first, so values in any offset display on the machine's clock.
    /// </summary>
    private static string FormatDate(DateTimeOffset value) => value.ToLocalTime().ToString(Resources.Messages.aeQ(), CultureInfo.InvariantCulture);

    /// <summary>
    /// Counts use a fixed culture named by a resource, not the machine's current culture.
    /// </summary>
    private static string FormatCount(int value) => value.ToString(Resources.Messages.Jq(), CultureInfo.GetCultureInfo(Resources.Messages.jc()));
}
