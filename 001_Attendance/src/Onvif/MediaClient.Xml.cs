using System.Globalization;
using System.Numerics;
using System.Xml.Linq;
using App.Patterns;
using CamDiscovery;
using Devices;
using Messages = Resources.Messages;
using MediaProfile = CaltaRio.Core.MediaProfile;

namespace Onvif;

/// <summary>XML helpers, the profile records and the small helper classes the other pieces use.</summary>
public sealed partial class MediaClient
{
    /// <summary>The trimmed text of a child of the settings root; empty when absent.</summary>
    private static string GetElementValue(string name, ref EngineHolder holder) => FindChild(holder.Element7, name)?.Value.Trim() ?? Messages.aW();

    private static string GetTrimmedValue(string name, ref TextHolder holder) => FindChild(holder.Element3, name)?.Value.Trim() ?? Messages.aW();

    private static string GetTrimmedText(string name, ref RegionHolder holder) => FindChild(holder.Element4, name)?.Value.Trim() ?? Messages.aW();

    /// <summary>The trimmed values of every child with the name; empty when the options are absent.</summary>
    private static string[] GetChildValues(string name, ref ConfigHolder holder) =>
        holder.Element9?.Elements().Where(x => x.Name.LocalName == name).Select(x => x.Value.Trim()).ToArray() ?? Array.Empty<string>();

    /// <summary>A capability attribute counts as enabled only when it holds the true value.</summary>
    private static bool IsAttributeEnabled(string name, ref ServiceHolder holder) => holder.Element8?.Attribute(name)?.Value == Messages.ck();

    /// <summary>Overwrites an existing child with a non-empty value; never adds one.</summary>
    private static void SetChildValue(XElement? parent, string name, string value)
    {
        XElement? child = FindChild(parent, name);
        if (child != null && value.Length > 0)
        {
            child.Value = value;
        }
    }

    /// <summary>Writes a non-empty value into the child, adding the child when missing.</summary>
    private static void SetOptionalValue(XElement element, string name, string value)
    {
        if (value.Length == 0)
        {
            return;
        }
        XElement? child = FindChild(element, name);
        if (child != null)
        {
            child.Value = value;
        }
        else
        {
            element.Add(new XElement(ItemNamespace + name, value));
        }
    }

    private static XElement? FindDescendant(XElement? root, string name) => root?.Descendants().FirstOrDefault(x => x.Name.LocalName == name);

    private static XElement RenameElement(XElement element, XName name) => new XElement(element) { Name = name };

    /// <summary>An account entry: name, password and level.</summary>
    private static XElement BuildElement(XName name, string user, string password, string level) =>
        new XElement(name, new XElement(ItemNamespace + Messages.aPg(), user), new XElement(ItemNamespace + Messages.Te(), password), new XElement(ItemNamespace + Messages.UserLevel(), level));

    /// <summary>A region as a four-corner polygon on the device's -1..1 plane.</summary>
    private static XElement BuildPointsElement(ColumnEntry region) =>
        new XElement(ItemNamespace + Messages.aup(), RegionCodec.GetCorners(region).Select(p => new XElement(ItemNamespace + Messages.aul(), new XAttribute(Messages.auM(), FormatDecimal(p.X)), new XAttribute(Messages.aum(), FormatDecimal(p.Y)))));

    private static (double X, double Y)[] ParseCoordinates(XElement item) =>
        FindChild(item, Messages.aup())?.Elements().Where(x => x.Name.LocalName == Messages.aul())
            .Select(x => (ParseDouble(x.Attribute(Messages.auM())?.Value ?? Messages.aW()), ParseDouble(x.Attribute(Messages.aum())?.Value ?? Messages.aW()))).ToArray()
        ?? Array.Empty<(double, double)>();

    private static bool IsNotDisabled(XElement item) => FindChild(item, Messages.aPe())?.Value.Trim() != Messages.cJ();

    private static void SetCheckedState(XElement field, bool value) => field.Value = value ? Messages.ck() : Messages.cJ();

    private static int ToPrefixLength(string mask) => MaskToPrefixLength(mask);

    /// <summary>The tokens of one media profile: its own, its source configuration, source, encoder and analytics.</summary>
    private static EncoderToken ParseRecord(XElement profile)
    {
        XElement? source = FindChild(profile, Messages.ProfileSourceConfiguration());
        return new EncoderToken
        {
            Token = profile.Attribute(Messages.aUm())?.Value ?? Messages.aW(),
            Configuration = source?.Attribute(Messages.aUm())?.Value ?? Messages.aW(),
            Source = FindChild(source, Messages.ProfileSourceToken())?.Value.Trim() ?? Messages.aW(),
            Encoder = FindChild(profile, Messages.ProfileEncoderConfiguration())?.Attribute(Messages.aUm())?.Value ?? Messages.aW(),
            Analytics = FindChild(profile, Messages.ProfileAnalyticsConfiguration())?.Attribute(Messages.aUm())?.Value
        };
    }

    private static bool HasRecordSource(EncoderToken profile) => profile.Source.Length > 0;

    private static string GetRecordSource(EncoderToken profile) => profile.Source;

    private static NodeStatus CreateDocument(string source, int index) => new NodeStatus(index + 1, source, true, true, true);

    private static bool IsMediaElement(XElement element) => element.Name.LocalName == Messages.aXG();

    private static bool IsKindElement(XElement element) => element.Name.LocalName == Messages.AnalyticsModuleKind();

    private static bool IsClassifiedElement(XElement element) => element.Name.LocalName == Messages.AnalyticsRuleKind();

    private static bool IsVersionElement(XElement element) => element.Name.LocalName == Messages.AnalyticsCellLayout();

    /// <summary>The tokens one media profile refers to.</summary>
    private sealed class EncoderToken
    {
        public string Token { get; init; } = Messages.aW();
        public string Configuration { get; init; } = Messages.aW();
        public string Source { get; init; } = Messages.aW();
        public string Encoder { get; init; } = Messages.aW();
        public string? Analytics { get; init; }
    }

    /// <summary>The overlay service of a video source: address, namespace, source configuration token, options and current overlays.</summary>
    private sealed record ServiceRequest(Uri Service, XNamespace Ns, string Configuration, XElement? Options, IReadOnlyList<XElement> Texts);

    /// <summary>Numbers the distinct video sources: a profile's channel is its source's 1-based position.</summary>
    private sealed class ChannelAssigner
    {
        public List<string> Sources = new();

        public MediaProfile AssignChannel(MediaProfile profile) => profile with { Channel = Sources.IndexOf(profile.Source) + 1 };
    }

    private sealed class TokenAccessor
    {
        public IReadOnlyList<DateRangeQuery> Tokens = Array.Empty<DateRangeQuery>();

        public DateRangeQuery? GetToken(int index) => SelectByIndex(Tokens, index);
    }

    /// <summary>Holds the query window and clamps ranges into it.</summary>
    private sealed class RangeClamper
    {
        public DateTimeOffset Start;
        public DateTimeOffset End;
        public IReadOnlyList<DateRangeQuery> Tokens = Array.Empty<DateRangeQuery>();

        public DateRangeQuery? GetToken(int index) => SelectByIndex(Tokens, index);

        public (DateTimeOffset, DateTimeOffset) ClampRange((DateTimeOffset, DateTimeOffset) range) =>
            (range.Item1 < Start ? Start : range.Item1, range.Item2 > End ? End : range.Item2);
    }

    private sealed class ConfiguredSourceFilter
    {
        public string SourceToken = Messages.aW();

        public bool MatchesConfiguredSource(EncoderToken profile) => profile.Source == SourceToken;
    }

    private sealed class EncodedSourceFilter
    {
        public bool RequireEncoder;
        public string SourceToken = Messages.aW();

        public bool MatchesEncodedSource(EncoderToken profile) => profile.Source == SourceToken && (!RequireEncoder || profile.Encoder.Length > 0);
    }

    /// <summary>One recording-list fetch for the shared cache.</summary>
    private sealed class CacheRequest
    {
        public MediaClient Client;
        public Uri Endpoint;

        public Task<IReadOnlyList<DateRangeQuery>> FetchTokens(CancellationToken cancellationToken) => Client.SearchCollectionsAsync(Endpoint, cancellationToken);
    }

    /// <summary>Reads a file for upload and reports the share sent, 0..99; the caller reports 100 once the device accepts it.</summary>
    private sealed class FileContent(Stream inner, long length, IProgress<int> progress) : Stream
    {
        private long sent;
        private int reported = -1;

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => length;
        public override long Position { get => sent; set => throw new NotSupportedException(); }

        public override int Read(byte[] buffer, int offset, int count) => Advance(inner.Read(buffer, offset, count));

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default) => Advance(await inner.ReadAsync(buffer, cancellationToken));

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) => ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

        private int Advance(int read)
        {
            sent += read;
            int percent = length <= 0 ? 99 : (int)Math.Min(99, sent * 100 / length);
            if (percent != reported)
            {
                reported = percent;
                progress.Report(percent);
            }
            return read;
        }

        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                inner.Dispose();
            }
            base.Dispose(disposing);
        }

        public override async ValueTask DisposeAsync()
        {
            await inner.DisposeAsync();
            await base.DisposeAsync();
        }
    }

    /// <summary>The delegates the LINQ calls of the client use.</summary>
    private sealed class Predicates
    {
        public static readonly Predicates Instance = new();

        public int CountBits(byte value) => BitOperations.PopCount(value);

        /// <summary>One protocol entry from a settings child: its name, whether it has a port and the port.</summary>
        public XElement CreateSourceElement(XElement child) =>
            new XElement(ListNamespace + Messages.ProtocolEntry(),
                new XElement(ItemNamespace + Messages.rs(), child.Name.LocalName),
                new XElement(ItemNamespace + Messages.aPe(), child.Value.Trim().Length > 0 ? Messages.ck() : Messages.cJ()),
                child.Value.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(port => new XElement(ItemNamespace + Messages.ProtocolPort(), port)));

        public bool GetName((DateTimeOffset, DateTimeOffset) range) => range.Item2 > range.Item1;

        public bool HasDateRange(DateRangeQuery recording) => recording.Earliest != null && recording.Latest != null;

        public (DateTimeOffset, DateTimeOffset) GetRange(DateRangeQuery recording) => (recording.Earliest!.Value, recording.Latest!.Value);

        public bool HasFilter(DateRangeQuery recording) => HasDateRange(recording);

        public (DateTimeOffset, DateTimeOffset) GetTimeRange(DateRangeQuery recording) => GetRange(recording);

        public DateTimeOffset GetRangeStart((DateTimeOffset, DateTimeOffset) range) => range.Item1;

        public string GetRecordKey(EncoderToken profile) => profile.Source;

        public string GetSource(MediaProfile profile) => profile.Source;

        public bool IsNonEmpty(string text) => !string.IsNullOrEmpty(text);

        public bool IsNonEmpty2(string text) => text.Length > 0;

        public DateTime GetTime(AuditEntry entry) => entry.Time;

        public string GetToken(DateRangeQuery recording) => recording.Token;

        public string GetTokenText(DateRangeQuery recording) => recording.Token;

        public (string, string, string, DateTimeOffset?, DateTimeOffset?) GetTokenDetails(DateRangeQuery recording) =>
            (recording.Token, recording.SourceId, recording.SourceName, recording.Earliest, recording.Latest);

        public string GetTrimmedValue(XElement element) => element.Value.Trim();

        public bool HasDefaultNamespace(XElement service) => FindChild(service, Messages.aXN())?.Value.Trim() == ExtraNamespace.NamespaceName;

        public bool IsEntryElement(XElement element) => element.Name.LocalName == Messages.auZ();

        public bool IsHeadingElement(XElement element) => !element.HasElements && element.Parent?.Name.Namespace == ListNamespace;

        public NamedValue ParseNamedValue(XElement element) => new NamedValue(element.Name.LocalName, element.Value.Trim());

        public bool HasName(NamedValue value) => value.Name.Length > 0;

        public NamedToken ParseReference(XElement preset) =>
            new NamedToken(preset.Attribute(Messages.aUm())?.Value ?? Messages.aW(), FindChild(preset, Messages.rs())?.Value.Trim() ?? Messages.aW());

        public bool HasReferenceToken(NamedToken preset) => preset.Token.Length > 0;

        /// <summary>A media profile with its encoding, resolution, PTZ flag and video source.</summary>
        public MediaProfile ParseCitation(XElement profile)
        {
            XElement? encoder = FindChild(profile, Messages.ProfileEncoderConfiguration());
            XElement? resolution = FindChild(encoder, Messages.ProfileResolution());
            int Size(string name) => int.TryParse(FindChild(resolution, name)?.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0;
            return new MediaProfile(
                profile.Attribute(Messages.aUm())?.Value ?? Messages.aW(),
                FindChild(profile, Messages.rs())?.Value.Trim() ?? Messages.aW(),
                FindChild(encoder, Messages.ProfileEncoding())?.Value.Trim() ?? Messages.aW(),
                Size(Messages.axA()),
                Size(Messages.axa()),
                FindChild(profile, Messages.ProfilePtzConfiguration()) != null,
                FindChild(FindChild(profile, Messages.ProfileSourceConfiguration()), Messages.ProfileSourceToken())?.Value.Trim() ?? Messages.aW());
        }

        public bool HasToken(MediaProfile profile) => profile.Token.Length > 0;

        /// <summary>The imaging element carrying a level value.</summary>
        public bool IsCategoryNode(XElement element) => FindChild(element, Messages.SD()) != null;

        public bool IsChannelElement(XElement element) => element.Name.LocalName == Messages.SearchCapabilities();

        public bool IsCountElement(XElement element) => element.Name.LocalName == Messages.SourceFlagElement();

        public bool IsCreatedElement(XElement element) => element.Name.LocalName == Messages.aXI();

        public bool IsUpdatedElement(XElement element) => element.Name.LocalName == Messages.aXI();

        public bool IsDataElement(XElement element) => element.Name.LocalName == Messages.aXG();

        public bool IsPrimaryMediaElement(XElement element) => element.Name.LocalName == Messages.aXG();

        public bool IsExplicitlyFalse(bool? value) => value == false;

        public bool IsGeometryElement(XElement element) => element.Name.LocalName == Messages.Xe();

        public IEnumerable<string> SplitWords(XElement element) => element.Value.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        public bool IsSourceIdElement(XElement element) => element.Name.LocalName == Messages.OverlayPositionOption();

        public bool IsTruthyString(string text) => !string.IsNullOrWhiteSpace(text);

        public bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '_';

        public bool StartsWithPrefix(string name) => name.StartsWith(Messages.aXm(), StringComparison.Ordinal);

        public string SkipPrefix(string name) => name.Substring(Messages.aXm().Length);
    }
}
