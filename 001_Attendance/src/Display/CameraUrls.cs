/*
 * Builds the device-page, live RTSP and SDK playback addresses for a camera from its config.
 * WithResolvedUrls and BuildPlaybackUri both find the host through ResolveHost. Live RTSP paths
 * come from ResolveRtspPath, which matches the brand id against groups of brand names from
 * Messages and returns null for a brand it does not know. WithResolvedUrls keeps any URL already
 * set in the config and fills only the empty ones.
 */
using System.Globalization;
using CamDiscovery;
using CaltaRio.Core;
using Messages = Resources.Messages;

namespace Display;

/// <summary>Dựng địa chỉ trang thiết bị, luồng RTSP trực tiếp và phát lại cho camera.</summary>
public static class CameraUrls
{
    /// <summary>Bản sao cấu hình với địa chỉ trang thiết bị và RTSP được điền khi còn trống.</summary>
    public static CameraConfig WithResolvedUrls(CameraConfig config)
    {
        // With no host there is nothing to build from, so the config is returned as it came, even
        // if its URLs are empty.
        var host = ResolveHost(config);
        if (host.Length == 0) return config;
        var deviceUrl = config.DeviceUrl;
        // A Generic camera that was given only an RTSP URL counts as stream-only, so no device
        // page is made up for it.
        var rtspOnly = config.Transport == CameraTransport.Generic && deviceUrl.Length == 0 && config.RtspUrl.Length > 0;
        // The default device page uses the HTTP scheme on port 80 with the root path from
        // Messages.
        if (deviceUrl.Length == 0 && !rtspOnly)
            deviceUrl = new UriBuilder(Messages.HttpScheme(), host, 80, Messages.DeviceRootPath()).Uri.AbsoluteUri;
        var rtspUrl = config.RtspUrl;
        if (rtspUrl.Length == 0)
        {
            // Port 554 is the standard RTSP port. For an unknown brand the builder returns null
            // and RtspUrl stays empty.
            var rtspUri = BuildRtspUri(config.BrandId, host, 554, config.SdkChannel, config.SdkSubstream);
            if (rtspUri != null) rtspUrl = rtspUri.AbsoluteUri;
        }
        // The `with` expression returns a new record, and the input config is left unmodified.
        return config with { DeviceUrl = deviceUrl, RtspUrl = rtspUrl };
    }

    /// <summary>Địa chỉ RTSP trực tiếp theo hãng; null nếu hãng chưa biết mẫu đường dẫn.</summary>
    public static Uri? BuildRtspUri(string brandId, string host, int port, int channel, bool substream)
    {
        if (ResolveRtspPath(brandId, channel, substream) is not { } path) return null;
        return new UriBuilder(Messages.RtspScheme(), host, port, path.Path) { Query = path.Query }.Uri;
    }

    /// <summary>Whether the brand has an RTSP path pattern of its own.</summary>
    public static bool HasRtspTemplate(string brandId) => ResolveRtspPath(brandId, 1, false) != null;

    /// <summary>Địa chỉ RTSP phát lại (tối đa 24 giờ) cho camera dùng SDK.</summary>
    public static Uri BuildPlaybackUri(CameraConfig config, int channel, DateTimeOffset from, DateTimeOffset to)
    {
        var host = ResolveHost(config);
        // Throws the same user-facing InvalidOperationException for every failed condition.
        // Example: from 08:00 to 08:00 the next day spans exactly 24 hours and passes, while one
        // more minute throws.
        if (host.Length == 0 || channel < 1 || channel > 256 || to <= from || to - from > TimeSpan.FromHours(24)
            || config.Transport is not (CameraTransport.DahuaSdk or CameraTransport.HikSdk))
            throw new InvalidOperationException(Messages.PlaybackUnavailable());
        if (config.Transport == CameraTransport.DahuaSdk)
        {
            // The Dahua SDK form takes the machine's local time, formatted with the invariant
            // culture; the other SDK branch below uses UTC instead.
            var localStart = from.LocalDateTime.ToString(Messages.LocalPlaybackTimeFormat(), CultureInfo.InvariantCulture);
            var localEnd = to.LocalDateTime.ToString(Messages.LocalPlaybackTimeFormat(), CultureInfo.InvariantCulture);
            return new UriBuilder(Messages.RtspScheme(), host, 554, Messages.LocalPlaybackPath())
            {
                Query = Messages.ChannelQueryPrefix() + channel + Messages.StartTimeQuery() + localStart + Messages.EndTimeQuery() + localEnd,
            }.Uri;
        }
        var utcStart = from.UtcDateTime.ToString(Messages.UtcPlaybackTimeFormat(), CultureInfo.InvariantCulture);
        var utcEnd = to.UtcDateTime.ToString(Messages.UtcPlaybackTimeFormat(), CultureInfo.InvariantCulture);
        // The track number is channel * 100 + 1, so channel 2 gives 201. This matches the
        // main-stream numbering of the track-style live template.
        return new UriBuilder(Messages.RtspScheme(), host, 554, Messages.UtcPlaybackTrackPrefix() + (channel * 100 + 1))
        {
            Query = Messages.UtcStartTimeQuery() + utcStart + Messages.EndTimeQuery() + utcEnd,
        }.Uri;
    }

    /// <summary>
    /// Looks for the host in this order: a non-blank SdkHost, then the host of DeviceUrl, then the
    /// host of RtspUrl. Returns "" when none of these parses as an absolute URI with a host.
    /// </summary>
    private static string ResolveHost(CameraConfig config)
    {
        if (!string.IsNullOrWhiteSpace(config.SdkHost)) return config.SdkHost;
        foreach (var url in new[] { config.DeviceUrl, config.RtspUrl })
        {
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Host.Length > 0) return uri.Host;
        }
        return "";
    }

    /// <summary>Đường dẫn + query RTSP theo nhóm hãng; kênh kẹp trong 1..256.</summary>
    private static (string Path, string Query)? ResolveRtspPath(string brandId, int channel, bool substream)
    {
        // Clamping keeps the path valid rather than failing: 0 becomes 1 and 300 becomes 256.
        channel = Math.Clamp(channel, 1, 256);
        var brand = brandId.ToLowerInvariant();
        // Query-style group: the channel and a subtype of 1 for the substream or 0 for the main
        // stream go in the query string.
        if (brand == Messages.QueryStreamBrand1() || brand == Messages.QueryStreamBrand2() || brand == Messages.QueryStreamBrand3()
            || brand == Messages.QueryStreamBrand4() || brand == Messages.QueryStreamBrand5() || brand == Messages.QueryStreamBrand6()
            || brand == Messages.QueryStreamBrand7())
            return (Messages.QueryStreamPath(), Messages.ChannelQueryPrefix() + channel + Messages.SubtypeQuery() + (substream ? 1 : 0));
        // Track-style group: channel 1 gives 101 for the main stream and 102 for the substream,
        // with an empty query.
        if (brand == Messages.TrackStreamBrand1() || brand == Messages.TrackStreamBrand2() || brand == Messages.TrackStreamBrand3()
            || brand == Messages.TrackStreamBrand4() || brand == Messages.TrackStreamBrand5() || brand == Messages.TrackStreamBrand6()
            || brand == Messages.TrackStreamBrand7())
            return (Messages.TrackStreamPrefix() + (channel * 100 + (substream ? 2 : 1)), "");
        // Channel-path group: the channel and a 0/1 substream flag are placed inside the path
        // itself.
        if (brand == Messages.ChannelPathBrand1() || brand == Messages.ChannelPathBrand2())
            return (Messages.ChannelPathPrefix() + channel + Messages.ChannelPathMiddle() + (substream ? 1 : 0) + Messages.ChannelPathSuffix(), "");
        if (brand == Messages.ProfileStreamBrand())
            return (Messages.ProfileStreamPrefix() + channel.ToString(Messages.ProfileChannelFormat()) + Messages.ProfileStreamSeparator()
                + (substream ? Messages.SubstreamProfile() : Messages.MainstreamProfile()), "");
        // The two fixed-path brands get one constant path, and the channel and substream are
        // ignored.
        if (brand == Messages.FixedPathBrandA())
            return (Messages.FixedPathA(), "");
        if (brand == Messages.FixedPathBrandB())
            return (Messages.FixedPathB(), "");
        // Null here makes BuildRtspUri return null and HasRtspTemplate return false.
        return null;
    }
}
