/*
 * Maps free-text manufacturer and model strings from camera discovery onto a fixed catalog of
 * brand profiles, and rewrites discovered devices to match. Resolve finds the brand, device kind
 * and identity confidence. Normalize calls Resolve, derives a canonical brand id, adapter id,
 * display manufacturer and SDK port, and returns an updated copy of the device. ResolveTransport
 * then reads those normalized fields to pick either a vendor transport or the ONVIF/RTSP fallback.
 */
using CamDiscovery;
using CaltaRio.Core;
using Devices;
using Resources;

namespace Core;

public sealed record CatalogEntry(string Id, string Name, string SuggestedFamily, string Evidence)
{
    /// <summary>
    /// Lists and pickers that show an entry display only its Name.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>
/// Confidence is set from the ONVIF flag alone; Evidence is the same fixed sentence for every
/// result.
/// </summary>
public sealed record BrandIdentity(string Brand, string Kind, string Confidence, string Evidence);

public static class BrandResolver
{
    /// <summary>
    /// Order matters: Resolve takes the first matching entry after index 0, so earlier entries win
    /// over later ones that match the same text. Resolve and Normalize look up entries by Id with
    /// First, so every Id they use, including "tapo", must stay in this table or those lookups
    /// throw.
    /// </summary>
    private static readonly IReadOnlyList<CatalogEntry> Profiles =
    [
        new(Messages.ES(), Messages.Es(), Messages.DC(), Messages.ET()),
        new(Messages.EN(), Messages.Et(), Messages.EN(), Messages.EU()),
        new(Messages.Em(), Messages.Eu(), Messages.Em(), Messages.EU()),
        new(Messages.EA(), Messages.Ep(), Messages.Em(), Messages.EV()),
        new(Messages.En(), Messages.Eq(), Messages.EN(), Messages.Ev()),
        new(Messages.Eo(), Messages.Er(), Messages.Eo(), Messages.EU()),
        new("tapo", "TP-Link Tapo", "tapo", Messages.EU()),
        new(Messages.Ew(), Messages.EX(), Messages.EN(), Messages.Ex()),
        new(Messages.EY(), Messages.Ey(), Messages.EN(), Messages.EZ()),
        new(Messages.Ez(), Messages.eA(), "tapo", Messages.Ex()),
        new(Messages.ea(), Messages.eB(), Messages.DC(), Messages.eb()),
        new(Messages.eC(), Messages.ec(), Messages.DC(), Messages.eD()),
        new(Messages.ed(), Messages.eE(), Messages.DC(), Messages.ee()),
        new(Messages.eF(), Messages.ef(), Messages.DC(), Messages.eG()),
        new(Messages.eg(), Messages.eH(), Messages.DC(), Messages.eG()),
        new(Messages.eh(), Messages.eI(), Messages.DC(), Messages.ei()),
        new(Messages.eJ(), Messages.ej(), Messages.DC(), Messages.ei()),
        new(Messages.eK(), Messages.ek(), Messages.DC(), Messages.eL()),
        new(Messages.el(), Messages.eM(), Messages.DC(), Messages.em()),
        new(Messages.eN(), Messages.en(), Messages.DC(), Messages.eO()),
        new(Messages.eo(), Messages.eP(), Messages.DC(), Messages.ep()),
        new(Messages.eQ(), Messages.eq(), Messages.DC(), Messages.ep()),
        new(Messages.eR(), Messages.er(), Messages.DC(), Messages.ep()),
        new(Messages.eS(), Messages.es(), Messages.DC(), Messages.ep()),
        new(Messages.eT(), Messages.et(), Messages.DC(), Messages.eU()),
        new(Messages.eu(), Messages.eV(), Messages.DC(), Messages.ep()),
        new(Messages.ev(), Messages.eW(), Messages.DC(), Messages.ep()),
        new(Messages.ew(), Messages.eX(), Messages.DC(), Messages.ep()),
        new(Messages.ex(), Messages.eY(), Messages.DC(), Messages.ep()),
        new(Messages.ey(), Messages.eZ(), Messages.DC(), Messages.ep()),
        new(Messages.ez(), Messages.FA(), Messages.DC(), Messages.Fa()),
        new(Messages.FB(), Messages.Fb(), Messages.DC(), Messages.ep()),
        new(Messages.FC(), Messages.Fc(), Messages.DC(), Messages.FD()),
        new(Messages.Fd(), Messages.FE(), Messages.DC(), Messages.ep()),
        new(Messages.Fe(), Messages.FF(), Messages.DC(), Messages.ep()),
        new(Messages.Ff(), Messages.FG(), Messages.DC(), Messages.Fg()),
        new(Messages.FH(), Messages.Fh(), Messages.DC(), Messages.ep()),
        new(Messages.FI(), Messages.Fi(), Messages.DC(), Messages.eG()),
        new(Messages.FJ(), Messages.Fj(), Messages.DC(), Messages.FK()),
        new(Messages.Fk(), Messages.FL(), Messages.DC(), Messages.FK()),
        new(Messages.Fl(), Messages.FM(), Messages.Fm(), Messages.FN()),
        new(Messages.Fn(), Messages.FO(), Messages.DC(), Messages.Fg()),
        new(Messages.Fo(), Messages.FP(), Messages.DC(), Messages.eG()),
        new(Messages.Fp(), Messages.FQ(), Messages.DC(), Messages.Fq()),
        new(Messages.FR(), Messages.Fr(), Messages.DC(), Messages.FS()),
        new(Messages.Fs(), Messages.FT(), Messages.DC(), Messages.Ft())
    ];

    /// <summary>
    /// Exposes the catalog in table order, including the first entry that the substring scan in
    /// Resolve skips.
    /// </summary>
    public static IReadOnlyList<CatalogEntry> All => Profiles;

    /// <summary>
    /// Resolves in layers: a substring scan of the catalog, then a TP-Link fallback, then
    /// model-prefix overrides that replace any earlier match. Kind is decided separately from the
    /// model text, so brand and kind can come from different rules.
    /// </summary>
    public static BrandIdentity Resolve(string manufacturer, string model, bool onvif)
    {
        // Lower-casing once lets the later Contains checks on raw match regardless of input case.
        var raw = (manufacturer + " " + model).ToLowerInvariant();
        // An entry matches if the text contains its Id, with spaces replaced, or the first word of
        // its Name. Skip(1) keeps the first catalog entry out of this scan.
        var profile = Profiles.Skip(1).FirstOrDefault(p => raw.Contains(p.Id.Replace(" ", Messages.aW()), StringComparison.OrdinalIgnoreCase) || raw.Contains(p.Name.Split(' ')[0], StringComparison.OrdinalIgnoreCase));
        // Runs only when the scan found nothing, so a brand matched by name is never replaced by
        // the "tapo" entry here.
        if (profile is null && raw.Contains("tp-link")) profile = Profiles.First(p => p.Id == "tapo");
        var upper = model.ToUpperInvariant();
        // These overrides run one after another without else, so when several apply, the last one
        // wins over both the scan and the earlier overrides.
        if (raw.Contains(Messages.dv()) || upper.StartsWith(Messages.dW()) || upper.StartsWith(Messages.dw())) profile = Profiles.First(p => p.Id == Messages.EN());
        if (upper == Messages.dX() || upper.StartsWith(Messages.dx()) || upper.StartsWith(Messages.dY())) profile = Profiles.First(p => p.Id == Messages.Em());
        if (upper.StartsWith(Messages.dy())) profile = Profiles.First(p => p.Id == Messages.En());
        if (upper.StartsWith(Messages.dZ())) profile = Profiles.First(p => p.Id == Messages.Eo());
        if (upper.Contains(Messages.dz()) || raw.Contains(Messages.EA()) || raw.Contains(Messages.Ea()) || raw.Contains(Messages.EB())) profile = Profiles.First(p => p.Id == Messages.EA());
        // The three flags are tested in this order when kind is chosen below: a model that sets
        // both firstKind and thirdKind gets the firstKind value.
        var firstKind = upper.Contains(Messages.Eb()) || upper.Contains(Messages.EC()) || upper.Contains(Messages.Ec())
            || upper.StartsWith(Messages.ED()) || upper.StartsWith(Messages.Ed()) || upper.StartsWith(Messages.EE())
            || upper.StartsWith(Messages.Ee()) || upper.StartsWith(Messages.EF()) || upper.StartsWith(Messages.Ef());
        var secondKind = upper.StartsWith(Messages.EG()) || raw.Contains(Messages.Eg()) || raw.Contains(Messages.EH());
        var thirdKind = upper == Messages.dX() || upper.Contains(Messages.Eh()) || upper.StartsWith(Messages.dW()) || upper.StartsWith(Messages.dw())
            || upper.StartsWith(Messages.dy()) || upper.StartsWith(Messages.EI()) || upper.StartsWith(Messages.Ei());
        var kind = firstKind ? Messages.EK()
            : secondKind ? Messages.Ej()
            : thirdKind ? Messages.bf() : Messages.EJ();
        // When nothing matched, the raw manufacturer string becomes the brand. For example,
        // manufacturer "" and an unmatched model with onvif false give "Unknown brand" with "low
        // identity".
        return new(profile?.Name ?? (string.IsNullOrWhiteSpace(manufacturer) ? "Unknown brand" : manufacturer), kind, onvif ? "high identity" : "low identity", "Curated brand/product identity precedes every pairing fallback.");
    }

    /// <summary>
    /// Returns a modified copy and does not change the device passed in.
    /// </summary>
    public static DiscoveredDevice Normalize(DiscoveredDevice device)
    {
        var product = Resolve(device.Manufacturer, device.Model, device.Onvif);
        var brandKey = product.Brand.ToLowerInvariant();
        string brandId;
        // Checks run in order on the lower-cased resolved brand name, and the first substring hit
        // wins. If none hits, the device keeps its existing BrandId.
        if (brandKey.Contains(Messages.Em())) brandId = Messages.Em();
        else if (brandKey.Contains(Messages.EA()) || brandKey.Contains(Messages.Ea()) || brandKey.Contains(Messages.EB())) brandId = Messages.EA();
        else if (brandKey.Contains(Messages.EN())) brandId = Messages.EN();
        else if (brandKey.Contains(Messages.En())) brandId = Messages.En();
        else if (brandKey.Contains("tp-link") || brandKey == "tapo") brandId = "tapo";
        else if (brandKey.Contains(Messages.Eo())) brandId = Messages.Eo();
        else brandId = device.BrandId;

        string adapterId;
        // Adapter ids are rewritten only for devices found through a vendor SDK. Devices from any
        // other source keep their adapter id unchanged.
        if (device.Source != DiscoverySource.VendorSdk) adapterId = device.AdapterId;
        else if (brandId == Messages.Em() || brandId == Messages.EA()) adapterId = Messages.Em();
        else if (brandId == Messages.EN() || brandId == Messages.En()) adapterId = Messages.EN();
        else adapterId = device.AdapterId;

        // Maps each known brand id to one canonical manufacturer string. Unknown ids keep the
        // brand name that Resolve produced.
        var manufacturer = brandId switch
        {
            _ when brandId == Messages.Em() => Messages.EP(),
            _ when brandId == Messages.EA() => Messages.Ep(),
            _ when brandId == Messages.EN() => Messages.EQ(),
            _ when brandId == Messages.En() => Messages.Eq(),
            "tapo" => "TP-Link",
            _ when brandId == Messages.Eo() => Messages.Er(),
            _ => product.Brand
        };

        // A positive port already on the device is kept, for example 8000 stays 8000. Otherwise a
        // vendor-SDK device whose adapter id parses to a transport gets that transport's default
        // port, and every other device gets 0.
        var sdkPort = device.SdkPort > 0
            ? device.SdkPort
            : device.Source == DiscoverySource.VendorSdk && TransportInfo.ParseTransport(adapterId) is { } transport ? TransportInfo.GetDefaultPort(transport) : 0;
        return device with { Manufacturer = manufacturer, BrandId = brandId, AdapterId = adapterId, Kind = product.Kind, SdkPort = sdkPort };
    }

    /// <summary>
    /// The vendor transport is used only when all three conditions hold. A device not yet passed
    /// through Normalize may still have SdkPort 0 and so fall back to ONVIF/RTSP.
    /// </summary>
    public static CameraTransport ResolveTransport(DiscoveredDevice device) =>
        device.Source == DiscoverySource.VendorSdk && device.SdkPort > 0 && TransportInfo.ParseTransport(device.AdapterId) is { } transport
            ? transport
            : CameraTransport.OnvifRtsp;
}
