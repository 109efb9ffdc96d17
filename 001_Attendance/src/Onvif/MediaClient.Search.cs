/*
 * Sends XML requests to the device's endpoints and turns the replies into search flags, PTZ
 * presets, channel-numbered media profiles and recording coverage. Both recording queries follow
 * one path: resolve the base URI, fetch the recording collections, narrow them by channel index,
 * then ask for event ranges. If that event query returns null, they fall back to each recording's
 * own time range. The helper objects ChannelAssigner, TokenAccessor and RangeClamper hold state
 * that their delegate methods read, so their fields are filled in before the LINQ that uses them
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using App.Devices;
using CamDiscovery;
using MediaProfile = CaltaRio.Core.MediaProfile;
using Core;

namespace Onvif;

public sealed partial class MediaClient : ICameraControl, IDisposable
{
    /// <summary>
    /// Reads two attribute flags from the first matching element under the reply's first device
    /// child. An InvalidOperationException that is not an auth refusal makes both flags true, while
    /// auth refusals still propagate.
    /// </summary>
    public async Task<(bool, bool)> GetSearchCapabilitiesAsync(CancellationToken cancellationToken)
    {
        try
        {
            XDocument reply = await SendRequestAsync(baseUri, new XElement(ListNamespace + Resources.Messages.axm()), cancellationToken, null, null);
            ServiceHolder scope = default;
            scope.Element8 = GetFirstDeviceChild(reply).Descendants().FirstOrDefault(Predicates.Instance.IsChannelElement);
            return (IsAttributeEnabled(Resources.Messages.axN(), ref scope), IsAttributeEnabled(Resources.Messages.axn(), ref scope));
        }
        catch (InvalidOperationException ex) when (!AuthRefusalGuard.IsAuthRefusal(ex))
        {
            return (true, true);
        }
    }

    public async Task<IReadOnlyList<NamedToken>> ListPresetsAsync(string token, CancellationToken cancellationToken)
    {
        // Entries without a reference token are dropped after parsing.
        XDocument reply = await SendRequestAsync(PtzEndpoint, new XElement(ResultNamespace + Resources.Messages.axO(), new XElement(ResultNamespace + Resources.Messages.aXv(), token)), cancellationToken, null, null);
        return reply.Descendants(ResultNamespace + Resources.Messages.axo())
            .Select(Predicates.Instance.ParseReference)
            .Where(Predicates.Instance.HasReferenceToken)
            .ToArray();
    }

    private async Task<IReadOnlyList<MediaProfile>> GetMediaProfilesAsync(CancellationToken cancellationToken)
    {
        ChannelAssigner assigner = new ChannelAssigner();
        XElement request = new XElement(defaultNamespace + Resources.Messages.axB());
        // The extra child element is added only when the default namespace is DataNamespace.
        if (defaultNamespace == DataNamespace)
        {
            request.Add(new XElement(defaultNamespace + Resources.Messages.Xe(), Resources.Messages.aXS()));
        }
        XDocument reply = await SendRequestAsync(endpointUri, request, cancellationToken, null, null);
        MediaProfile[] profiles = reply.Descendants(defaultNamespace + Resources.Messages.axb())
            .Select(Predicates.Instance.ParseCitation)
            .Where(Predicates.Instance.HasToken)
            .ToArray();
        // AssignChannel reads Sources, so this list of distinct non-empty sources must be set
        // before the projection below.
        assigner.Sources = profiles
            .Select(Predicates.Instance.GetSource)
            .Where(Predicates.Instance.IsNonEmpty)
            .Distinct()
            .ToList();
        return profiles.Select(assigner.AssignChannel).ToArray();
    }

    public async Task<RecordingSummary> QueryRangeAsync(DateTimeOffset from, DateTimeOffset to, IReadOnlyList<int> channelIndices, CancellationToken cancellationToken)
    {
        TokenAccessor accessor = new TokenAccessor();
        if (to <= from)
        {
            throw new ArgumentException(Resources.Messages.axP());
        }
        Uri streamUri = await ResolveBaseUriAsync(cancellationToken);
        accessor.Tokens = await FetchCollectionsAsync(streamUri, cancellationToken);
        if (channelIndices.Count > 0)
        {
            // GetToken maps a channel index to a recording, and OfType drops indices that match
            // none. If no index matches, the full recording list stays in use rather than an empty
            // one.
            DateRangeQuery[] selected = channelIndices.Select(accessor.GetToken).OfType<DateRangeQuery>().Distinct().ToArray();
            if (selected.Length != 0)
            {
                accessor.Tokens = selected;
            }
        }
        if (accessor.Tokens.Count == 0)
        {
            // With no recordings, the summary holds no days and a count of zero.
            return new RecordingSummary(Array.Empty<DateTime>(), 0, Resources.Messages.pj());
        }
        List<(DateTimeOffset, DateTimeOffset)> ranges = await QueryEventRangesAsync(streamUri, accessor.Tokens.Select(Predicates.Instance.GetToken).ToArray(), from, to, cancellationToken);
        string source = Resources.Messages.axp();
        // A null result means the event query gave no answer. The days are then taken from the
        // recordings' own ranges, under a different source label.
        if (ranges == null)
        {
            source = Resources.Messages.axQ();
            ranges = accessor.Tokens
                .Where(Predicates.Instance.HasFilter)
                .Select(Predicates.Instance.GetTimeRange)
                .ToList();
        }
        SortedSet<DateTime> days = new SortedSet<DateTime>();
        foreach ((DateTimeOffset start, DateTimeOffset end) in ranges)
        {
            // Each range is clamped to [from, to] and walked one local midnight at a time. For
            // example, a range from 22:00 on day D to 02:00 on day D+2 adds D, D+1 and D+2,
            // because midnight of D+2 is still before 02:00.
            DateTime day = (start < from ? from : start).LocalDateTime.Date;
            DateTime last = (end > to ? to : end).LocalDateTime;
            for (; day < last && day < to.LocalDateTime; day = day.AddDays(1d))
            {
                if (day >= from.LocalDateTime.Date)
                {
                    days.Add(day);
                }
            }
        }
        return new RecordingSummary(days.ToArray(), accessor.Tokens.Count, source);
    }

    /// <summary>
    /// SelectByIndex picks the recording for this channel. When no recording is found, both bounds
    /// are null.
    /// </summary>
    public async Task<(DateTimeOffset?, DateTimeOffset?)> GetRecordingBoundsAsync(int channel, CancellationToken cancellationToken)
    {
        Uri streamUri = await ResolveBaseUriAsync(cancellationToken);
        DateRangeQuery recording = SelectByIndex(await FetchCollectionsAsync(streamUri, cancellationToken), channel);
        return recording != null ? (recording.Earliest, recording.Latest) : (null, null);
    }

    public async Task<(IReadOnlyList<(DateTimeOffset, DateTimeOffset)>, bool)> QueryPeriodsAsync(DateTimeOffset from, DateTimeOffset to, IReadOnlyList<int> channelIndices, CancellationToken cancellationToken)
    {
        // ClampRange and GetToken read Start, End and Tokens from this object, so these fields are
        // set first.
        RangeClamper clamper = new RangeClamper();
        clamper.Start = from;
        clamper.End = to;
        if (clamper.End <= clamper.Start)
        {
            throw new ArgumentException(Resources.Messages.axP());
        }
        Uri streamUri = await ResolveBaseUriAsync(cancellationToken);
        clamper.Tokens = await FetchCollectionsAsync(streamUri, cancellationToken);
        if (channelIndices.Count > 0)
        {
            DateRangeQuery[] selected = channelIndices.Select(clamper.GetToken).OfType<DateRangeQuery>().Distinct().ToArray();
            if (selected.Length != 0)
            {
                clamper.Tokens = selected;
            }
        }
        if (clamper.Tokens.Count == 0)
        {
            return (Array.Empty<(DateTimeOffset, DateTimeOffset)>(), false);
        }
        List<(DateTimeOffset, DateTimeOffset)> ranges = await QueryEventRangesAsync(streamUri, clamper.Tokens.Select(Predicates.Instance.GetTokenText).ToArray(), clamper.Start, clamper.End, cancellationToken);
        // The flag reports that the periods came from the recordings' own ranges and not from the
        // event query.
        bool estimated = ranges == null;
        if (ranges == null)
        {
            ranges = clamper.Tokens
                .Where(Predicates.Instance.HasDateRange)
                .Select(Predicates.Instance.GetRange)
                .ToList();
        }
        // Ranges are clamped to the window, filtered by the GetName predicate, and sorted by start
        // so the merge below only has to compare each range with the last one kept.
        List<(DateTimeOffset, DateTimeOffset)> ordered = ranges
            .Select(clamper.ClampRange)
            .Where(Predicates.Instance.GetName)
            .OrderBy(Predicates.Instance.GetRangeStart)
            .ToList();
        List<(DateTimeOffset, DateTimeOffset)> merged = new List<(DateTimeOffset, DateTimeOffset)>();
        foreach ((DateTimeOffset, DateTimeOffset) range in ordered)
        {
            if (merged.Count > 0)
            {
                (DateTimeOffset, DateTimeOffset) last = merged[merged.Count - 1];
                // Ranges that start no more than 5 seconds after the previous end are joined. For
                // example, (10:00, 10:30) and (10:30:04, 11:00) become (10:00, 11:00), but a start
                // of 10:30:06 would open a new period.
                if (range.Item1 <= last.Item2.AddSeconds(5d))
                {
                    // The larger end is kept, so a range that lies fully inside the previous one
                    // does not shorten it.
                    merged[merged.Count - 1] = (last.Item1, range.Item2 > last.Item2 ? range.Item2 : last.Item2);
                    continue;
                }
            }
            merged.Add(range);
        }
        return (merged, estimated);
    }
}
