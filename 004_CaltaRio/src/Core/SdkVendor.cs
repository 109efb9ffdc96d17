/*
 * Translates the five SDK-backed CameraTransport values to adapter ids, maker labels and default
 * ports, with ONVIF values for every other transport. FromId is how BrandCatalog turns a catalogue
 * adapter string into a transport, or into null for ONVIF.
 */
namespace CaltaRio.Core;

/// <summary>Ánh xạ định danh hãng SDK.</summary>
public static class SdkVendor
{
    /// <summary>Các hãng có adapter SDK; các hãng khác dùng giao thức ONVIF.</summary>
    public static readonly CameraTransport[] All =
    {
        CameraTransport.DahuaSdk, CameraTransport.HikvisionSdk, CameraTransport.UnvSdk,
        CameraTransport.XmeyeSdk, CameraTransport.TiandySdk
    };

    /// <summary>
    /// Any other transport returns "onvif", which FromId maps back to null rather than to a
    /// transport.
    /// </summary>
    public static string Id(CameraTransport transport) => transport switch
    {
        CameraTransport.DahuaSdk => "dahua",
        CameraTransport.HikvisionSdk => "hikvision",
        CameraTransport.UnvSdk => "unv",
        CameraTransport.XmeyeSdk => "xiongmai",
        CameraTransport.TiandySdk => "tiandy",
        _ => "onvif"
    };

    /// <summary>
    /// Transports outside the five get an empty maker label.
    /// </summary>
    public static string Maker(CameraTransport transport) => transport switch
    {
        CameraTransport.DahuaSdk => "Dahua",
        CameraTransport.HikvisionSdk => "Hikvision",
        CameraTransport.UnvSdk => "Uniview",
        CameraTransport.XmeyeSdk => "XMEye",
        CameraTransport.TiandySdk => "TIANDY",
        _ => ""
    };

    /// <summary>
    /// Returns 0 for transports without an SDK.
    /// </summary>
    public static int DefaultPort(CameraTransport transport) => transport switch
    {
        CameraTransport.DahuaSdk => 37777,
        CameraTransport.HikvisionSdk => 8000,
        CameraTransport.UnvSdk => 80,
        CameraTransport.XmeyeSdk => 34567,
        CameraTransport.TiandySdk => 3000,
        _ => 0
    };

    /// <summary>
    /// Only XmeyeSdk reports single login.
    /// </summary>
    public static bool SingleLogin(CameraTransport transport) => transport == CameraTransport.XmeyeSdk;

    /// <summary>
    /// Matching is case-insensitive: "xiongmai" and the short "xm" both give the same transport,
    /// and "onvif" or any unknown id gives null.
    /// </summary>
    public static CameraTransport? FromId(string id) => id.ToLowerInvariant() switch
    {
        "dahua" => CameraTransport.DahuaSdk,
        "hikvision" => CameraTransport.HikvisionSdk,
        "unv" => CameraTransport.UnvSdk,
        "xiongmai" or "xm" => CameraTransport.XmeyeSdk,
        "tiandy" => CameraTransport.TiandySdk,
        _ => null
    };
}
