using System;
using System.Collections.Generic;
using System.Linq;
using App.Patterns;
using CamDiscovery;
using CaltaRio.Core;
using Core;
using Devices;
using Display;

namespace App.Devices;

/// <summary>
/// One way of adding a camera:
///
///   Sdk        a vendor's own protocol, on that vendor's port.
///   Onvif      the industry standard, taken from the device itself.
///   RtspBrand  a brand's RTSP path, port 554, and a channel.
///   RtspLink   paste any link. The link brings its own everything.
/// </summary>
public sealed record ConnectionChoice(
    ConnectionKind Kind,
    string BrandId,
    string Label)
{
    /// <summary>
    /// Every kind but Sdk maps to OnvifRtsp, so ResolveConnection treats any other transport as a
    /// vendor protocol. For Sdk, a BrandId missing from CaltaRio.Core.BrandCatalog.All makes First throw, and an
    /// unparsed family falls back to HikvisionSdk.
    /// </summary>
    public CameraTransport Transport => Kind switch
    {
        ConnectionKind.Sdk => TransportInfo.ParseTransport(CaltaRio.Core.BrandCatalog.All.First(
                entry => entry.Id == BrandId).SuggestedFamily) ?? CameraTransport.HikvisionSdk,
        _ => CameraTransport.OnvifRtsp,
    };

    /// <summary>What the port field is labelled, depending on the protocol.</summary>
    public string PortLabel => Kind switch
    {
        ConnectionKind.Sdk => Transport switch
        {
            CameraTransport.UnvSdk => Resources.Messages.zH(),
            CameraTransport.XmeyeSdk => Resources.Messages.zh(),
            _ => Resources.Messages.zI(),
        },
        ConnectionKind.Onvif => Resources.Messages.zi(),
        ConnectionKind.RtspBrand => Resources.Messages.zJ(),
        _ => Resources.Messages.aW(),
    };

    /// <summary>
    /// A typed link gets 0 because the link carries its own port.
    /// </summary>
    public int DefaultPort => Kind switch
    {
        ConnectionKind.Sdk => TransportInfo.GetDefaultPort(Transport),
        ConnectionKind.Onvif => 80,
        ConnectionKind.RtspBrand => 554,
        _ => 0,
    };

    /// <summary>Every choice but a typed link asks for a channel.</summary>
    public bool AsksChannel => !TypedLink;

    /// <summary>Whether the link makes the whole camera: the Url stands in for
    /// host, port and path.</summary>
    public bool TypedLink => Kind == ConnectionKind.RtspLink;

    public override string ToString() => Label;
}

/// <summary>One filled-in entry, and which choice it goes in with.</summary>
public sealed record ConnectionSettings(
    ConnectionChoice Choice,
    string Name,
    string Host,
    string Port,
    string Channel,
    string Link,
    string Username,
    string Password)
{
    /// <summary>Name and address only; credentials stay out.</summary>
    public override string ToString() => $"{Name}{Resources.Messages.BD()}{Host}{Resources.Messages.fK()}{Port}";
}

/// <summary>
/// What the Form offers, and how an existing camera is put back into the form.
/// </summary>
public static class ConnectionChoices
{
    /// <summary>
    /// Each id must exist in CaltaRio.Core.BrandCatalog.All, or Build throws while the class initializes. The
    /// first id here becomes the Sdk fallback in FindChoice.
    /// </summary>
    private static readonly string[] Fused =
    {
        Resources.Messages.EN(), Resources.Messages.Em(), Resources.Messages.EA(),
        Resources.Messages.En(), Resources.Messages.Ew(), Resources.Messages.EY(),
        Resources.Messages.EO(), Resources.Messages.Fl(), Resources.Messages.Eo(),
    };

    public static IReadOnlyList<ConnectionChoice> Choices { get; } = Build();

    /// <summary>
    /// Order is all Sdk choices, one Onvif, the RtspBrand choices, then one RtspLink. Onvif and
    /// RtspLink share a BrandId and differ only by Kind.
    /// </summary>
    private static IReadOnlyList<ConnectionChoice> Build()
    {
        var all = new List<ConnectionChoice>();

        // The vendor protocols, each named after its brand.
        all.AddRange(Fused.Select(id => new ConnectionChoice(ConnectionKind.Sdk, id,
            CaltaRio.Core.BrandCatalog.All.First(entry => entry.Id == id).Name)));
        all.Add(new ConnectionChoice(ConnectionKind.Onvif, Resources.Messages.ES(), Resources.Messages.bN()));

        // The brands that have an RTSP path of their own.
        all.AddRange(CaltaRio.Core.BrandCatalog.All
            .Where(entry => CameraUrls.HasRtspTemplate(entry.Id))
            .Select(entry => new ConnectionChoice(ConnectionKind.RtspBrand, entry.Id,
                Resources.Messages.ate() + entry.Name)));

        all.Add(new ConnectionChoice(ConnectionKind.RtspLink, Resources.Messages.ES(), Resources.Messages.zv()));
        return new ReadOnlyList<ConnectionChoice>(all);
    }

    /// <summary>
    /// Which choice, host, port, channel and link an existing camera is shown with.
    /// </summary>
    public static (ConnectionChoice Choice, string Host, int Port, int Channel, string Link) ResolveConnection(CaltaRio.Core.CameraConfig config)
    {
        if (config.Transport != CameraTransport.OnvifRtsp)
        {
            // The brand is kept only if its own choice has the same transport; otherwise the
            // transport name is used, and FindChoice falls back to the first Sdk choice.
            string brandId = Fused.Contains(config.BrandId)
                && FindChoice(ConnectionKind.Sdk, config.BrandId).Transport == config.Transport
                    ? config.BrandId
                    : TransportInfo.GetTransportName(config.Transport);
            return (FindChoice(ConnectionKind.Sdk, brandId), config.SdkHost, config.SdkPort, config.SdkChannel, Resources.Messages.aW());
        }

        if (config.BrandId == Resources.Messages.zu())
        {
            var linkChoice = FindChoice(ConnectionKind.RtspLink, Resources.Messages.ES());
            var address = StreamCatalog.ParseAddress(config.RtspUrl);
            string host = address?.Item1 ?? Resources.Messages.aW();
            return (linkChoice, host, 0, 1, config.RtspUrl);
        }

        // A stored channel of 0 or below shows as 1. Without an explicit port, Uri gives the
        // scheme's default.
        if (Uri.TryCreate(config.DeviceUrl, UriKind.Absolute, out var deviceUri) && config.DeviceUrl.Length > 0)
        {
            return (FindChoice(ConnectionKind.Onvif, Resources.Messages.ES()), deviceUri.Host, deviceUri.Port,
                Math.Max(1, config.SdkChannel), Resources.Messages.aW());
        }

        if (Uri.TryCreate(config.RtspUrl, UriKind.Absolute, out var rtspUri) && CameraUrls.HasRtspTemplate(config.BrandId))
        {
            // When the link gives no port, or one below 1, 554 is used.
            int port = rtspUri.IsDefaultPort || rtspUri.Port < 1 ? 554 : rtspUri.Port;
            // The stored substream flag is tried first, so a match with it wins. Only paths are
            // compared, case-insensitively, since each candidate uses the same host and port. With
            // no match in channels 1 to 256, the camera falls through to a pasted link.
            foreach (bool substream in new[] { config.SdkSubstream, !config.SdkSubstream })
            {
                for (int channel = 1; channel <= 256; channel++)
                {
                    var candidate = CameraUrls.BuildRtspUri(config.BrandId, rtspUri.Host, port, channel, substream);
                    if (candidate != null && string.Equals(candidate.PathAndQuery, rtspUri.PathAndQuery, StringComparison.OrdinalIgnoreCase))
                    {
                        return (FindChoice(ConnectionKind.RtspBrand, config.BrandId), rtspUri.Host, port, channel, Resources.Messages.aW());
                    }
                }
            }
        }

        // Anything not recognised is shown as a pasted link with the full stored URL, so the
        // address is not lost.
        return (FindChoice(ConnectionKind.RtspLink, Resources.Messages.ES()),
            Uri.TryCreate(config.RtspUrl, UriKind.Absolute, out var linkUri) ? linkUri.Host : Resources.Messages.aW(),
            0, 1, config.RtspUrl);
    }

    /// <summary>
    /// The choice for a (kind, brand) pair, or else the first choice of that kind.
    /// </summary>
    internal static ConnectionChoice FindChoice(ConnectionKind kind, string brandId)
    {
        // First throws if no choice of that kind exists; Build adds all four kinds.
        return Choices.FirstOrDefault(c => c.Kind == kind && c.BrandId == brandId)
            ?? Choices.First(c => c.Kind == kind);
    }
}
