/*
 * Builds XML requests for a camera device and turns its XML replies into typed results: replay and
 * stream URIs, a trimmed system log, device detail pairs, preset recall, imaging settings and
 * status, supported command names and a recording list. Each query builds an XElement body in one
 * of the class's namespaces and sends it through SendRequestAsync to an endpoint. It then reads
 * values out of the returned document. Both URI-returning queries check the URI against baseUri
 * with the endpoint policy before returning it. Replay lookup and recording listing share the same
 * resolve-then-fetch path.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using CamDiscovery;
using Core;
using DeviceDiscovery;
using Devices;
using Messages = Resources.Messages;

namespace Onvif;

public sealed partial class MediaClient : ICameraControl, IDisposable
{
    /// <summary>
    /// Picks one recording by index from the fetched collection and throws
    /// InvalidOperationException when SelectByIndex yields null. It then asks the replay server for
    /// a URI for that recording's token. The ReplayRequest combines that URI with the chosen
    /// recording's token, earliest and latest times, and source id.
    /// </summary>
    public async Task<ReplayRequest> GetReplayRequestAsync(int index, CancellationToken cancellationToken)
    {
        Uri recordingUri = await ResolveBaseUriAsync(cancellationToken);
        IReadOnlyList<DateRangeQuery> recordings = await FetchCollectionsAsync(recordingUri, cancellationToken);
        DateRangeQuery? recording = SelectByIndex(recordings, index);
        if (recording is null) throw new InvalidOperationException(Messages.axq());
        // The replay address is located separately from the recording address, so the request goes
        // to a different endpoint than the one the recordings came from.
        Uri replayUri = await LocateServerAsync(cancellationToken);
        XDocument document = await SendRequestAsync(replayUri, new XElement(ResourceNamespace + Messages.axR(),
            new XElement(ResourceNamespace + Messages.axr(),
                new XElement(ItemNamespace + Messages.axS(), Messages.axs()),
                new XElement(ItemNamespace + Messages.ajJ(), new XElement(ItemNamespace + Messages.arX(), Messages.YN()))),
            new XElement(ResourceNamespace + Messages.axT(), recording.Token)), cancellationToken, null, null);
        return new ReplayRequest(CaltaRio.Core.EndpointPolicy.ValidateDeviceEndpoint(baseUri, FindDescendantText(document, Messages.aXW()), true), recording.Token, recording.Earliest, recording.Latest, null, recording.SourceId);
    }

    public async Task<Uri> GetStreamUriAsync(string profileToken, CancellationToken cancellationToken)
    {
        var request = new XElement(defaultNamespace + Messages.axt());
        // With MetaNamespace the stream setup is a nested element with two children; any other
        // namespace gets a single flat element. In both cases the profile token is added after the
        // setup.
        if (defaultNamespace == MetaNamespace)
        {
            request.Add(new XElement(defaultNamespace + Messages.axr(),
                new XElement(ItemNamespace + Messages.axS(), Messages.axs()),
                new XElement(ItemNamespace + Messages.ajJ(), new XElement(ItemNamespace + Messages.arX(), Messages.YN()))));
        }
        else
        {
            request.Add(new XElement(defaultNamespace + Messages.arX(), Messages.YN()));
        }
        request.Add(new XElement(defaultNamespace + Messages.aXv(), profileToken));
        XDocument document = await SendRequestAsync(endpointUri, request, cancellationToken, null, null);
        return CaltaRio.Core.EndpointPolicy.ValidateDeviceEndpoint(baseUri, FindDescendantText(document, Messages.aXW()), true);
    }

    public async Task<IReadOnlyList<AuditEntry>> GetSystemLogAsync(CancellationToken cancellationToken)
    {
        XDocument document = await SendRequestAsync(baseUri, new XElement(ListNamespace + Messages.axU(), new XElement(ListNamespace + Messages.axu(), Messages.aXg())), cancellationToken, null, null);
        XElement response = GetFirstDeviceChild(document);
        var entries = new List<AuditEntry>();
        // Blank lines are dropped and the rest are trimmed. Only the last 500 lines are kept, so a
        // 700-line log yields 500 entries.
        foreach (string line in FindDescendantValue(response, Messages.axV()).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).TakeLast(500))
        {
            Match match = Regex.Match(line, Messages.axv());
            // Slashes become dashes before parsing. A line that fails the pattern or the parse
            // gets DateTime.MinValue and keeps its full text as the message.
            DateTime time = match.Success && DateTime.TryParse(match.Groups[1].Value.Replace('/', '-'), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out DateTime parsed) ? parsed : DateTime.MinValue;
            entries.Add(new AuditEntry(time, Messages.bN(), Messages.aW(), match.Success ? match.Groups[2].Value : line));
        }
        // Sorts newest first, so entries whose time could not be read end up last.
        return entries.OrderByDescending(Predicates.Instance.GetTime).ToArray();
    }

    public async Task<IReadOnlyList<NamedValue>> GetDeviceDetailsAsync(CancellationToken cancellationToken)
    {
        XDocument document = await SendRequestAsync(baseUri, new XElement(ListNamespace + Messages.axW()), cancellationToken, null, null);
        return document.Descendants()
            .Where(Predicates.Instance.IsHeadingElement)
            .Select(Predicates.Instance.ParseNamedValue)
            .Where(Predicates.Instance.HasName)
            .ToArray();
    }

    public async Task RecallPresetAsync(string profileToken, string presetToken, CancellationToken cancellationToken)
    {
        // The profile check runs before anything is sent to the PTZ endpoint.
        ProfileValidator.ValidateProfile(Session, profileToken, true);
        await SendRequestAsync(PtzEndpoint, new XElement(ResultNamespace + Messages.axw(),
            new XElement(ResultNamespace + Messages.aXv(), profileToken),
            new XElement(ResultNamespace + Messages.axX(), presetToken)), cancellationToken, null, null);
    }

    public async Task<(string, XElement, XElement)> GetImagingStateAsync(int index, CancellationToken cancellationToken)
    {
        string token = await GetVideoSourceTokenAsync(index, cancellationToken);
        // Both requests start before either is awaited, so they run at the same time. First()
        // throws if a response body has no child element.
        Task<XDocument> settingsTask = SendRequestAsync(Imaging, new XElement(SchemaNamespace + "GetImagingSettings", new XElement(SchemaNamespace + "VideoSourceToken", token)), cancellationToken, null, null);
        Task<XDocument> statusTask = SendRequestAsync(Imaging, new XElement(SchemaNamespace + "GetStatus", new XElement(SchemaNamespace + "VideoSourceToken", token)), cancellationToken, null, null);
        XElement settings = GetFirstDeviceChild(await settingsTask).Elements().First();
        XElement status = GetFirstDeviceChild(await statusTask).Elements().First();
        return (token, settings, status);
    }

    public async Task<string[]> GetSupportedCommandsAsync(CancellationToken cancellationToken)
    {
        Dictionary<string, (Uri, XElement)> services = await LoadProfileCacheAsync(cancellationToken);
        // With no service entry for ListNamespace, capabilities is null and the command string
        // falls back to Messages.aW(). The space-separated names are then filtered by prefix and
        // have that prefix stripped.
        XElement? capabilities = services.TryGetValue(ListNamespace.NamespaceName, out var service) ? service.Item2 : null;
        string commands = FindChild(capabilities, Messages.axZ())?.Attribute(Messages.axz())?.Value ?? Messages.aW();
        return commands.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(Predicates.Instance.StartsWithPrefix)
            .Select(Predicates.Instance.SkipPrefix)
            .ToArray();
    }

    /// <summary>
    /// Each tuple comes from GetTokenDetails on one recording, taken in the order the fetch
    /// returned them.
    /// </summary>
    public async Task<IReadOnlyList<(string, string, string, DateTimeOffset?, DateTimeOffset?)>> GetRecordingsAsync(CancellationToken cancellationToken)
    {
        Uri recordingUri = await ResolveBaseUriAsync(cancellationToken);
        IReadOnlyList<DateRangeQuery> recordings = await FetchCollectionsAsync(recordingUri, cancellationToken);
        return recordings.Select(Predicates.Instance.GetTokenDetails).ToArray();
    }
}
