/*
 * Holds the HTTP and XML plumbing of an ONVIF camera client, shown here as one part of a partial
 * class. The constructor builds one HttpClient whose handler chain wraps either a caller-supplied
 * handler or a credentialed HttpClientHandler in AuthRetryHandler. The media, imaging and PTZ
 * endpoint properties read Session, so Session must be filled before they are used. Static helpers
 * parse replies with a restricted XmlReader and look elements up by local name, so namespace
 * prefixes do not matter. BuildEncoderElement and BuildRangeElement assemble request elements from
 * the device's option lists, with small converters for netmasks, numbers and password digests.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using App.Devices;
using CameraConfig = CaltaRio.Core.CameraConfig;
using AuditLog;
using CamDiscovery;
using Core;
using DeviceDiscovery;
using Display;

namespace Onvif;

public sealed partial class MediaClient : ICameraControl, IDisposable
{
    private readonly CameraConfig config;

    private readonly HttpClient httpClient;

    private readonly Uri baseUri;

    /// <summary>
    /// Exposed read-only through ClockOffset.
    /// </summary>
    private TimeSpan clockOffset;

    private Uri? endpointUri;

    /// <summary>
    /// Starts as MetaNamespace.
    /// </summary>
    private XNamespace defaultNamespace = MetaNamespace;

    private readonly IAuditLog auditLog;

    private DeviceProfileSet? session;

    private IReadOnlyList<EncoderToken>? cachedProfiles;

    public const string NotImplementedOverOnvifMessage = "CamMesh chưa làm cài đặt này qua kết nối ONVIF.";

    /// <summary>The settings kind of a video source's imaging settings, as ApplySettingsAsync takes it.</summary>
    public static string ImagingSettingName => Resources.Messages.QA();

    public const string UnknownSettingMessage = "Kết nối ONVIF không có cài đặt này.";

    public const string ReadOnlyItemMessage = "Thiết bị không cho chỉnh mục này qua ONVIF.";

    private Dictionary<string, (Uri, XElement)>? profileCache;

    /// <summary>
    /// Keyed by (index, enabled). A hit in BuildEncoderElement clones the stored element instead of
    /// rebuilding it from options.
    /// </summary>
    private readonly Dictionary<(int, bool), XElement> ElementCache = new Dictionary<(int, bool), XElement>();

    private readonly Dictionary<int, string> nameCache = new Dictionary<int, string>();

    private const int DefaultPageSize = 40;

    public TimeSpan ClockOffset => clockOffset;

    public DeviceProfileSet? Session
    {
        get
        {
            return session;
        }
        private set
        {
            session = value;
        }
    }

    public MediaClient(CameraConfig config, HttpMessageHandler? handler = null, IAuditLog? audit = null)
    {
        // Runs before any field is set, so a config it rejects stops construction before a client
        // exists.
        TransportGuard.RequireNoTransport(config);
        auditLog = audit ?? new ErrorReporter();
        this.config = config;
        // Every later endpoint passes through ResolveUri, which is checked against this base
        // address.
        baseUri = CaltaRio.Core.EndpointPolicy.ValidateInput(config.DeviceUrl, false);
        CameraConfig retryConfig = config;
        HttpMessageHandler innerHandler = handler;
        // A supplied handler is used as given, without the credentials, redirect or proxy settings
        // below. Either way it ends up inside AuthRetryHandler.
        if (handler == null)
        {
            HttpClientHandler httpClientHandler = new HttpClientHandler();
            httpClientHandler.Credentials = new NetworkCredential(config.Username, config.Password);
            httpClientHandler.PreAuthenticate = false;
            httpClientHandler.AllowAutoRedirect = false;
            httpClientHandler.UseProxy = false;
            innerHandler = httpClientHandler;
        }
        // 2097152 bytes is 2 MiB, the same cap that ParseXml puts on characters.
        httpClient = new HttpClient(new AuthRetryHandler(retryConfig, innerHandler))
        {
            Timeout = TimeSpan.FromSeconds(12.0),
            MaxResponseContentBufferSize = 2097152L
        };
    }

    /// <summary>
    /// Hashes nonce bytes followed by the UTF-8 bytes of created+password with SHA-1 and returns
    /// Base64, which is the WS-Security UsernameToken password digest. The nonce must be the raw
    /// bytes, not its Base64 text.
    /// </summary>
    public static string ComputeDigest(byte[] nonce, string created, string password)
    {
        byte[] suffix = Encoding.UTF8.GetBytes(created + password);
        byte[] buffer = new byte[nonce.Length + suffix.Length];
        nonce.CopyTo(buffer, 0);
        suffix.CopyTo(buffer, nonce.Length);
        try
        {
            return Convert.ToBase64String(SHA1.HashData(buffer));
        }
        finally
        {
            // The finally block wipes the concatenated plaintext and suffix copies even when
            // hashing throws. The caller's nonce array is left untouched.
            CryptographicOperations.ZeroMemory(buffer);
            CryptographicOperations.ZeroMemory(suffix);
        }
    }

    public static XDocument ParseXml(string xml)
    {
        StringReader textReader = new StringReader(xml);
        // Any DTD makes reading throw XmlException, external entities cannot be fetched, and
        // documents over 2097152 characters are rejected.
        XmlReaderSettings settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = 2097152L
        };
        using XmlReader reader = XmlReader.Create(textReader, settings);
        return XDocument.Load(reader);
    }

    private static string FindDescendantText(XContainer root, string name)
    {
        // Matches on local name only, so the first element with that name anywhere in the tree
        // wins. A missing element yields the fallback message text, not null.
        return root.Descendants().FirstOrDefault((XElement x) => x.Name.LocalName == name)?.Value ?? Resources.Messages.aW();
    }

    private Uri? ResolveUri(string path)
    {
        // A blank path means the device gave no address, so the caller gets null instead of an
        // exception.
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }
        return CaltaRio.Core.EndpointPolicy.ValidateDeviceEndpoint(baseUri, path, false);
    }

    /// <summary>
    /// Throws InvalidOperationException when Session is unset or reports no PTZ service. Media1 and
    /// Imaging below follow the same rule.
    /// </summary>
    private Uri PtzEndpoint => Session?.Capabilities.Ptz ?? throw new InvalidOperationException(Resources.Messages.auf());

    public void Dispose()
    {
        httpClient.Dispose();
    }

    /// <summary>
    /// Returns null for a name in PrimaryKeys. It returns one message for a name only in
    /// SecondaryKeys and another for names in neither set.
    /// </summary>
    public static string? ValidateSettingName(string name)
    {
        if (!PrimaryKeys.Contains(name))
        {
            if (!SecondaryKeys.Contains(name))
            {
                return Resources.Messages.auG();
            }
            return Resources.Messages.aug();
        }
        return null;
    }

    private Uri Media1 => Session?.Capabilities.Media ?? throw new InvalidOperationException(Resources.Messages.auH());

    private Uri Imaging => Session?.Capabilities.Imaging ?? throw new InvalidOperationException(Resources.Messages.auh());

    private static XElement? FindChild(XElement? parent, string name)
    {
        if (parent == null)
        {
            return null;
        }
        // Looks only at direct children, unlike the descendant searches, and tolerates a null
        // parent so calls can be chained.
        return parent.Elements().FirstOrDefault((XElement x) => x.Name.LocalName == name);
    }

    private static string FindDescendantValue(XContainer? root, string name)
    {
        return root?.Descendants().FirstOrDefault((XElement x) => x.Name.LocalName == name)?.Value ?? Resources.Messages.aW();
    }

    private static XElement GetFirstDeviceChild(XDocument document)
    {
        // The null-forgiving operators mean a reply without that root child throws
        // NullReferenceException, and an empty one throws InvalidOperationException from First.
        return document.Root!.Element(CoreNamespace + Resources.Messages.auI())!.Elements().First();
    }

    private static string RoundNumericString(string text)
    {
        // Text that is not a number comes back unchanged.
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
        {
            return text;
        }
        // Math.Round rounds half to even by default, so "12.6" becomes "13" but "2.5" becomes "2".
        return Math.Round(value).ToString(CultureInfo.InvariantCulture);
    }

    public static string PrefixLengthToMask(int prefixLength)
    {
        int mask = prefixLength <= 0 ? 0 : -1 << 32 - Math.Clamp(prefixLength, 0, 32);
        // GetBytes yields host byte order. On a little-endian host 0xFFFFFF00 comes out as 00 FF
        // FF FF, and reversing it gives 255.255.255.0.
        return new IPAddress(Enumerable.Reverse(BitConverter.GetBytes(mask)).ToArray()).ToString();
    }

    public static int MaskToPrefixLength(string mask)
    {
        if (!IPAddress.TryParse(mask, out IPAddress? address))
        {
            // An unparseable mask falls back to 24.
            return 24;
        }
        // Sums a CountBits value over each address byte.
        return address.GetAddressBytes().Sum(Predicates.Instance.CountBits);
    }

    private static string FormatDecimal(double value)
    {
        // Rounds to four places before formatting, so 0.123456 is written from 0.1235.
        return Math.Round(value, 4).ToString(Resources.Messages.Vy(), CultureInfo.InvariantCulture);
    }

    private static double ParseDouble(string text)
    {
        // Unparseable text, including a missing attribute passed as fallback text, reads as 0.0.
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var result))
        {
            return 0.0;
        }
        return result;
    }

    private static string GetChildText(XElement element)
    {
        return FindDescendantValue(FindChild(element, Resources.Messages.aui()), Resources.Messages.Xe());
    }

    private static bool IsEnabledElement(XElement element)
    {
        string mode = GetChildText(element);
        // Three mode strings count as enabled. The first of them is the default mode
        // BuildEncoderElement writes for an enabled entry.
        return mode == Resources.Messages.auJ() || mode == Resources.Messages.auj() || mode == Resources.Messages.XF();
    }

    private static bool IsNoneElement(XElement element)
    {
        // Compares against the mode that BuildEncoderElement writes for a disabled entry.
        return GetChildText(element) == Resources.Messages.auK();
    }

    private static GeometryHelper.NormalizedPoint ParseRange(XElement element)
    {
        XElement? range = FindChild(element, Resources.Messages.auk());
        string kind = FindChild(range, Resources.Messages.Xe())?.Value.Trim() ?? Resources.Messages.aW();
        // The coordinate form is used only when the kind names it and a point child exists. Any
        // other kind, including that kind with no point, goes to FromPreset.
        if (kind == Resources.Messages.auL())
        {
            XElement? point = FindChild(range, Resources.Messages.aul());
            if (point != null)
            {
                return GeometryHelper.FromCoordinates(ParseDouble(point.Attribute(Resources.Messages.auM())?.Value ?? Resources.Messages.aW()), ParseDouble(point.Attribute(Resources.Messages.aum())?.Value ?? Resources.Messages.aW()));
            }
        }
        return GeometryHelper.FromPreset(kind);
    }

    private static string[] ParseOptionList(XElement? options)
    {
        return options?.Elements().Where(Predicates.Instance.IsSourceIdElement).Select(Predicates.Instance.GetTrimmedValue).Where(Predicates.Instance.IsNonEmpty2).ToArray() ?? Array.Empty<string>();
    }

    /// <summary>
    /// Mirrors ParseRange. The coordinate form is written when the device lists no options or lists
    /// that kind, and otherwise the point is mapped to one of the listed presets.
    /// </summary>
    private static XElement BuildRangeElement(GeometryHelper.NormalizedPoint point, string[] options)
    {
        if (options.Length == 0 || options.Contains(Resources.Messages.auL()))
        {
            (double x, double y) = GeometryHelper.ToCoordinates(point);
            return new XElement(ItemNamespace + Resources.Messages.auk(), new XElement(ItemNamespace + Resources.Messages.Xe(), Resources.Messages.auL()), new XElement(ItemNamespace + Resources.Messages.aul(), new XAttribute(Resources.Messages.auM(), FormatDecimal(x)), new XAttribute(Resources.Messages.aum(), FormatDecimal(y))));
        }
        return new XElement(ItemNamespace + Resources.Messages.auk(), new XElement(ItemNamespace + Resources.Messages.Xe(), GeometryHelper.ToPreset(point, options)));
    }

    private XElement BuildEncoderElement(ServiceRequest request, int index, bool enabled, string address, GeometryHelper.NormalizedPoint point)
    {
        // The cached element is copied, so renaming it and swapping its range never alter the
        // stored entry.
        if (ElementCache.TryGetValue((index, enabled), out XElement? cached))
        {
            XElement element = new XElement(cached)
            {
                Name = request.Ns + Resources.Messages.auN()
            };
            element.SetAttributeValue(Resources.Messages.aUm(), Resources.Messages.aW());
            XElement? range = FindChild(element, Resources.Messages.auk());
            if (range == null)
            {
                return element;
            }
            // The range is always rebuilt from the current point and options, so only the other
            // cached content is reused.
            range.ReplaceWith(BuildRangeElement(point, ParseOptionList(request.Options)));
            return element;
        }
        // GetChildValues takes holder by reference, so all three lookups below share the same
        // options child found here.
        ConfigHolder holder = new ConfigHolder
        {
            Element9 = FindChild(request.Options, Resources.Messages.aun())
        };
        string[] modes = GetChildValues(Resources.Messages.Xe(), ref holder);
        XElement settings = new XElement(ItemNamespace + Resources.Messages.aui());
        if (enabled)
        {
            // Keeps the default mode if the device allows it or lists no modes. Otherwise it takes
            // the first truthy listed mode, with the default as last resort.
            settings.Add(new XElement(ItemNamespace + Resources.Messages.Xe(), (modes.Length == 0 || modes.Contains(Resources.Messages.auJ())) ? Resources.Messages.auJ() : (modes.FirstOrDefault(Predicates.Instance.IsTruthyString) ?? Resources.Messages.auJ())));
            string[] values = GetChildValues(Resources.Messages.ara(), ref holder);
            if (values != null && values.Length != 0)
            {
                // Each optional setting prefers one fixed value when offered, else the first
                // listed, and is left out when the device lists none.
                settings.Add(new XElement(ItemNamespace + Resources.Messages.ara(), values.Contains(Resources.Messages.iU()) ? Resources.Messages.iU() : values[0]));
            }
            string[] values2 = GetChildValues(Resources.Messages.pH(), ref holder);
            if (values2 != null && values2.Length != 0)
            {
                settings.Add(new XElement(ItemNamespace + Resources.Messages.pH(), values2.Contains(Resources.Messages.jm()) ? Resources.Messages.jm() : values2[0]));
            }
        }
        else
        {
            // A disabled entry carries the mode IsNoneElement detects plus the given address. The
            // enabled-only settings are omitted.
            settings.Add(new XElement(ItemNamespace + Resources.Messages.Xe(), Resources.Messages.auK()), new XElement(ItemNamespace + Resources.Messages.auO(), address));
        }
        // The fresh element takes the configuration token and the range from the same option list
        // that a cached copy would use.
        return new XElement(request.Ns + Resources.Messages.auN(), new XAttribute(Resources.Messages.aUm(), Resources.Messages.aW()), new XElement(ItemNamespace + Resources.Messages.auo(), request.Configuration), new XElement(ItemNamespace + Resources.Messages.Xe(), Resources.Messages.auP()), BuildRangeElement(point, ParseOptionList(request.Options)), settings);
    }
}
