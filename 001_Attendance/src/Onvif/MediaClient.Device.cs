/*
 * Builds an analytics result for a stream. It first reads cached capabilities for the media
 * endpoint, then the stream's video-source token and the profile list, and then issues two
 * requests to that endpoint at the same time and checks every required piece of both replies. Two
 * smaller methods send a property-set request and an item-delete request to baseUri.
 */
using System.Xml.Linq;
using Messages = Resources.Messages;

namespace Onvif;

public sealed partial class MediaClient
{
    async Task<AnalyticsResult> LoadStatusAsync(int streamIndex, CancellationToken cancellationToken)
    {
        var capabilityResult = await LoadProfileCacheAsync(cancellationToken);

        // Capabilities are keyed by the root namespace name, and Item1 of the match is the
        // endpoint that both requests below use.
        if (!capabilityResult.TryGetValue(RootNamespace.NamespaceName, out var media))
            throw new InvalidOperationException(DefaultValue);

        var profileToken = await GetVideoSourceTokenAsync(streamIndex, cancellationToken);
        var profiles = await GetProfileListAsync(cancellationToken);
        // This is null when no profile carries the token or the matching profile has no Analytics
        // value, and both cases throw below.
        var analyticsToken = profiles.FirstOrDefault(profile => profile.Token == profileToken)?.Analytics;

        if (analyticsToken == null)
            throw new InvalidOperationException(DefaultValue);

        var tokenElement = new XElement(RootNamespace + Messages.aXY(), analyticsToken);
        // Both tasks start before either is awaited, so the two requests run concurrently, and
        // each gets its own copy of tokenElement.
        var capabilitiesRequest = SendRequestAsync(media.Item1, new XElement(RootNamespace + Messages.aXy(), new XElement(tokenElement)), cancellationToken);
        var configurationRequest = SendRequestAsync(media.Item1, new XElement(RootNamespace + Messages.aXZ(), new XElement(tokenElement)), cancellationToken);

        var streamType = GetFirstDeviceChild(await capabilitiesRequest).Elements().FirstOrDefault(IsKindElement);
        var encoder = GetFirstDeviceChild(await configurationRequest).Elements().FirstOrDefault(IsClassifiedElement);
        var resolution = streamType?.Descendants().FirstOrDefault(IsVersionElement);

        // A missing stream type, encoder or resolution throws, as does an encoder without the
        // descendant checked here, so a partial result is never returned.
        if (streamType == null || encoder == null || resolution == null || FindDescendant(encoder, Messages.aXz()) == null)
            throw new InvalidOperationException(DefaultValue);

        // A missing or non-numeric attribute gives 0; for example, a width of "abc" fails TryParse
        // and yields 0.
        return new AnalyticsResult(media.Item1, analyticsToken, streamType, encoder,
            int.TryParse(resolution.Attribute(Messages.axA())?.Value, out var width) ? width : 0,
            int.TryParse(resolution.Attribute(Messages.axa())?.Value, out var height) ? height : 0);
    }

    async Task PutPropertyAsync(string name, string value, string description, CancellationToken cancellationToken)
    {
        await SendRequestAsync(baseUri, new XElement(ListNamespace + Messages.axK(), BuildElement(ListNamespace + Messages.Xf(), name, value, description)), cancellationToken);
    }

    async Task DeleteItemAsync(string name, CancellationToken cancellationToken)
    {
        await SendRequestAsync(baseUri, new XElement(ListNamespace + Messages.axk(), new XElement(ListNamespace + Messages.aPg(), name)), cancellationToken);
    }
}
