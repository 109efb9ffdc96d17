/*
 * Fetches the profile list once and keeps it in a field, and requests the configuration XML for a
 * single profile's encoder.
 */
using System.Xml.Linq;
using Messages = Resources.Messages;

namespace Onvif;

public sealed partial class MediaClient
{
    async Task<IReadOnlyList<EncoderToken>> GetProfileListAsync(CancellationToken cancellationToken)
    {
        if (cachedProfiles != null)
            return cachedProfiles;

        var analytics = await SendRequestAsync(Media1, new XElement(MetaNamespace + Messages.axB()), cancellationToken);

        // Profiles rejected by HasRecordSource are dropped before caching.
        cachedProfiles = analytics.Descendants(MetaNamespace + Messages.axb()).Select(ParseRecord).Where(HasRecordSource).ToArray();
        return cachedProfiles;
    }

    async Task<XElement> BuildConfigXmlAsync(EncoderToken profile, CancellationToken cancellationToken)
    {
        var analytics = await SendRequestAsync(Media1, new XElement(MetaNamespace + Messages.axL(), new XElement(MetaNamespace + Messages.aXY(), profile.Encoder)), cancellationToken);
        // First throws InvalidOperationException when no child matches IsMediaElement.
        return GetFirstDeviceChild(analytics).Elements().First(IsMediaElement);
    }
}
