/*
 * Chooses protocol lists and default ports for each camera transport, maps protocol names to
 * canonical names and labels, and validates an endpoint form before it is stored. CameraJsonConfig
 * reads and edits a single device's JSON record. MergeChannels joins a device catalog with
 * optional state entries into CameraChannel rows sorted by slot. UpsertDevice, WithPassword and
 * DisableDevice each return an edited deep copy and leave their input unchanged. UpsertDevice
 * validates the form first, so a bad form throws before any copy is made. Slots and remote
 * channels are stored zero-based and exposed one-based.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using CaltaRio.Core;
using Display;
using Messages = Resources.Messages;

namespace Devices;

public static class TransportRouter
{
    public const string RtspScheme = "RTSP";
    /// <summary>
    /// Any transport other than the three SDK ones uses ChannelConfigs.ReservedNames as its
    /// protocol list.
    /// </summary>
    public static IReadOnlyList<string> GetSupportedProtocols(CameraTransport transport) => transport switch
    {
        CameraTransport.DahuaSdk => CameraJsonConfig.SupportedProtocols,
        CameraTransport.XmeyeSdk => XmeyeTransport.SupportedProtocols,
        CameraTransport.TiandySdk => CameraConfigCodec.SupportedProtocols,
        _ => ChannelConfigs.ReservedNames,
    };
    public static int GetDefaultPort(CameraTransport transport, string protocol) => transport switch
    {
        CameraTransport.DahuaSdk => CameraJsonConfig.GetProtocolPort(protocol),
        CameraTransport.XmeyeSdk => protocol == Messages.XmeyeControl() ? 34567 : 80,
        CameraTransport.TiandySdk => CameraConfigCodec.GetPortForProtocol(protocol),
        _ => ChannelConfigs.GetProtocolPort(protocol),
    };
    /// <summary>
    /// Any name that parses to a positive channel id counts as known, and is therefore treated as
    /// RTSP by the methods below.
    /// </summary>
    public static bool IsKnownProtocol(string protocol) =>
        protocol == Messages.Rtsp() || ChannelConfigs.ParseChannelId(protocol) > 0;
    public static string ResolveProtocol(CameraTransport transport, string protocol)
    {
        // The known check runs first, so a channel id resolves to RTSP even when the transport's
        // list lacks it. An unlisted name falls back to HTTP instead of throwing.
        if (IsKnownProtocol(protocol)) return Messages.Rtsp();
        if (!GetSupportedProtocols(transport).Contains(protocol)) return Messages.Http();
        return protocol;
    }
    /// <summary>
    /// Known names become the RTSP name and three vendor names become their labels. Any other name
    /// passes through unchanged.
    /// </summary>
    public static string NormalizeProtocol(string protocol) => IsKnownProtocol(protocol) ? Messages.Rtsp()
        : protocol == Messages.AltProtocol() ? Messages.AltProtocolLabel()
        : protocol == Messages.Data() ? Messages.DataLabel()
        : protocol == Messages.LegacyProtocol() ? Messages.LegacyProtocolLabel()
        : protocol;
    public static void ValidateEndpoint(CameraTransport transport, CameraEndpoint form)
    {
        // SDK transports accept only their listed protocols. Other transports also accept any name
        // with a positive channel id.
        var local = transport is CameraTransport.DahuaSdk or CameraTransport.XmeyeSdk or CameraTransport.TiandySdk;
        // For example, a channel-id string passes for a non-SDK transport but throws for an SDK
        // transport when it is not in that transport's list.
        if (!GetSupportedProtocols(transport).Contains(form.Protocol) && (local || ChannelConfigs.ParseChannelId(form.Protocol) <= 0)) throw new ArgumentException(Messages.UnknownProtocol());
        // The sub-stream host check is passed remote = !local, so it applies only to non-SDK
        // transports.
        if (form.Protocol == Messages.Rtsp()) RtspForm(form, !local);
        // Entry validation runs for every transport after the protocol checks pass.
        ChannelConfigs.ValidateEntry(form);
    }
    /// <summary>RTSP transport: the main stream's host and port must match the endpoint.</summary>
    private static void RtspForm(CameraEndpoint form, bool remote)
    {
        // An unparsable main URL throws. Item1 is compared as the host and Item2 as the port.
        var main = StreamCatalog.ParseAddress(form.MainStream) ?? throw new ArgumentException(Messages.InvalidMainStream());
        // The host comparison ignores case and trims the address, but the port must match exactly.
        // A parsed host "cam" matches an address " CAM ".
        if (!main.Item1.Equals(form.Address.Trim(), StringComparison.OrdinalIgnoreCase) || main.Item2 != form.Port)
            throw new ArgumentException(Messages.InvalidMainStream());
        // A blank sub stream is optional and skips every sub-stream check.
        if (form.SubStream.Trim().Length == 0) return;
        var sub = StreamCatalog.ParseAddress(form.SubStream) ?? throw new ArgumentException(Messages.InvalidSubStream());
        // Only the host is compared, never the sub-stream port, and only for remote transports.
        if (remote && !sub.Item1.Equals(main.Item1, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException(Messages.SubStreamHostMismatch());
    }
}

public static class CameraJsonConfig
{
    public const string RtspSchemeAlias = "RTSP";
    public static readonly string[] SupportedProtocols = { Messages.Data(), Messages.Http(), Messages.Rtsp() };

    /// <summary>
    /// Data maps to 37777 and RTSP to 554. HTTP and any other name get 80.
    /// </summary>
    public static int GetProtocolPort(string protocol) => protocol == Messages.Data() ? 37777 : protocol == Messages.Rtsp() ? 554 : 80;
    /// <summary>
    /// Several vendor spellings collapse to the Data name. A value matching none of them is
    /// returned upper-cased with the invariant culture.
    /// </summary>
    internal static string NormalizeVendorProtocol(string value) => value == Messages.PrivateData() || value == Messages.LegacyData() || value == Messages.DataAlias() || value == Messages.DataLabel() ? Messages.Data()
        : value == Messages.PrivateHttp() ? Messages.Http()
        : value == Messages.PrivateRtsp() ? Messages.Rtsp()
        : value.ToUpperInvariant();
    /// <summary>
    /// This is the inverse for the three canonical names. Any other name throws, so UpsertDevice
    /// only ever writes these three wire values.
    /// </summary>
    private static string ToWireProtocol(string value) => value == Messages.Data() ? Messages.PrivateData()
        : value == Messages.Http() ? Messages.PrivateHttp()
        : value == Messages.Rtsp() ? Messages.PrivateRtsp() : throw new ArgumentException(Messages.UnknownProtocol());
    /// <summary>
    /// HTTP and RTSP have their own port keys. Every other protocol reads and writes the
    /// control-port key.
    /// </summary>
    internal static string PortKeyName(string value) => value == Messages.Http() ? Messages.HttpPort() : value == Messages.Rtsp() ? Messages.RtspPort() : Messages.ControlPort();
    internal static int ReadPort(JsonObject? camera, string protocol)
    {
        // A missing, non-integer or non-positive protocol port falls back to the control port, and
        // the result is 0 when both are absent.
        var port = ReadInt(camera?[PortKeyName(protocol)]);
        return port > 0 ? port : ReadInt(camera?[Messages.ControlPort()]);
    }
    internal static void WriteStreams(JsonObject camera, CameraEndpoint form)
    {
        // The cast selects the implicit string-to-JsonNode conversion for the assignment.
        camera[Messages.RtspMain()] = (JsonNode?)KeepStoredUrl(Text(camera[Messages.RtspMain()]), form.MainStream);
        camera[Messages.RtspSub()] = (JsonNode?)KeepStoredUrl(Text(camera[Messages.RtspSub()]), form.SubStream);
    }
    /// <summary>
    /// The stored URL may hold credentials. If the incoming trimmed URL equals the stored URL with
    /// credentials stripped, the stored URL is kept, so saving a form that shows the stripped URL
    /// does not erase them. Otherwise the trimmed incoming value replaces it.
    /// </summary>
    private static string KeepStoredUrl(string current, string next) => next.Trim().Length > 0 && StreamCatalog.StripCredentials(current).Equals(next.Trim(), StringComparison.Ordinal) ? current : next.Trim();
    /// <summary>The main and sub stream URLs of a channel, credentials stripped; missing = empty.</summary>
    internal static (string MainStream, string SubStream) ReadStreamUrls(JsonObject? camera) => (StreamCatalog.StripCredentials(Text(camera?[Messages.RtspMain()])), StreamCatalog.StripCredentials(Text(camera?[Messages.RtspSub()])));
    public static IReadOnlyList<CameraChannel> MergeChannels(JsonArray catalog, JsonArray? states)
    {
        // Maps each state's zero-based channel to whether its type is Shared. Entries without an
        // integer channel are skipped, and a later duplicate overwrites an earlier one.
        var kind = new Dictionary<int, bool>();
        foreach (var state in (states ?? new JsonArray()).OfType<JsonObject>())
            if (state[Messages.StateChannel()] is JsonValue value && value.TryGetValue<int>(out var channel)) kind[channel] = Text(state[Messages.StateType()]) == Messages.Shared();
        return EnabledChannels(catalog).Select(camera =>
        {
            var val = camera[Messages.CameraSection()] as JsonObject;
            var slot = ReadInt(camera[Messages.LocalChannel()]);
            // The value is null when no state entry exists for the slot.
            var local = kind.TryGetValue(slot, out var k) ? k : (bool?)null;
            // Only a JSON boolean true counts as active. A missing flag or a value of another type
            // counts as inactive.
            var active = val?[Messages.Active()] is JsonValue flag && flag.TryGetValue<bool>(out var on) && on;
            var protocol = NormalizeVendorProtocol(Text(val?[Messages.Engine()]));
            // The stored remote index is zero-based, so a stored 3 yields 4. A missing or
            // non-integer value yields 0.
            var remote = camera[Messages.RemoteChannel()] is JsonValue r && r.TryGetValue<int>(out var remoteIndex) ? remoteIndex + 1 : 0;
            // Stream URLs are read only for RTSP, and only from the first object in the
            // stream-channel array.
            var (main, sub) = protocol == Messages.Rtsp()
                ? ReadStreamUrls((val?[Messages.StreamChannels()] as JsonArray)?.OfType<JsonObject>().FirstOrDefault())
                : (Messages.None(), Messages.None());
            // The zero-based slot becomes one-based. The extra RTSP port is filled only for HTTP
            // devices and is 0 otherwise.
            return new CameraChannel(slot + 1, GetChannelName(camera), protocol, Text(val?[Messages.Address()]), ReadPort(val, protocol),
                Text(val?[Messages.User()]), local, active ? Messages.ActiveLabel() : Messages.None(), remote, main, sub, protocol == Messages.Http() ? ReadInt(val?[Messages.RtspPort()]) : 0);
        }).OrderBy(c => c.Slot).ToArray();
    }
    /// <summary>
    /// A record is kept only when its type is Reserved, Enabled is boolean true, and a local
    /// channel value exists.
    /// </summary>
    public static IEnumerable<JsonObject> EnabledChannels(JsonArray catalog) => catalog.OfType<JsonObject>().Where(camera =>
        Text(camera[Messages.Type()]) == Messages.Reserved()
        && camera[Messages.Enabled()] is JsonValue enabled && enabled.TryGetValue<bool>(out var on) && on
        && camera[Messages.LocalChannel()] is JsonValue);
    public static JsonObject UpsertDevice(JsonObject? existing, CameraEndpoint form)
    {
        TransportRouter.ValidateEndpoint(CameraTransport.DahuaSdk, form);
        // Serializing and reparsing makes a deep copy, so edits never touch the caller's object.
        var root = existing == null ? CreateDevice(form.Slot) : JsonNode.Parse(existing.ToJsonString())!.AsObject();
        var camera = root[Messages.CameraSection()] as JsonObject ?? throw new InvalidDataException(Messages.CameraSectionMissing());
        var address = form.Address.Trim();
        // If the address changes, compared without case, the node id and control subserver are
        // cleared.
        if (!Text(camera[Messages.Address()]).Equals(address, StringComparison.OrdinalIgnoreCase))
        {
            camera[Messages.NodeId()] = Messages.None();
            camera[Messages.ControlSubserver()] = Messages.None();
        }
        camera[Messages.Address()] = address;
        // Only the port key for the chosen protocol is written. Other port keys keep their stored
        // values.
        camera[PortKeyName(form.Protocol)] = form.Port;
        camera[Messages.Engine()] = ToWireProtocol(form.Protocol);
        // The RTSP port is written only for HTTP forms with a value from 1 to 65535. Otherwise the
        // stored value stays.
        if (form.Protocol == Messages.Http() && form.RtspPort is >= 1 and <= 65535) { camera[Messages.RtspPort()] = form.RtspPort; }
        camera[Messages.User()] = form.User.Trim();
        camera[Messages.Enabled()] = true;
        // An empty password keeps the stored token.
        if (form.Password.Length > 0) { camera[Messages.Token()] = form.Password; }
        var channels = camera[Messages.StreamChannels()] as JsonArray;
        var shared = channels?.OfType<JsonObject>().FirstOrDefault();
        // If no stream-channel object exists, the whole array is replaced by one holding a fresh
        // channel.
        if (shared == null)
        {
            shared = NewChannel();
            camera[Messages.StreamChannels()] = new JsonArray(shared);
        }
        shared[Messages.Name()] = form.Name.Trim();
        shared[Messages.Enabled()] = true;
        // Stream URLs are written only for RTSP. Other protocols keep whatever URLs are stored.
        if (form.Protocol == Messages.Rtsp()) WriteStreams(shared, form);
        root[Messages.Enabled()] = true;
        root[Messages.Type()] = Messages.Reserved();
        // The one-based form slot is stored zero-based, so slot 1 becomes 0.
        root[Messages.LocalChannel()] = form.Slot - 1;
        // A null or non-positive remote channel leaves the stored value unchanged.
        if (form.RemoteChannel is > 0) root[Messages.RemoteChannel()] = form.RemoteChannel - 1;
        return root;
    }
    /// <summary>
    /// A copy of <paramref name="existing"/> with the stored plaintext password replaced.
    /// </summary>
    public static JsonObject WithPassword(JsonObject existing, string token)
    {
        // A null or empty token throws before any copy is made.
        if (string.IsNullOrEmpty(token)) throw new ArgumentException(Messages.PasswordRequired());
        var root = JsonNode.Parse(existing.ToJsonString())!.AsObject();
        (root[Messages.CameraSection()] as JsonObject ?? throw new InvalidDataException(Messages.CameraSectionMissing()))[Messages.Token()] = token;
        return root;
    }
    /// <summary>A copy of the record with the device and its camera section disabled.</summary>
    public static JsonObject DisableDevice(JsonObject existing)
    {
        var root = JsonNode.Parse(existing.ToJsonString())!.AsObject();
        root[Messages.Enabled()] = false;
        // A record without a camera object is still disabled at the root, without throwing.
        if (root[Messages.CameraSection()] is JsonObject camera) camera[Messages.Enabled()] = false;
        return root;
    }
    /// <summary>
    /// The template's default ports agree with GetProtocolPort: 37777 for control, 80 for HTTP and
    /// 554 for RTSP.
    /// </summary>
    private static JsonObject CreateDevice(int slot) => new()
    {
        [Messages.RemoteChannel()] = 0,
        [Messages.Caption()] = Messages.None(),
        [Messages.Enabled()] = true,
        [Messages.Type()] = Messages.Reserved(),
        [Messages.LocalChannel()] = slot - 1,
        [Messages.SourceKind()] = Messages.SourceKindValue(),
        [Messages.CameraSection()] = new JsonObject
        {
            [Messages.Address()] = Messages.None(),
            [Messages.StreamCount()] = 1,
            [Messages.NodeId()] = Messages.None(),
            [Messages.Enabled()] = true,
            [Messages.HttpPort()] = 80,
            [Messages.Flags()] = 0,
            [Messages.ControlSubserver()] = Messages.None(),
            [Messages.Name()] = Messages.DefaultName(),
            [Messages.Token()] = Messages.None(),
            [Messages.Active()] = false,
            [Messages.Retry()] = 0,
            [Messages.ControlPort()] = 37777,
            [Messages.Engine()] = Messages.PrivateData(),
            [Messages.RtspPort()] = 554,
            [Messages.User()] = Messages.None(),
            [Messages.StreamChannels()] = new JsonArray(NewChannel()),
            [Messages.Vendor()] = Messages.VendorValue(),
        },
    };
    private static JsonObject NewChannel() => new() { [Messages.Quality()] = 200, [Messages.Enabled()] = true, [Messages.RtspSub()] = Messages.None(), [Messages.RtspMain()] = Messages.None(), [Messages.Name()] = Messages.None(), [Messages.StreamKind()] = Messages.StreamKindValue() };
    private static string GetChannelName(JsonObject camera)
    {
        // The name is read from the first stream channel under the camera section. If that is
        // missing, Messages.None() is used.
        var channels = camera[Messages.CameraSection()]?[Messages.StreamChannels()] as JsonArray;
        var name = channels?.FirstOrDefault()?[Messages.Name()]?.ToString() ?? Messages.None();
        return name.Trim();
    }
    /// <summary>
    /// Returns the node's trimmed string form, or Messages.None() when the node is null.
    /// </summary>
    private static string Text(JsonNode? node) => node?.ToString().Trim() ?? Messages.None();
    /// <summary>
    /// Returns 0 for a null node, a non-value node, or a value that does not convert to an int.
    /// </summary>
    private static int ReadInt(JsonNode? node) => node is JsonValue value && value.TryGetValue<int>(out var number) ? number : 0;
}
