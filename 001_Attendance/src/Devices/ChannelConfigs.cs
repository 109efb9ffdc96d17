/*
 * Builds, edits and reads the XML bodies a recorder uses for its channel list, channel status and
 * custom protocols. On the read side, ParseChannels turns the custom-protocol body into
 * CustomProtocol records and ParseChannelsWithStatus indexes status entries by slot. BuildEntry
 * then joins each channel with its status and resolves custom protocols into stream URLs. On the
 * write side, ValidateEntry guards BuildChannelXml, while FindChannelXml, SetPassword,
 * ClearChannelValues and ApplyStreamUrls edit existing bodies. Elements are matched by local name
 * only, so namespaces in the input do not matter, and the class holds no mutable state.
 */
namespace Devices;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;
using Messages = global::Resources.Messages;

/** <summary>Generates, mutates and reads the recorder's input-proxy channel XML (ContentMgmt).</summary> */
public static class ChannelConfigs {
	/// <summary>
	/// Resource paths for the channel list, the status list and the custom protocol list.
	/// </summary>
	public const string ChannelsPath = "ContentMgmt/InputProxy/channels";
	public const string ChannelStatusPath = "ContentMgmt/InputProxy/channels/status";
	public const string CustomProtocolsPath = "ContentMgmt/InputProxy/customProtocols";

	/// <summary>Protocol names a custom protocol may not take.</summary>
	public static readonly string[] ReservedNames = new[] { Messages.Et(), Messages.bN(), Messages.YN() };

	/// <summary>
	/// Namespace given to every element BuildChannelXml creates; the editing methods reuse the
	/// namespace already in the input instead.
	/// </summary>
	private static readonly XNamespace XmlNamespace = Messages.adI();

	/// <summary>
	/// The slot number is appended with no padding, so slot 7 yields the prefix followed by 7.
	/// </summary>
	public static string FormatSlotKey(int slot) {
		return $"{Messages.nn()}{slot}";
	}

	/// <summary>
	/// Comparisons are ordinal, so any other value, including null or a different casing, falls
	/// through to port 80.
	/// </summary>
	public static int GetProtocolPort(string protocol) {
		if (protocol == Messages.Et()) {
			return 8000;
		}

		if (protocol == Messages.YN()) {
			return 554;
		}

		return 80;
	}

	/// <summary>
	/// A null or blank customProtocols body gives an empty list, so no channel resolves to a custom
	/// protocol.
	/// </summary>
	public static IReadOnlyList<CameraChannel> ParseChannels(string xml, string status, string customProtocols = null) {
		return ParseChannelsWithStatus(xml, status, ParseCustomProtocols(customProtocols));
	}

	/** <summary>Reads every channel of the recorder's channel list, joined with its status entry and resolved against the custom protocols.</summary> */
	public static IReadOnlyList<CameraChannel> ParseChannelsWithStatus(string xml, string status, IReadOnlyList<CustomProtocol> customs) {
		// Status keyed by slot: a null online flag when the value is missing or not a boolean,
		// plus the trimmed text. Entries without an integer slot are skipped, and a later entry
		// for the same slot overwrites an earlier one.
		var statusBySlot = new Dictionary<int, (bool?, string)>();
		if (!string.IsNullOrWhiteSpace(status)) {
			foreach (var element in XDocument.Parse(status).Descendants().Where(e => e.Name.LocalName == Messages.asp())) {
				if (int.TryParse(GetChildValue(element, Messages.G()), out var slot)) {
					bool? online = bool.TryParse(GetChildValue(element, Messages.aiR()), out var flag) ? flag : null;
					statusBySlot[slot] = (online, GetChildValue(element, Messages.air()));
				}
			}
		}

		// Channels are collected from any depth. A missing or unparsable slot becomes 0, and such
		// entries are dropped by the Slot > 0 filter. The rest are sorted by slot, and duplicate
		// slots are kept.
		return XDocument.Parse(xml).Descendants()
			.Where(e => e.Name.LocalName == Messages.aiV())
			.Select(e => BuildEntry(e, statusBySlot, customs))
			.Where(c => c.Slot > 0)
			.OrderBy(c => c.Slot)
			.ToArray();
	}

	private static CameraChannel BuildEntry(XElement element, Dictionary<int, (bool?, string)> statusBySlot, IReadOnlyList<CustomProtocol> customs) {
		// When there is no source child, the fields are read from the channel element itself, so
		// flat layouts also parse.
		var source = element.Elements().FirstOrDefault(e => e.Name.LocalName == Messages.aiS()) ?? element;
		var slot = int.TryParse(GetChildValue(element, Messages.G()), out var parsedSlot) ? parsedSlot : 0;
		// A channel with no status entry gets a null online flag and Messages.aW() as its status
		// text.
		var state = statusBySlot.GetValueOrDefault(slot, (default(bool?), Messages.aW()));
		var protocol = GetChildValue(source, Messages.ais());
		var address = GetChildValue(source, Messages.nZ());
		var port = int.TryParse(GetChildValue(source, Messages.aiT()), out var parsedPort) ? parsedPort : 0;
		var mainStream = Messages.aW();
		var subStream = Messages.aW();
		// Lookup is by custom name first, then by the id encoded in the protocol value.
		var custom = FindCustomProtocol(protocol, customs);
		if (custom != null) {
			// The protocol becomes the encoded id form, e.g. FormatChannelId(3) for custom 3. The
			// port switches to the main stream port only when that stream has a path; otherwise
			// the parsed port stays.
			protocol = FormatChannelId(custom.Id);
			if (custom.Main.Path.Length > 0) {
				mainStream = StreamCatalog.FormatUrl(address, custom.Main.Port, custom.Main.Path);
				port = custom.Main.Port;
			}

			var sub = custom.Sub;
			// The main URL ignores the Enabled flag, but the sub URL needs the flag, a non-null
			// stream and a non-empty path.
			if (sub != null && sub.Enabled && !string.IsNullOrEmpty(sub.Path)) {
				subStream = StreamCatalog.FormatUrl(address, sub.Port, sub.Path);
			}
		}

		return new CameraChannel(
			slot,
			GetChildValue(element, Messages.pT()),
			protocol,
			address,
			port,
			GetChildValue(source, Messages.aHM()),
			state.Item1,
			state.Item2,
			int.TryParse(GetChildValue(source, Messages.ait()), out var remoteChannel) ? remoteChannel : 0,
			mainStream,
			subStream,
			0);
	}

	/** <summary>Builds the channel request body for a device.</summary> */
	public static string BuildChannelXml(CameraEndpoint endpoint, string recorderProtocol = null, bool addFlag = false) {
		// Validation runs first, so an invalid endpoint throws ArgumentException before any XML is
		// built.
		ValidateEntry(endpoint);
		if (endpoint.Protocol == Messages.YN()) {
			throw new ArgumentException(Messages.YU());
		}

		// A non-null recorderProtocol overrides the endpoint's protocol. The remote channel is
		// clamped to at least 1, so 0 is written as 1. Address and user are trimmed, but the
		// password is not.
		var source = new XElement(XmlNamespace + Messages.aiS(),
			new XElement(XmlNamespace + Messages.ais(), recorderProtocol ?? endpoint.Protocol),
			new XElement(XmlNamespace + Messages.OK(), Messages.OL()),
			new XElement(XmlNamespace + Messages.nZ(), endpoint.Address.Trim()),
			new XElement(XmlNamespace + Messages.aiT(), endpoint.Port),
			new XElement(XmlNamespace + Messages.ait(), Math.Max(1, endpoint.RemoteChannel)),
			new XElement(XmlNamespace + Messages.aHM(), endpoint.User.Trim()));
		// An empty password leaves out the element entirely; SetPassword can later insert it after
		// the user element.
		if (endpoint.Password.Length > 0) {
			source.Add(new XElement(XmlNamespace + Messages.oZ(), endpoint.Password));
		}

		// This Messages.aiU() element is the marker that HasChannels, FindChannelXml and
		// ClearChannelValues look for.
		if (addFlag) {
			source.Add(new XElement(XmlNamespace + Messages.aiU(), Messages.vq()));
		}

		source.Add(new XElement(XmlNamespace + Messages.aiu(), Messages.ES()));
		// The root attribute reuses Messages.aiv(), the same value passed to the declaration
		// below.
		var channel = new XElement(XmlNamespace + Messages.aiV(),
			new XAttribute(Messages.aHL(), Messages.aiv()),
			new XElement(XmlNamespace + Messages.G(), endpoint.Slot),
			new XElement(XmlNamespace + Messages.pT(), endpoint.Name.Trim()),
			source);
		return new XDocument(new XDeclaration(Messages.aiv(), Messages.aiW(), null), channel).ToString();
	}

	/// <summary>
	/// Returns true when any element anywhere has the local name Messages.aiU(), i.e. the marker
	/// BuildChannelXml adds when addFlag is set.
	/// </summary>
	public static bool HasChannels(string xml) {
		return XDocument.Parse(xml).Descendants().Any(e => e.Name.LocalName == Messages.aiU());
	}

	/** <summary>Returns a single-channel copy of the record with the given slot, or <see langword="null"/> if absent or without a usable address.</summary> */
	public static string FindChannelXml(string xml, int slot) {
		var document = XDocument.Parse(xml);
		// The slot is compared as an invariant string against the trimmed text, so a stored 07
		// does not match slot 7.
		var match = document.Descendants().FirstOrDefault(e => e.Name.LocalName == Messages.aiV() && GetChildValue(e, Messages.G()) == slot.ToString(CultureInfo.InvariantCulture));
		if (match == null) {
			return null;
		}

		// The XElement copy constructor deep-copies the record, so the edits below leave the
		// parsed document untouched.
		var copy = new XElement(match);
		// The address check applies only to records without the marker element. It rejects an
		// empty address, the value Messages.ta(), and any address starting with Messages.ain().
		if (!copy.Descendants().Any(e => e.Name.LocalName == Messages.aiU())) {
			var address = GetChildValue(copy.Elements().FirstOrDefault(e => e.Name.LocalName == Messages.aiS()) ?? copy, Messages.nZ());
			if (address.Length == 0 || address == Messages.ta() || address.StartsWith(Messages.ain(), StringComparison.Ordinal)) {
				return null;
			}
		}

		// A record with no version attribute of its own inherits the one on the document root, if
		// the root has one.
		if (copy.Attribute(Messages.aHL()) == null) {
			var version = document.Root?.Attribute(Messages.aHL());
			if (version != null) {
				copy.SetAttributeValue(Messages.aHL(), version.Value);
			}
		}

		return new XDocument(new XDeclaration(Messages.aiv(), Messages.aiW(), null), copy).ToString();
	}

	/// <summary>
	/// Only the text of every marker element is replaced; everything else in the document is
	/// returned as it was.
	/// </summary>
	public static string ClearChannelValues(string xml) {
		var document = XDocument.Parse(xml);
		foreach (var element in document.Descendants().Where(e => e.Name.LocalName == Messages.aiU())) {
			element.Value = Messages.aiw();
		}

		return document.ToString();
	}

	/// <summary>
	/// Ordinal case-insensitive search for Messages.aiX().
	/// </summary>
	public static bool ContainsText(string text) {
		return text.Contains(Messages.aiX(), StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Builds nothing: it only passes the endpoint to TransportRouter.ValidateEndpoint for the SDK
	/// transport, which may throw.
	/// </summary>
	public static void ApplySdkConfig(CameraEndpoint endpoint) {
		TransportRouter.ValidateEndpoint(global::CaltaRio.Core.CameraTransport.HikvisionSdk, endpoint);
	}

	/** <summary>Replaces the password element of a single-channel body, or inserts it after the user element.</summary> */
	public static string SetPassword(string xml, string password) {
		// A null or empty password is rejected before the XML is parsed.
		if (string.IsNullOrEmpty(password)) {
			throw new ArgumentException(Messages.aix());
		}

		var document = XDocument.Parse(xml);
		// Only the first source element in the document is edited; a document without one throws
		// InvalidDataException.
		var source = document.Descendants().FirstOrDefault(e => e.Name.LocalName == Messages.aiS()) ?? throw new InvalidDataException(Messages.aiY());
		// The inserted element takes the source's namespace so that it matches its siblings.
		var ns = source.Name.Namespace;
		var passwordElement = source.Elements().FirstOrDefault(e => e.Name.LocalName == Messages.oZ());
		if (passwordElement != null) {
			passwordElement.Value = password;
		} else {
			var user = source.Elements().FirstOrDefault(e => e.Name.LocalName == Messages.aHM());
			if (user != null) {
				user.AddAfterSelf(new XElement(ns + Messages.oZ(), password));
			} else {
				throw new InvalidDataException(Messages.aiY());
			}
		}

		return document.ToString();
	}

	/// <summary>
	/// Checks run in order and the first failure throws. Limits: slot 1–256; address an IP literal
	/// or DNS host name; port 1–65535; RTSP port 0–65535; remote channel 0–256; user required
	/// unless TransportRouter knows the protocol; trimmed name 1–32 characters, so a name of only
	/// spaces fails.
	/// </summary>
	internal static void ValidateEntry(CameraEndpoint endpoint) {
		var value = endpoint.Slot;
		if (value < 1 || value > 256) {
			throw new ArgumentException(Messages.aiy());
		}

		var address = endpoint.Address.Trim();
		// IPAddress.TryParse accepts IPv4 and IPv6 literals, and Uri.CheckHostName returns Dns
		// only for a well-formed host name.
		if (!IPAddress.TryParse(address, out _) && Uri.CheckHostName(address) != UriHostNameType.Dns) {
			throw new ArgumentException(Messages.aiZ());
		}

		value = endpoint.Port;
		if (value < 1 || value > 65535) {
			throw new ArgumentException(Messages.aiz());
		}

		value = endpoint.RtspPort;
		if (value < 0 || value > 65535) {
			throw new ArgumentException(Messages.aJA());
		}

		value = endpoint.RemoteChannel;
		if (value < 0 || value > 256) {
			throw new ArgumentException(Messages.aiY());
		}

		if (endpoint.User.Trim().Length == 0 && !TransportRouter.IsKnownProtocol(endpoint.Protocol)) {
			throw new ArgumentException(Messages.aJa());
		}

		value = endpoint.Name.Trim().Length;
		if (value > 32 || value == 0) {
			throw new ArgumentException(Messages.aJB());
		}
	}

	/** <summary>Maps a recorder-reported protocol name onto the protocol the app edits.</summary> */
	public static string NormalizeProtocol(string protocol) {
		// Null maps to the same result as an unrecognized value, while an empty string or
		// Messages.aJb() maps to Messages.aW(). All matching is ordinal and case-sensitive.
		if (protocol == null) {
			return Messages.aJf();
		}

		if (protocol.Length == 0 || protocol == Messages.aJb()) {
			return Messages.aW();
		}

		if (protocol == Messages.aIf() || protocol == Messages.aIG() || protocol == Messages.aIg()) {
			return Messages.aJF();
		}

		if (protocol == Messages.aJd() || protocol == Messages.aJE()) {
			return Messages.aJG();
		}

		if (protocol == Messages.aJC() || protocol == Messages.aJe()) {
			return Messages.aJg();
		}

		if (protocol == Messages.aIH() || protocol == Messages.aIh()) {
			return Messages.aJH();
		}

		return Messages.aJf();
	}

	public static string FormatChannelLabel(int id) {
		return $"{Messages.aJh()}{Messages.bo()}{id}";
	}

	public static string FormatChannelId(int id) {
		return $"{Messages.aJI()}{id}";
	}

	/** <summary>Custom protocol id a protocol value selects (1 to 64); 0 for a standard protocol.</summary> */
	public static int ParseChannelId(string protocol) {
		int id;
		// Requires a value longer than 7 characters that starts with Messages.aJI(), with only
		// digits from index 7 on; NumberStyles.None rejects signs and spaces. Ids outside 1–64
		// give 0, so the prefix followed by 12 gives 12 and followed by 65 gives 0.
		return protocol == null || protocol.Length <= 7 || !protocol.StartsWith(Messages.aJI(), StringComparison.Ordinal) || !int.TryParse(protocol.Substring(7), NumberStyles.None, CultureInfo.InvariantCulture, out id) || id <= 0 || id > 64 ? 0 : id;
	}

	/// <summary>The custom protocol named by the value, else the one whose id it encodes, or <c>null</c>.</summary>
	public static CustomProtocol FindCustomProtocol(string protocol, IReadOnlyList<CustomProtocol> customs) {
		// An empty custom name never matches by name. Customs from ParseCustomProtocols all have
		// Id above 0, so a standard protocol (id 0) finds none of them by id.
		return customs.FirstOrDefault(c => c.Name.Length > 0 && c.Name == protocol) ?? customs.FirstOrDefault(c => c.Id == ParseChannelId(protocol));
	}

	/// <summary>Name of the custom protocol the value selects, or the value itself.</summary>
	public static string ResolveCustomName(string protocol, IReadOnlyList<CustomProtocol> customs) {
		// The value comes back unchanged when it encodes no id, when no custom has that id, or
		// when that custom's name is empty.
		var id = ParseChannelId(protocol);
		if (id > 0) {
			var custom = customs.FirstOrDefault(c => c.Id == id);
			if (custom?.Name is { Length: > 0 } name) {
				return name;
			}
		}

		return protocol;
	}

	/// <summary>A custom protocol name no other custom and no standard protocol uses, at most 16 characters long.</summary>
	public static string MakeUniqueName(string name, int id, IReadOnlyList<CustomProtocol> customs) {
		// The custom with the same id is ignored, so renaming a protocol to its own current name
		// passes. Comparisons ignore case.
		bool IsUniqueName(string value) {
			return value.Length > 0
				&& !customs.Any(c => c.Id != id && c.Name.Equals(value, StringComparison.OrdinalIgnoreCase))
				&& !ReservedNames.Contains(value, StringComparer.OrdinalIgnoreCase);
		}

		// A unique name is returned as it stands, whatever its length; the 16-character limit
		// below applies only to suffixed names.
		if (IsUniqueName(name)) {
			return name;
		}

		var suffix = Messages.BD() + id.ToString(CultureInfo.InvariantCulture);
		// The name is cut so that the name plus suffix fits in 16 characters. With a 15-character
		// name and a 3-character suffix, the name is cut to 13, trailing spaces are trimmed, then
		// the suffix is added. The FormatChannelId fallback is not rechecked for uniqueness.
		var candidate = (name.Length + suffix.Length > 16 ? name.Substring(0, 16 - suffix.Length).TrimEnd() : name) + suffix;
		return IsUniqueName(candidate) ? candidate : FormatChannelId(id);
	}

	public static IReadOnlyList<CustomProtocol> ParseCustomProtocols(string xml) {
		if (string.IsNullOrWhiteSpace(xml)) {
			return Array.Empty<CustomProtocol>();
		}

		// Entries with a missing or non-positive id are dropped.
		return XDocument.Parse(xml).Descendants()
			.Where(e => e.Name.LocalName == Messages.aVJ())
			.Select(ParseCustomProtocol)
			.Where(c => c.Id > 0)
			.ToArray();
	}

	private static CustomProtocol ParseCustomProtocol(XElement element) {
		// Stream elements are keyed by their id text; for duplicate ids the first one wins, and a
		// stream without an id is keyed by Messages.aW().
		var streams = element.Descendants()
			.Where(e => e.Name.LocalName == Messages.aVj())
			.GroupBy(e => GetChildValue(e, Messages.G()))
			.ToDictionary(g => g.Key, g => g.First());

		StreamEndpoint ReadEndpoint(string streamId) {
			if (!streams.TryGetValue(streamId, out var stream)) {
				return null;
			}

			// A stream counts as enabled unless its flag equals Messages.cJ() exactly, so a
			// missing flag means enabled. A missing or unparsable port becomes 554.
			return new StreamEndpoint(
				GetChildValue(stream, Messages.aJK()) != Messages.cJ(),
				int.TryParse(GetChildValue(stream, Messages.aJL()), out var port) ? port : 554,
				GetChildValue(stream, Messages.aJl()));
		}

		// Stream id Messages.SE() is read as the main stream and Messages.Se() as the sub stream,
		// matching ApplyStreamUrls. Main is never null here, but a missing sub stays null.
		return new CustomProtocol(
			int.TryParse(GetChildValue(element, Messages.G()), out var id) ? id : 0,
			GetChildValue(element, Messages.aJj()),
			ReadEndpoint(Messages.SE()) ?? new StreamEndpoint(false, 554, Messages.aW()),
			ReadEndpoint(Messages.Se()));
	}

	public static (StreamEndpoint, StreamEndpoint) GetStreamPair(CameraEndpoint endpoint) {
		// The main address must parse, or ArgumentException is thrown; the sub address is
		// optional. Both are marked enabled, and the first tuple item is not used.
		var main = StreamCatalog.ParseAddress(endpoint.MainStream) ?? throw new ArgumentException(Messages.aJi());
		var sub = StreamCatalog.ParseAddress(endpoint.SubStream);
		return (new StreamEndpoint(true, main.Item2, main.Item3), sub.HasValue ? new StreamEndpoint(true, sub.Value.Item2, sub.Value.Item3) : null);
	}

	/// <summary>Id of a custom protocol already carrying the streams (false), else of one no other channel uses (true), or <c>null</c>.</summary>
	public static (int, bool)? FindBestProtocolMatch(IReadOnlyList<CustomProtocol> customs, IEnumerable<CameraChannel> channels, int slot, StreamEndpoint main, StreamEndpoint sub, int currentId = 0) {
		// The main port and path must match exactly, and the custom's main stream must be enabled.
		// When no sub is requested, a custom matches only if its sub is absent, disabled or has no
		// path. The custom with currentId ranks first, then the lowest id; if 2 and 5 both match
		// and currentId is 5, then 5 is returned.
		var existing = customs
			.Where(c => c.Main.Enabled && c.Main.Port == main.Port && c.Main.Path == main.Path
				&& (sub != null
					? c.Sub != null && c.Sub.Enabled && c.Sub.Port == sub.Port && c.Sub.Path == sub.Path
					: c.Sub == null || !c.Sub.Enabled || c.Sub.Path.Length == 0))
			.OrderBy(c => c.Id != currentId ? 1 : 0)
			.ThenBy(c => c.Id)
			.FirstOrDefault();
		if (existing != null) {
			return (existing.Id, false);
		}

		// The channel in the given slot is left out, so the custom it already uses counts as free.
		var usedIds = channels
			.Where(c => c.Slot != slot)
			.Select(c => ParseChannelId(c.Protocol))
			.Where(id => id > 0)
			.ToHashSet();
		// Free customs with an empty main path rank first, then ids at or above currentId, then
		// the lowest id. For free ids 1, 4 and 6, all with paths and currentId 4, the result is 4;
		// with currentId 0 it is 1.
		var free = customs
			.Where(c => !usedIds.Contains(c.Id))
			.OrderBy(c => c.Main.Path.Length > 0 ? 1 : 0)
			.ThenBy(c => c.Id < currentId ? 1 : 0)
			.ThenBy(c => c.Id)
			.FirstOrDefault();
		if (free != null) {
			return (free.Id, true);
		}

		// Null means every custom protocol is in use by another channel.
		return null;
	}

	/// <summary>Slots of the other channels grouped by the custom protocol id they use.</summary>
	public static IReadOnlyDictionary<int, IReadOnlyList<int>> GroupSlotsByPort(IEnumerable<CameraChannel> channels, int excludedSlot) {
		// For slots 3 and 1 on custom 2, with slot 5 excluded, the result is {2: [1, 3]}; channels
		// on standard protocols are left out.
		return channels
			.Where(c => c.Slot != excludedSlot && ParseChannelId(c.Protocol) > 0)
			.GroupBy(c => ParseChannelId(c.Protocol))
			.ToDictionary(g => g.Key, g => (IReadOnlyList<int>)g.Select(c => c.Slot).Order().ToArray());
	}

	/// <summary>Writes the name and the main and sub stream settings into a custom protocol body.</summary>
	public static string ApplyStreamUrls(string xml, string name, StreamEndpoint main, StreamEndpoint sub) {
		var document = XDocument.Parse(xml);
		var root = document.Root ?? throw new InvalidDataException(Messages.aJJ());
		SetChildValue(root, Messages.aJj(), name);
		// Only the main and sub streams are touched. A null endpoint just sets the disabled flag
		// and keeps the old protocol, port and path.
		foreach (var stream in root.Descendants().Where(e => e.Name.LocalName == Messages.aVj())) {
			var id = GetChildValue(stream, Messages.G());
			if (id == Messages.SE() || id == Messages.Se()) {
				var endpoint = id == Messages.SE() ? main : sub;
				SetChildValue(stream, Messages.aJK(), endpoint == null ? Messages.cJ() : Messages.ck());
				if (endpoint != null) {
					SetChildValue(stream, Messages.aJk(), Messages.YN());
					SetChildValue(stream, Messages.aJL(), endpoint.Port.ToString(CultureInfo.InvariantCulture));
					SetChildValue(stream, Messages.aJl(), endpoint.Path);
				}
			}
		}

		// The body is written without indentation whitespace.
		return document.ToString(SaveOptions.DisableFormatting);
	}

	public static string BuildProtocolName(CameraEndpoint endpoint) {
		// The catalog match is used only when the endpoint has no usable protocol name. A match
		// with id Messages.aJM() is named after Messages.YN() instead of its own name.
		var known = StreamCatalog.FindMatching(endpoint.MainStream, endpoint.SubStream);
		var name = SanitizeName(endpoint.ProtocolName);
		if (name.Length > 0) {
			return name;
		}

		return SanitizeName(known.Id == Messages.aJM() ? Messages.YN() : known.Name);
	}

	/// <summary>A name the recorder can hold: ASCII letters, digits and single spaces, at most 16 characters.</summary>
	public static string SanitizeName(string text) {
		// FormD splits accented letters into a base letter plus combining marks, which are then
		// dropped. Đ and đ do not decompose, so they are mapped by hand. Everything else that is
		// not an ASCII letter, digit or space is removed, so "Café Đông-1" becomes "Cafe Dong1".
		var name = new string((text ?? Messages.aW()).Normalize(NormalizationForm.FormD)
			.Where(ch => CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
			.Select(ch => ch == '\u0110' ? 'D' : ch == '\u0111' ? 'd' : ch)
			.Where(ch => char.IsAsciiLetterOrDigit(ch) || ch == ' ')
			.ToArray());
		// Runs of spaces collapse to one, and leading and trailing spaces go.
		name = string.Join(' ', name.Split(' ', StringSplitOptions.RemoveEmptyEntries));
		if (name.Length <= 16) {
			return name;
		}

		// Cutting at 16 can leave a trailing space, which is trimmed, so the result may be shorter
		// than 16.
		return name.Substring(0, 16).TrimEnd();
	}

	/// <summary>
	/// Updates the first direct child with that local name; otherwise it appends a new child in the
	/// parent's namespace.
	/// </summary>
	private static void SetChildValue(XElement parent, string name, string value) {
		var child = parent.Elements().FirstOrDefault(e => e.Name.LocalName == name);
		if (child != null) {
			child.Value = value;
			return;
		}

		parent.Add(new XElement(parent.Name.Namespace + name, value));
	}

	/// <summary>
	/// Looks only at direct children, returns trimmed text, and gives Messages.aW() when the child
	/// is absent.
	/// </summary>
	private static string GetChildValue(XElement parent, string name) {
		return parent.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value.Trim() ?? Messages.aW();
	}

	public sealed record StreamEndpoint(bool Enabled, int Port, string Path);

	/// <summary>
	/// Main and Sub hold the streams for ids Messages.SE() and Messages.Se(); Sub may be null.
	/// </summary>
	public sealed record CustomProtocol(int Id, string Name, StreamEndpoint Main, StreamEndpoint Sub);
}
