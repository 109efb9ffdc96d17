/*
 * Defines the fixed list of feature entries and the two licence checks that FeatureSettings runs
 * on them. FeatureSettings finds an entry in All by its key and then asks IsPermittedBy or
 * IsAvailableTo about it, passing a LicenseStanding. The WebView2 entries and Create are kept
 * outside All.
 */
namespace DeviceDiscovery;
public static class FeatureCatalog {
    /// <summary>
    /// Keys are later compared with string equality, which is case-sensitive, so "r" and "R" are
    /// separate entries. An empty flag list makes an entry free; otherwise any one of its flags is
    /// enough.
    /// </summary>
    public static IReadOnlyList<FeatureEntry> All { get; } = [
        new("s", "Streaming DAEMON", []),
		new("n", "Network Manager", []),
        new("k", "Key Manager", []),
        new("t", "Logbook Manager",  []),
        new("i", "IP Streaming DAEMON", []),
        new("g", "NemQ (NVIDIA) Manager", []),
        new("o", "OpenCV Manager", []),
        new("l", "LogBook DAEMON", []),
        new("r", "RTMP Streaming DAEMON", []),
        new("p", "IP Takahele DAEMON", []),
        new("c", "Color Construct Processor", []),
        new("d", "LogBook Manager DAEMON", ["liquid"]),
        new("u", "SDK Engine", ["liquid"]),
        new("a", "SEO (Sender) DAEMON", ["liquid", "root"]),
        new("R", "RTG DAEMON", ["R"]),
		];
    /// <summary>
    /// Permissions of the account roles (Roles2) that are no licensed part, so they stay out of All.
    /// </summary>
    public static FeatureEntry Create { get; } = new("Create", "Create");
    /// <summary>
    /// These entries are not in All, so FeatureSettings.IsEnabledFor is false for their keys,
    /// Validate rejects their keys in Modes, and IsVisibleFor reports them visible unless hidden.
    /// </summary>
    public static FeatureEntry WebView2TrustTls { get; } = new("WebView2.TrustTls", "WebView2 TLS trust");
    public static FeatureEntry WebView2NoGlobalHotkeys { get; } = new("WebView2.NoGlobalHotkeys", "WebView2 without global hotkeys");
    public static FeatureEntry WebView2ModalPassthrough { get; } = new("WebView2.ModalPassthrough", "WebView2 modal passthrough");
    public static FeatureEntry WebView2CommandPassthrough { get; } = new("WebView2.CommandPassthrough", "WebView2 command passthrough");
    /// <summary>
    /// IsPermittedBy feeds IsEnabledFor through HasFlag, while IsAvailableTo feeds IsVisibleFor
    /// through IsPartAllowed. An entry can therefore be visible but not enabled when the two checks
    /// disagree.
    /// </summary>
    public static bool IsPermittedBy(LicenseStanding s, FeatureEntry packet) => packet.Free || packet.Flags.Any(s.HasFlag);
    public static bool IsAvailableTo(LicenseStanding s, FeatureEntry packet) => packet.Free || packet.Flags.Any(s.IsPartAllowed);
}
