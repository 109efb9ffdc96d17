using System.Collections.Concurrent;
using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using App.Devices;
using CamDiscovery;
using Core;
using Messages = Resources.Messages;
using MediaProfile = CaltaRio.Core.MediaProfile;

namespace Onvif;

/// <summary>Session bootstrap, service lookup and the search, replay and settings members the other pieces call.</summary>
public sealed partial class MediaClient
{
    private static readonly XNamespace MetaNamespace = Messages.MediaNamespaceUri();
    private static readonly XNamespace DataNamespace = Messages.Media2NamespaceUri();
    private static readonly XNamespace ItemNamespace = Messages.SchemaTypesNamespaceUri();
    private static readonly XNamespace ListNamespace = Messages.DeviceNamespaceUri();
    private static readonly XNamespace ResultNamespace = Messages.PtzNamespaceUri();
    private static readonly XNamespace SchemaNamespace = Messages.ImagingNamespaceUri();
    private static readonly XNamespace ScopeNamespace = Messages.EventsNamespaceUri();
    private static readonly XNamespace ExtraNamespace = Messages.SearchNamespaceUri();
    private static readonly XNamespace ResourceNamespace = Messages.ReplayNamespaceUri();
    private static readonly XNamespace RootNamespace = Messages.AnalyticsNamespaceUri();
    private static readonly XNamespace CoreNamespace = Messages.EnvelopeNamespaceUri();
    private static readonly XNamespace ExtensionNamespace = Messages.AddressingNamespaceUri();
    private static readonly XNamespace LegacyNamespace = Messages.SecurityNamespaceUri();
    private static readonly XNamespace AltNamespace = Messages.SecurityUtilityNamespaceUri();
    private static readonly XNamespace VersionNamespace = Messages.NotificationNamespaceUri();

    /// <summary>The device lacks what a setting needs.</summary>
    private static string DefaultValue => NotImplementedOverOnvifMessage;

    /// <summary>Setting kinds ApplySettingsAsync sends.</summary>
    private static readonly HashSet<string> PrimaryKeys = new()
    {
        Messages.pT(), Messages.pt(), Messages.pX(), Messages.py(), Messages.pZ(), Messages.UF(), Messages.Ph(), Messages.QA(), Messages.Qj(),
        Messages.pw(), Messages.pV(), Messages.pU(), Messages.Px(), Messages.Ri(), Messages.Rk(), Messages.Rq(), Messages.pa(), Messages.RS()
    };

    /// <summary>Other setting kinds of the device settings document, which ONVIF does not carry.</summary>
    private static readonly HashSet<string> SecondaryKeys = new()
    {
        Messages.px(), Messages.Qa(), Messages.pv(), Messages.pY(), Messages.QB(), Messages.Qb(), Messages.QF(), Messages.Qf(), Messages.QG(),
        Messages.Qg(), Messages.QH(), Messages.Qh(), Messages.QI(), Messages.QD(), Messages.Qd(), Messages.QE(), Messages.Qe(), Messages.Qi(),
        Messages.hX(), Messages.hu(), Messages.hU(), Messages.hw(), Messages.QC(), Messages.DC(), Messages.pz(), Messages.Qc(), Messages.pu(),
        Messages.bn(), Messages.QJ(), Messages.pW(), Messages.bb()
    };

    /// <summary>Recording lists shared by the clients of one camera, keyed by camera, host and user.</summary>
    private static readonly Dictionary<string, (DateTime, Task<IReadOnlyList<DateRangeQuery>>)> CacheEntries = new();

    private static readonly TimeSpan CacheDuration = TimeSpan.FromSeconds(30);

    /// <summary>One search at a time per device host.</summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> HostGates = new();

    public async Task<DeviceProfileSet> OpenSessionAsync(CancellationToken cancellationToken)
    {
        // The device clock is read first, unauthenticated, so every later security header carries
        // the device's time; a device that refuses it keeps a zero offset.
        clockOffset = TimeSpan.Zero;
        try
        {
            XElement clock = GetFirstDeviceChild(await SendRequestAsync(baseUri, new XElement(ListNamespace + Messages.ClockRequest()), cancellationToken));
            XElement? utc = FindDescendant(clock, Messages.ClockUtc());
            XElement? date = FindChild(utc, Messages.auj());
            XElement? time = FindChild(utc, Messages.XF());
            if (date != null && time != null)
            {
                var deviceNow = new DateTimeOffset(ReadInt(date, Messages.axD()), ReadInt(date, Messages.axd()), ReadInt(date, Messages.axE()), ReadInt(time, Messages.aou()), ReadInt(time, Messages.axe()), ReadInt(time, Messages.axF()), TimeSpan.Zero);
                clockOffset = deviceNow - DateTimeOffset.UtcNow;
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException && !AuthRefusalGuard.IsAuthRefusal(ex))
        {
        }
        XElement info = GetFirstDeviceChild(await SendRequestAsync(baseUri, new XElement(ListNamespace + Messages.axW()), cancellationToken));
        var device = new DeviceInfo(FindDescendantValue(info, Messages.DeviceManufacturer()), FindDescendantValue(info, Messages.DeviceModel()), FindDescendantValue(info, Messages.DeviceFirmware()), FindDescendantValue(info, Messages.DeviceSerial()));
        profileCache = null;
        Dictionary<string, (Uri Address, XElement? Profile)> services = await LoadProfileCacheAsync(cancellationToken);
        Uri? Service(XNamespace ns) => services.TryGetValue(ns.NamespaceName, out var service) ? service.Address : null;
        var capabilities = new ServiceEndpoints(Service(MetaNamespace), Service(DataNamespace), Service(ResultNamespace), Service(ScopeNamespace), Service(SchemaNamespace));
        if (capabilities.Media == null && capabilities.Media2 == null)
        {
            // Devices without the service list name their services in the capabilities reply.
            XDocument reply = await SendRequestAsync(baseUri, new XElement(ListNamespace + Messages.aXR(), new XElement(ListNamespace + Messages.aXr(), Messages.aXS())), cancellationToken);
            Uri? Capability(string name) => ResolveUri(FindChild(reply.Descendants().FirstOrDefault(x => x.Name.LocalName == name), Messages.auZ())?.Value ?? Messages.aW());
            capabilities = new ServiceEndpoints(Capability(Messages.CapabilityMedia()), null, Capability(Messages.CapabilityPtz()), Capability(Messages.CapabilityEvents()), Capability(Messages.CapabilityImaging()));
        }
        endpointUri = capabilities.Media2 ?? capabilities.Media ?? throw new InvalidOperationException(Messages.auH());
        defaultNamespace = capabilities.Media2 != null ? DataNamespace : MetaNamespace;
        cachedProfiles = null;
        IReadOnlyList<MediaProfile> profiles = await GetMediaProfilesAsync(cancellationToken);
        Session = new DeviceProfileSet(device, capabilities, profiles);
        return Session;
    }

    private static int ReadInt(XElement parent, string name) =>
        int.TryParse(FindChild(parent, name)?.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : 0;

    public async Task ContinuousMoveAsync(string profileToken, float pan, float tilt, float zoom, CancellationToken cancellationToken)
    {
        ProfileValidator.ValidateProfile(Session, profileToken, true);
        await SendRequestAsync(PtzEndpoint, new XElement(ResultNamespace + Messages.MoveRequest(),
            new XElement(ResultNamespace + Messages.aXv(), profileToken),
            new XElement(ResultNamespace + Messages.MoveVelocity(),
                new XElement(ItemNamespace + Messages.MovePanTilt(), new XAttribute(Messages.auM(), FormatDecimal(pan)), new XAttribute(Messages.aum(), FormatDecimal(tilt))),
                new XElement(ItemNamespace + Messages.MoveZoom(), new XAttribute(Messages.auM(), FormatDecimal(zoom))))), cancellationToken);
    }

    /// <summary>The replay service address from the service list.</summary>
    private async Task<Uri> LocateServerAsync(CancellationToken cancellationToken)
    {
        Dictionary<string, (Uri Address, XElement? Profile)> services = await LoadProfileCacheAsync(cancellationToken);
        return services.TryGetValue(ResourceNamespace.NamespaceName, out var service) ? service.Address : throw new InvalidOperationException(DefaultValue);
    }

    /// <summary>
    /// Recording periods from the device's event search: a state event with the true value opens a
    /// period and one with the false value closes it. Null when the device answers no event search.
    /// </summary>
    private async Task<List<(DateTimeOffset, DateTimeOffset)>?> QueryEventRangesAsync(Uri searchUri, string[] tokens, DateTimeOffset from, DateTimeOffset to, CancellationToken cancellationToken)
    {
        string searchToken;
        try
        {
            XDocument start = await SendRequestAsync(searchUri, new XElement(ExtraNamespace + Messages.EventSearchRequest(),
                new XElement(ExtraNamespace + Messages.SearchStartPoint(), XmlConvert.ToString(from.UtcDateTime, XmlDateTimeSerializationMode.Utc)),
                new XElement(ExtraNamespace + Messages.SearchEndPoint(), XmlConvert.ToString(to.UtcDateTime, XmlDateTimeSerializationMode.Utc)),
                new XElement(ExtraNamespace + Messages.ayI(), tokens.Select(token => new XElement(ItemNamespace + Messages.SearchIncludedRecording(), token))),
                new XElement(ExtraNamespace + Messages.EventSearchFilter()),
                new XElement(ExtraNamespace + Messages.SearchIncludeStartState(), true),
                new XElement(ExtraNamespace + Messages.ayO(), Messages.ayo())), cancellationToken);
            searchToken = FindDescendantText(start, Messages.axM());
        }
        catch (InvalidOperationException ex) when (!AuthRefusalGuard.IsAuthRefusal(ex))
        {
            return null;
        }
        var events = new List<(string Token, DateTimeOffset Time, bool On)>();
        Exception? failure = null;
        try
        {
            for (int page = 0; page < DefaultPageSize; page++)
            {
                XDocument reply = await SendRequestAsync(searchUri, new XElement(ExtraNamespace + Messages.EventSearchResults(),
                    new XElement(ExtraNamespace + Messages.axM(), searchToken),
                    new XElement(ExtraNamespace + Messages.ayp(), 100),
                    new XElement(ExtraNamespace + Messages.ayQ(), Messages.ayq())), cancellationToken);
                foreach (XElement result in reply.Descendants(ItemNamespace + Messages.EventSearchResult()))
                {
                    DateTimeOffset? time = ParseTimestamp(FindChild(result, Messages.XF())?.Value);
                    string state = result.Descendants().FirstOrDefault(x => x.Attribute(Messages.awz()) != null)?.Attribute(Messages.awz())?.Value ?? Messages.aW();
                    if (time != null)
                    {
                        events.Add((FindChild(result, Messages.axT())?.Value ?? Messages.aW(), time.Value, state == Messages.ck()));
                    }
                }
                if (FindDescendantText(reply, Messages.ayS()) == Messages.ays())
                {
                    break;
                }
            }
        }
        catch (Exception error)
        {
            failure = error;
        }
        await DeleteResourceAsync(searchUri, searchToken);
        if (failure != null)
        {
            if (failure is InvalidOperationException && !AuthRefusalGuard.IsAuthRefusal(failure))
            {
                return null;
            }
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        }
        var ranges = new List<(DateTimeOffset, DateTimeOffset)>();
        foreach (var recording in events.GroupBy(e => e.Token))
        {
            DateTimeOffset? open = null;
            foreach (var item in recording.OrderBy(e => e.Time))
            {
                if (item.On)
                {
                    open ??= item.Time;
                }
                else if (open != null)
                {
                    ranges.Add((open.Value, item.Time));
                    open = null;
                }
            }
            // A period still open at the end runs to the end of the window.
            if (open != null)
            {
                ranges.Add((open.Value, to));
            }
        }
        return ranges;
    }

    /// <summary>The recording of a 1-based channel index, in token order; null when out of range.</summary>
    private static DateRangeQuery? SelectByIndex(IReadOnlyList<DateRangeQuery> recordings, int index)
    {
        DateRangeQuery[] ordered = recordings.OrderBy(r => r.Token, StringComparer.Ordinal).ToArray();
        return index >= 1 && index <= ordered.Length ? ordered[index - 1] : null;
    }

    private static DateTimeOffset? ParseTimestamp(string? text) =>
        DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var value) ? value : null;

    private static async Task<T> RunPerHostAsync<T>(Uri endpoint, Func<CancellationToken, Task<T>> work, CancellationToken cancellationToken)
    {
        SemaphoreSlim gate = HostGates.GetOrAdd(GetAuthority(endpoint), static _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken);
        try
        {
            return await work(cancellationToken);
        }
        finally
        {
            gate.Release();
        }
    }

    private static string GetAuthority(Uri endpoint) => endpoint.Authority;

    /// <summary>A capability flag of a service from the service list; null when the service or the flag is absent.</summary>
    private async Task<bool?> CheckSchemaAsync(XNamespace service, string name, CancellationToken cancellationToken)
    {
        Dictionary<string, (Uri Address, XElement? Profile)> services = await LoadProfileCacheAsync(cancellationToken);
        if (!services.TryGetValue(service.NamespaceName, out var entry) || entry.Profile == null)
        {
            return null;
        }
        string? value = (entry.Profile.Attribute(name) ?? entry.Profile.Descendants().Select(x => x.Attribute(name)).FirstOrDefault(a => a != null))?.Value;
        return value == null ? null : value == Messages.ck();
    }

    private Task<(string, XElement, XElement)> LoadPairAsync(int index, CancellationToken cancellationToken) => GetImagingStateAsync(index, cancellationToken);

    private Task<string[]> ListNamesAsync(CancellationToken cancellationToken) => GetSupportedCommandsAsync(cancellationToken);

    /// <summary>The Media2 encoder configuration of a profile; null when the device returns none.</summary>
    private async Task<XElement?> BuildProfileXmlAsync(EncoderToken profile, CancellationToken cancellationToken)
    {
        Uri media2 = Session?.Capabilities.Media2 ?? throw new InvalidOperationException(DefaultValue);
        XDocument reply = await SendRequestAsync(media2, new XElement(DataNamespace + Messages.EncoderListRequest(), new XElement(DataNamespace + Messages.aXY(), profile.Encoder)), cancellationToken);
        return GetFirstDeviceChild(reply).Elements().FirstOrDefault();
    }

    /// <summary>The overlays of a profile's video source: service, namespace, source configuration token, options and the current overlays.</summary>
    private async Task<ServiceRequest> GetVideoConfigAsync(int index, CancellationToken cancellationToken)
    {
        ConfigurationDocument document = await FetchItemAsync(index, cancellationToken);
        string token = document.Configuration.Attribute(Messages.aUm())?.Value ?? Messages.aW();
        XDocument texts = await SendRequestAsync(document.Service, new XElement(document.Ns + Messages.OverlayListRequest(), new XElement(document.Ns + Messages.aXY(), token)), cancellationToken);
        XElement? options = null;
        try
        {
            options = GetFirstDeviceChild(await SendRequestAsync(document.Service, new XElement(document.Ns + Messages.OverlayOptionsRequest(), new XElement(document.Ns + Messages.aXY(), token)), cancellationToken)).Elements().FirstOrDefault();
        }
        catch (InvalidOperationException ex) when (!AuthRefusalGuard.IsAuthRefusal(ex))
        {
        }
        return new ServiceRequest(document.Service, document.Ns, token, options, GetFirstDeviceChild(texts).Elements().ToArray());
    }

    /// <summary>The Media2 privacy regions of a profile's video source, with the options naming the region types.</summary>
    private async Task<(Uri, string, XElement, XElement[])> LoadContextAsync(int index, CancellationToken cancellationToken)
    {
        Uri endpoint = Session?.Capabilities.Media2 ?? throw new InvalidOperationException(DefaultValue);
        EncoderToken profile = await GetProfileByIndexAsync(index, cancellationToken);
        XElement token = new XElement(DataNamespace + Messages.aXY(), profile.Configuration);
        XElement[] items = GetFirstDeviceChild(await SendRequestAsync(endpoint, new XElement(DataNamespace + Messages.RegionListRequest(), new XElement(token)), cancellationToken)).Elements().ToArray();
        XElement options = GetFirstDeviceChild(await SendRequestAsync(endpoint, new XElement(DataNamespace + Messages.RegionOptionsRequest(), new XElement(token)), cancellationToken)).Elements().FirstOrDefault() ?? new XElement(DataNamespace + Messages.RegionOptionsRequest());
        return (endpoint, profile.Configuration, options, items);
    }
}
