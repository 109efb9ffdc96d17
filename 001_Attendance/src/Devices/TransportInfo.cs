/*
 * Maps the five supported camera transports to a display name, a key and a default port, and
 * parses text back into a transport. Each mapping has a fallback for any value outside the five.
 * ParseTransport compares against the same strings GetTransportName returns, plus one extra string
 * for XmeyeSdk.
 */
namespace Devices;

public static class TransportInfo
{
    /// <summary>
    /// Every entry here has its own arm in each switch below, so none falls through to the
    /// defaults.
    /// </summary>
    public static readonly CaltaRio.Core.CameraTransport[] SupportedTransports =
    [
        CaltaRio.Core.CameraTransport.DahuaSdk,
        CaltaRio.Core.CameraTransport.HikvisionSdk,
        CaltaRio.Core.CameraTransport.UnvSdk,
        CaltaRio.Core.CameraTransport.XmeyeSdk,
        CaltaRio.Core.CameraTransport.TiandySdk,
    ];

    public static string GetTransportName(CaltaRio.Core.CameraTransport transport) => transport switch
    {
        CaltaRio.Core.CameraTransport.DahuaSdk => Resources.Messages.Em(),
        CaltaRio.Core.CameraTransport.HikvisionSdk => Resources.Messages.EN(),
        CaltaRio.Core.CameraTransport.UnvSdk => Resources.Messages.EO(),
        CaltaRio.Core.CameraTransport.XmeyeSdk => Resources.Messages.Fm(),
        CaltaRio.Core.CameraTransport.TiandySdk => Resources.Messages.Eo(),
        _ => Resources.Messages.DC(),
    };

    public static string GetTransportKey(CaltaRio.Core.CameraTransport transport) => transport switch
    {
        CaltaRio.Core.CameraTransport.DahuaSdk => Resources.Messages.EP(),
        CaltaRio.Core.CameraTransport.HikvisionSdk => Resources.Messages.EQ(),
        CaltaRio.Core.CameraTransport.UnvSdk => Resources.Messages.alT(),
        CaltaRio.Core.CameraTransport.XmeyeSdk => Resources.Messages.aJm(),
        CaltaRio.Core.CameraTransport.TiandySdk => Resources.Messages.Er(),
        _ => Resources.Messages.aW(),
    };

    /// <summary>
    /// Unlisted transports get 0, which is not a usable port.
    /// </summary>
    public static int GetDefaultPort(CaltaRio.Core.CameraTransport transport) => transport switch
    {
        CaltaRio.Core.CameraTransport.DahuaSdk => 37777,
        CaltaRio.Core.CameraTransport.HikvisionSdk => 8000,
        CaltaRio.Core.CameraTransport.UnvSdk => 80,
        CaltaRio.Core.CameraTransport.XmeyeSdk => 34567,
        CaltaRio.Core.CameraTransport.TiandySdk => 3000,
        _ => 0,
    };

    public static bool IsXmeyeTransport(CaltaRio.Core.CameraTransport transport) => transport == CaltaRio.Core.CameraTransport.XmeyeSdk;

    public static CaltaRio.Core.CameraTransport? ParseTransport(string value)
    {
        // The input is lower-cased with the invariant culture before ordinal equality checks.
        // Unknown or empty text returns null, while a null value throws here.
        var key = value.ToLowerInvariant();
        if (key == Resources.Messages.Em())
        {
            return CaltaRio.Core.CameraTransport.DahuaSdk;
        }

        if (key == Resources.Messages.EN())
        {
            return CaltaRio.Core.CameraTransport.HikvisionSdk;
        }

        if (key == Resources.Messages.EO())
        {
            return CaltaRio.Core.CameraTransport.UnvSdk;
        }

        // Two strings map to XmeyeSdk, so this method accepts one more name than GetTransportName
        // produces.
        if (key == Resources.Messages.Fm() || key == Resources.Messages.Fl())
        {
            return CaltaRio.Core.CameraTransport.XmeyeSdk;
        }

        if (key == Resources.Messages.Eo())
        {
            return CaltaRio.Core.CameraTransport.TiandySdk;
        }

        return null;
    }
}
