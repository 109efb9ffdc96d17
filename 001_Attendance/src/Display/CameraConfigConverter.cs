/*
 * Converts between a stored configuration, held as JsonObject sections keyed by path, and the JSON
 * payload shape each command uses. For a command, GetFieldPaths lists the sections it touches and
 * BuildNode renders them outward; BuildPayload wraps most results under one key. ApplyChanges runs
 * the reverse path: it rebuilds a baseline from copies of those sections and writes back only the
 * request fields that differ from that baseline. Each command accepted by GetFieldPaths has a
 * branch in BuildNode and a case in ApplyChanges, and their field mappings invert each other. The
 * remaining helpers coerce loose JSON into ints, strings and booleans, rescale 0–255 values to
 * percent, and look up size codes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Resources;

namespace Display;

/// <summary>
/// Holds no mutable state of its own beyond the readonly tables below; the only state that changes
/// is the stored dictionary that callers pass to ApplyChanges.
/// </summary>
public static class CameraConfigConverter
{
    /// <summary>
    /// The two field codes equal the literal 2 and 3 that DiffChangedFields emits. 0x3fffff has
    /// exactly 22 low bits set, so it matches MaskBitWidth. ZoneSlotLimit caps the per-slot loop in
    /// ApplyChanges at 18 entries.
    /// </summary>
    public const int TtFieldCode = 2, AokFieldCode = 3, MaskBitWidth = 22, ZoneSlotLimit = 18;
    /// <summary>
    /// Indexed 0–2 by a stored order value. Entry 2 is the fallback in both directions: BuildNode
    /// uses it for an out-of-range index, and ApplyChanges uses it for an unrecognised format kind.
    /// </summary>
    private static readonly string[] DateFormats = [Messages.aPV(), Messages.aPv(), Messages.aPW()];
    /// <summary>
    /// Maps a size code to an integer pair that BuildNode writes into two encoding fields. Codes 3
    /// and 5 share one pair, so the reverse lookup in ApplyChanges returns whichever of them the
    /// enumeration yields first.
    /// </summary>
    public static readonly Dictionary<int, (int, int)> ResolutionTable = new()
    {
        [0] = (176, 144), [1] = (352, 144), [2] = (352, 288),
        [3] = (720, 288), [4] = (720, 576), [5] = (720, 288),
        [6] = (320, 240), [7] = (640, 480), [8] = (640, 240),
        [9] = (1280, 720), [10] = (1280, 960), [11] = (1600, 1200),
        [12] = (1920, 1080), [13] = (2048, 1536),
        [256] = (960, 540), [512] = (960, 576),
    };

    /// <summary>
    /// Tolerates nulls on either side. DeepEquals treats two nulls as equal, so a field absent from
    /// both the request and the baseline counts as unchanged.
    /// </summary>
    internal static bool IsJsonDifferent(JsonNode? left, JsonNode? right) => !JsonNode.DeepEquals(left, right);

    /// <summary>
    /// Returns the stored section keys that a command reads and writes, or null for an unknown
    /// command; ApplyChanges turns null into an ArgumentException. Several commands share one
    /// section, such as the six-command group at the end and the three that share the aod section.
    /// The pw command alone needs two sections.
    /// </summary>
    public static string[]? GetFieldPaths(string command) => command switch
    {
        _ when command == Messages.pT() => [Messages.aob()],
        _ when command == Messages.pt() || command == Messages.px() => [Messages.aoC()],
        _ when command == Messages.pX() => [Messages.pX()],
        _ when command == Messages.py() => [Messages.aoc()],
        _ when command == Messages.pZ() => [Messages.aoD()],
        _ when command == Messages.FV() || command == Messages.rP() || command == Messages.rp() => [Messages.aod()],
        _ when command == Messages.pu() => [Messages.pu()],
        _ when command == Messages.pz() => [Messages.pz()],
        _ when command == Messages.rR() => [Messages.wJ()],
        _ when command == Messages.rq() => [Messages.aoE()],
        _ when command == Messages.pW() => [Messages.aoe()],
        _ when command == Messages.rr() => [Messages.aoF()],
        _ when command == Messages.bb() => [Messages.bb()],
        _ when command == Messages.pw() => [Messages.aof(), Messages.aoG()],
        _ when command == Messages.Px() => [Messages.aog()],
        _ when command == Messages.QA() => [Messages.aoH()],
        _ when command == Messages.Qj() => [Messages.aoh()],
        _ when command == Messages.pU() => [Messages.pU()],
        _ when command == Messages.Ri() => [Messages.Ri()],
        _ when command == Messages.pa() => [Messages.pa()],
        _ when command == Messages.UF() || command == Messages.Ph() => [Messages.aoJ()],
        _ when command == Messages.Qa() => [Messages.Qa()],
        _ when command == Messages.QB() => [Messages.aoj()],
        _ when command == Messages.Rk() => [Messages.Rk()],
        _ when command == Messages.QJ() => [Messages.aoK()],
        _ when command == Messages.rG() => [Messages.rG()],
        _ when command == Messages.Qc() => [Messages.aoI()],
        _ when command == Messages.Qi() => [Messages.Qi()],
        _ when command == Messages.Qg() || command == Messages.pv() || command == Messages.QI() || command == Messages.Qh() || command == Messages.pY() || command == Messages.QG() => [Messages.aoi()],
        _ => null,
    };

    /// <summary>
    /// Gives the position, 0 to 5, of a command within the six-command group that shares one stored
    /// section, in the same order the group is tested elsewhere; any other command gets -1.
    /// </summary>
    public static int GetCodeIndex(string command) => command switch
    {
        _ when command == Messages.Qg() => 0,
        _ when command == Messages.pv() => 1,
        _ when command == Messages.QI() => 2,
        _ when command == Messages.Qh() => 3,
        _ when command == Messages.pY() => 4,
        _ when command == Messages.QG() => 5,
        _ => -1,
    };

    /// <summary>
    /// Compares two keys and, for each that differs, emits a pair of a code and the new value
    /// parsed as an int. The list is sorted by that value, and OrderBy is stable, so ties keep the
    /// tt entry first. Example: before tt=0, aok=1 and after tt=1, aok=0 gives [(3,0),(2,1)].
    /// </summary>
    public static IReadOnlyList<(int, int)> DiffChangedFields(JsonObject before, JsonObject after)
    {
        var changes = new List<(int, int)>();
        if (!JsonNode.DeepEquals(before[Messages.tt()], after[Messages.tt()])) changes.Add((2, ParseInt(after[Messages.tt()])));
        if (!JsonNode.DeepEquals(before[Messages.aok()], after[Messages.aok()])) changes.Add((3, ParseInt(after[Messages.aok()])));
        return changes.OrderBy(change => change.Item2).ToArray();
    }

    /// <summary>
    /// Returns preferred when it is non-empty; preferred must not be null, since its Length is
    /// read. Otherwise it returns fallback, unless fallback is empty or equals Messages.ta(), in
    /// which case it returns Messages.aW().
    /// </summary>
    public static string PickNonEmpty(string preferred, string fallback) => preferred.Length > 0 ? preferred : (fallback == "" || fallback == Messages.ta() ? Messages.aW() : fallback);

    /// <summary>
    /// The sign of seconds chooses the direction. For seconds ≤ 0 the result is minutes × 60, so
    /// (0, 5) gives 300. Otherwise seconds are integer-divided by 60 and minutes are ignored, so
    /// (150, 9) gives 2.
    /// </summary>
    public static int ConvertDuration(int seconds, int minutes) => seconds <= 0 ? minutes * 60 : seconds / 60;

    public static bool IsIPv4Address(string text)
    {
        // The three-dot test comes first because IPAddress.TryParse also accepts short forms such
        // as "10.1" as IPv4. The AddressFamily check then rejects IPv6 text.
        return text.Count(c => c == '.') == 3 && IPAddress.TryParse(text, out var address) && address.AddressFamily == AddressFamily.InterNetwork;
    }

    /// <summary>
    /// Cuts only at whole-rune boundaries, so a multi-byte character is never split. It stops at
    /// the first rune that does not fit, even if a later, shorter rune would. Example with maxBytes
    /// 4 and "aé€": 1 + 2 bytes fit, and the 3-byte € would make 6, so 3 bytes are returned.
    /// EnumerateRunes yields U+FFFD, which is 3 bytes, for an unpaired surrogate.
    /// </summary>
    public static byte[] TruncateUtf8(string text, int maxBytes = 32)
    {
        var result = new List<byte>();
        foreach (var rune in text.EnumerateRunes())
        {
            var bytes = Encoding.UTF8.GetBytes(rune.ToString());
            if (result.Count + bytes.Length > maxBytes) break;
            result.AddRange(bytes);
        }
        return [.. result];
    }

    /// <summary>
    /// The UF/Ph branch of BuildNode already builds an object keyed by the stream suffix, so it is
    /// returned as-is and the cast holds. Every other result, including the array-shaped ones, is
    /// wrapped under Messages.nq(), the same envelope that ApplyChanges strips.
    /// </summary>
    public static JsonObject BuildPayload(string command, IReadOnlyDictionary<string, JsonObject> stored)
    {
        return command == Messages.UF() || command == Messages.Ph() ? (JsonObject)BuildNode(command, stored) : new() { [Messages.nq()] = BuildNode(command, stored) };
    }

    /// <summary>
    /// Has one branch per command and reads sections with the indexer, so a section listed by
    /// GetFieldPaths but missing from stored is not defaulted. Missing fields inside a section
    /// become 0, Messages.aW() or false through the coercion helpers. An unknown command ends at
    /// the final throw.
    /// </summary>
    private static JsonNode BuildNode(string command, IReadOnlyDictionary<string, JsonObject> stored)
    {
        if (command == Messages.pT())
            return new JsonObject { [Messages.rS()] = NodeToString(stored[Messages.aob()][Messages.aoL()]) };

        if (command == Messages.pt() || command == Messages.px())
        {
            var clock = stored[Messages.aoC()];
            var orderIndex = ParseInt(clock[Messages.aol()]);
            // An out-of-range index such as 5 or -1 falls back to DateFormats[2].
            var order = orderIndex >= 0 && orderIndex <= 2 ? DateFormats[orderIndex] : DateFormats[2];
            // Only a stored 1 selects the WG suffix; any other value, including a missing field,
            // selects Wf. ApplyChanges maps back by testing for WG alone.
            return new JsonObject { [Messages.pH()] = TimeFormats.BuildTimeFormat(order, ParseInt(clock[Messages.aoM()]) == 1 ? Messages.WG() : Messages.Wf()) };
        }

        if (command == Messages.pX())
        {
            var network = stored[Messages.pX()];
            var port = ParseInt(network[Messages.rV()]);
            // A port ≤ 0, including a missing one, is shown as 123. Because the baseline carries
            // this default, a request that echoes 123 is seen as unchanged, and a stored 0 stays
            // 0.
            return new JsonObject { [Messages.ru()] = NodeToString(network[Messages.rB()]), [Messages.rV()] = (port > 0 ? port : 123), [Messages.rv()] = ParseInt(network[Messages.aom()]) };
        }

        if (command == Messages.py())
        {
            var source = stored[Messages.aoc()];
            // The discriminator under rx is fixed. The two-element array is built from two
            // separate stored fields, and ApplyChanges writes positions 0 and 1 back to those same
            // fields.
            return new JsonObject { [Messages.rx()] = Messages.aoN(), [Messages.aoN()] = new JsonObject { [Messages.aon()] = IsTruthyValue(source[Messages.aoO()]), [Messages.agK()] = NodeToString(source[Messages.aoo()]), [Messages.UN()] = NodeToString(source[Messages.aoP()]), [Messages.aop()] = NodeToString(source[Messages.qe()]), [Messages.aoQ()] = new JsonArray(NodeToString(source[Messages.aoq()]), NodeToString(source[Messages.aoR()])) } };
        }

        if (command == Messages.pZ())
            return new JsonObject { [Messages.SB()] = (ParseInt(stored[Messages.aoD()][Messages.rV()]) - 1) };

        // These three commands read different fields of the one aod section but all answer under
        // the same rV key.
        if (command == Messages.rP())
            return new JsonObject { [Messages.rV()] = ParseInt(stored[Messages.aod()][Messages.aor()]) };

        if (command == Messages.FV())
            return new JsonObject { [Messages.rV()] = ParseInt(stored[Messages.aod()][Messages.ZC()]) };

        if (command == Messages.rp())
            return new JsonObject { [Messages.rV()] = ParseInt(stored[Messages.aod()][Messages.aoS()]) };

        if (command == Messages.pu())
        {
            var server = stored[Messages.pu()];
            // Wrapped in a one-element array; ApplyChanges only ever reads element 0.
            return new JsonArray(new JsonObject { [Messages.rs()] = Messages.Rv(), [Messages.OM()] = IsTruthyValue(server[Messages.OM()]), [Messages.ru()] = NodeToString(server[Messages.aos()]), [Messages.aoT()] = NodeToString(server[Messages.aoL()]), [Messages.TE()] = NodeToString(server[Messages.TE()]), [Messages.Te()] = NodeToString(server[Messages.Te()]), [Messages.rV()] = ParseInt(server[Messages.rV()]) });
        }

        if (command == Messages.pz())
        {
            var mail = stored[Messages.pz()];
            var name = NodeToString(mail[Messages.ru()]);
            // The pk array always has one entry: the stored name, or the Messages.pj() placeholder
            // when the name is empty. ApplyChanges filters that placeholder back out.
            return new JsonObject { [Messages.ru()] = NodeToString(mail[Messages.rB()]), [Messages.rV()] = ParseInt(mail[Messages.rV()]), [Messages.TE()] = NodeToString(mail[Messages.TE()]), [Messages.Te()] = NodeToString(mail[Messages.Te()]), [Messages.pk()] = new JsonArray(name.Length > 0 ? name : Messages.pj()), [Messages.TG()] = NodeToString(mail[Messages.aot()]) };
        }

        if (command == Messages.rR())
        {
            var day = stored[Messages.wJ()];
            // pm is always reported as 0, and ApplyChanges rejects a changed, nonzero pm.
            return new JsonObject { [Messages.TI()] = IsTruthyValue(day[Messages.OM()]), [Messages.TJ()] = ParseInt(day[Messages.aoU()]), [Messages.pM()] = ParseInt(day[Messages.aou()]), [Messages.pm()] = 0 };
        }

        if (command == Messages.rq())
            return new JsonObject { [Messages.TS()] = ParseInt(stored[Messages.aoE()][Messages.aoV()]) };

        // Any nonzero stored value shows as true. The stored value can also be 2, which
        // ApplyChanges keeps when true is sent again.
        if (command == Messages.pW())
            return new JsonObject { [Messages.TR()] = (ParseInt(stored[Messages.aoe()][Messages.aov()]) != 0) };

        if (command == Messages.rr())
        {
            var mode = ParseInt(stored[Messages.aoF()][Messages.aoW()]);
            // Stored 0 shows as 2, 1 as 1, and anything else as 0. ApplyChanges inverts this: 1
            // gives 1, other nonzero values give 0, and 0 is rejected.
            return new JsonObject { [Messages.Ts()] = mode switch { 0 => 2, 1 => 1, _ => 0 } };
        }

        // A JsonNode can belong to only one parent, so the stored array is copied instead of being
        // attached to the new object.
        if (command == Messages.bb())
            return new JsonObject { [Messages.Py()] = CloneArray(stored[Messages.bb()][Messages.aow()]) };

        if (command == Messages.pw())
            return new JsonObject { [Messages.aoX()] = BuildRegion(stored[Messages.aof()]), [Messages.ZD()] = BuildRegion(stored[Messages.aoG()]) };

        if (command == Messages.Px())
        {
            var cover = stored[Messages.aog()];
            // Produces a one-element array with a four-int array inside. ApplyChanges writes the
            // four values back only when exactly four are sent.
            return new JsonObject { [Messages.PM()] = new JsonArray(new JsonObject { [Messages.ahJ()] = new JsonArray(ParseInt(cover[Messages.aox()]), ParseInt(cover[Messages.aoY()]), ParseInt(cover[Messages.aoy()]), ParseInt(cover[Messages.aoZ()])), [Messages.ahj()] = IsTruthyValue(cover[Messages.OM()]), [Messages.ahK()] = IsTruthyValue(cover[Messages.OM()]) }) };
        }

        if (command == Messages.QA())
        {
            var image = stored[Messages.aoH()];
            // Each 0–255 stored value is shown as a percent. ApplyChanges writes a value back only
            // when its percent differs from the baseline, so unchanged values are not put through
            // the lossy round trip (stored 1 gives 0%, which would give back 0).
            return new JsonArray(new JsonObject { [Messages.Py()] = Messages.amN(), [Messages.UV()] = ToPercent(image[Messages.UV()]), [Messages.Uv()] = ToPercent(image[Messages.Uv()]), [Messages.aoz()] = ToPercent(image[Messages.aoz()]), [Messages.aPA()] = ToPercent(image[Messages.aPA()]) });
        }

        if (command == Messages.Qj())
        {
            var picture = ParseInt(stored[Messages.aoh()][Messages.Xe()]);
            // Stored 1 shows as 2, 2 as 0, and anything else as 1. The inverse in ApplyChanges
            // returns 0, 1 and 2 unchanged through a round trip.
            return new JsonObject { [Messages.sI()] = (picture is 1 ? 2 : picture is 2 ? 0 : 1) };
        }

        if (command == Messages.pU())
            return new JsonObject { [Messages.tM()] = IsTruthyValue(stored[Messages.pU()][Messages.tM()]), [Messages.ph()] = IsTruthyValue(stored[Messages.pU()][Messages.ph()]) };

        // ApplyChanges reads back Messages.sl() or an empty string as off and any other string as
        // on.
        if (command == Messages.Ri())
            return new JsonObject { [Messages.aPa()] = (IsTruthyValue(stored[Messages.Ri()][Messages.OM()]) ? Messages.sm() : Messages.sl()) };

        if (command == Messages.pa())
        {
            // A missing or non-array zone list becomes an empty array, and each entry is coerced
            // with ParseInt.
            var zones = stored[Messages.pa()][Messages.pF()] as JsonArray ?? new JsonArray();
            return new JsonObject { [Messages.OM()] = IsTruthyValue(stored[Messages.pa()][Messages.OM()]), [Messages.pF()] = new JsonArray(zones.Select(zone => (JsonNode?)ParseInt(zone)).ToArray()) };
        }

        if (command == Messages.UF() || command == Messages.Ph())
        {
            var video = stored[Messages.aoJ()];
            // An unknown stored index renders as the index-0 name. The agY value is the stored
            // value × 8, which is why ApplyChanges requires a multiple of 8 and divides by 8.
            var encoding = new JsonObject { [Messages.aPB()] = IndexToName(ParseInt(video[Messages.aPb()])), [Messages.ba()] = ParseInt(video[Messages.aPC()]), [Messages.agy()] = (ParseInt(video[Messages.Ts()]) is 1 ? Messages.cg() : Messages.up()), [Messages.agY()] = (ParseInt(video[Messages.aPc()]) * 8) };
            // A size code missing from ResolutionTable leaves both size fields out of the
            // encoding.
            if (ResolutionTable.TryGetValue(ParseInt(video[Messages.aPD()]), out var size))
            {
                encoding[Messages.PK()] = size.Item1;
                encoding[Messages.Pl()] = size.Item2;
            }
            // The flag is true when the value-2 bit of aPd is set. ApplyChanges writes 3 or 1, so
            // the value-1 bit is set after any change.
            return new JsonObject { [GetSuffixKey(command)] = new JsonArray(new JsonObject { [Messages.agx()] = encoding, [Messages.uS()] = (ParseInt(video[Messages.aPd()]) & 2) != 0 }) };
        }

        if (command == Messages.Qa())
            return new JsonObject { [Messages.OM()] = IsTruthyValue(stored[Messages.Qa()][Messages.OM()]) };

        if (command == Messages.QB())
            return new JsonObject { [Messages.amM()] = new JsonObject { [Messages.VQ()] = IsTruthyValue(stored[Messages.aoj()][Messages.Zf()]) } };

        // tt=1 takes precedence over aok=1, and neither gives Messages.sl(). The tr array lists
        // the only three names that ApplyChanges accepts back.
        if (command == Messages.Rk())
            return new JsonObject { [Messages.Ts()] = (ParseInt(stored[Messages.Rk()][Messages.tt()]) is 1 ? Messages.tt() : ParseInt(stored[Messages.Rk()][Messages.aok()]) is 1 ? Messages.ts() : Messages.sl()), [Messages.tr()] = new JsonArray(Messages.sl(), Messages.ts(), Messages.tt()) };

        if (command == Messages.QJ())
            return new JsonObject { [Messages.nx()] = (ParseInt(stored[Messages.aoK()][Messages.Ts()]) is 1) };

        if (command == Messages.rG())
        {
            var relay = stored[Messages.rG()];
            var host = NodeToString(relay[Messages.aPF()]);
            // A host equal to Messages.C() or Messages.ta() is reported as Messages.aW().
            return new JsonArray(new JsonObject { [Messages.rs()] = Messages.aPE(), [Messages.OM()] = IsTruthyValue(relay[Messages.aPe()]), [Messages.ru()] = (host == Messages.C() || host == Messages.ta() ? Messages.aW() : host), [Messages.aPf()] = NodeToString(relay[Messages.aPG()]), [Messages.TE()] = NodeToString(relay[Messages.aPg()]), [Messages.Te()] = NodeToString(relay[Messages.Te()]) });
        }

        if (command == Messages.Qc())
            return new JsonObject { [Messages.amM()] = new JsonObject { [Messages.VQ()] = IsTruthyValue(stored[Messages.aoI()][Messages.Zf()]) } };

        if (command == Messages.Qi())
            return new JsonObject { [Messages.OM()] = IsTruthyValue(stored[Messages.Qi()][Messages.OM()]), [Messages.amM()] = new JsonObject { [Messages.VQ()] = IsTruthyValue(stored[Messages.Qi()][Messages.Zf()]) } };

        if (command == Messages.Qg() || command == Messages.pv() || command == Messages.QI() || command == Messages.Qh() || command == Messages.pY() || command == Messages.QG())
        {
            var flags = ParseInt(stored[Messages.aoi()][Messages.aPH()]);
            // Splits one stored int into the bits with values 1, 2 and 4. Example: flags 5 gives
            // OM true, VT false and VS true.
            return new JsonObject { [Messages.OM()] = ((flags & 1) != 0), [Messages.amM()] = new JsonObject { [Messages.VT()] = ((flags & 2) != 0), [Messages.VS()] = ((flags & 4) != 0) } };
        }

        // Reached only for a command with no branch above.
        throw new ArgumentException(Messages.aPh());
    }

    /// <summary>
    /// Fills the four-element array from two stored fields, each used twice. ApplyChanges reads
    /// only the first two positions back.
    /// </summary>
    private static JsonObject BuildRegion(JsonObject region) => new JsonObject
    {
        [Messages.ahj()] = IsTruthyValue(region[Messages.OM()]),
        [Messages.ahJ()] = new JsonArray(ParseInt(region[Messages.kp()]), ParseInt(region[Messages.aPI()]), ParseInt(region[Messages.kp()]), ParseInt(region[Messages.aPI()])),
    };

    /// <summary>
    /// Serialising and re-parsing yields a copy with no parent, and null becomes an empty array.
    /// </summary>
    private static JsonArray CloneArray(JsonNode? node) => (JsonArray)JsonNode.Parse((node ?? new JsonArray()).ToJsonString())!;

    /// <summary>
    /// Used by ApplyChanges so that the baseline is built from copies and refers to nothing in the
    /// sections the switch then mutates.
    /// </summary>
    private static JsonObject CloneObject(JsonObject source) => (JsonObject)JsonNode.Parse(source.ToJsonString())!;

    /// <summary>
    /// Mutates stored in place and returns the paths whose serialised JSON changed, in
    /// GetFieldPaths order. An ArgumentException is thrown for an unknown command or a rejected
    /// value. A throw that comes after earlier writes in the same case leaves those writes in
    /// stored.
    /// </summary>
    public static IReadOnlyList<string> ApplyChanges(string command, JsonNode request, IDictionary<string, JsonObject> stored)
    {
        // Stripping the Messages.nq() envelope lets BuildPayload output be sent straight back. A
        // request without the envelope is used as it is.
        if (request is JsonObject { } doc && doc[Messages.nq()] is { } payloadNode)
        {
            request = payloadNode;
        }

        var paths = GetFieldPaths(command) ?? throw new ArgumentException(Messages.aPh());
        // Snapshots the serialised sections before any write; the return statement compares
        // against these snapshots.
        var originalJson = paths.ToDictionary(path => path, path => stored[path].ToJsonString());
        // The baseline is what BuildNode would output now. Only request fields that differ from it
        // are written, so echoing a whole payload with one edit writes that edit alone.
        var baseline = BuildNode(command, paths.ToDictionary(path => path, path => CloneObject(stored[path])));

        // A key missing from the request compares as null against the baseline value, so it counts
        // as changed, and the helpers then write it as 0, Messages.aW() or false.
        bool IsChanged(string key) => !JsonNode.DeepEquals(request[key], baseline[key]);

        // Each case uses a guard because the Messages values are method calls, not constants that
        // a case label could use.
        switch (command)
        {
            case var _ when command == Messages.pT():
                if (IsChanged(Messages.rS())) stored[Messages.aob()][Messages.aoL()] = NodeToString(request[Messages.rS()]);
                break;
            case var _ when command == Messages.pt() || command == Messages.px():
                var clock = stored[Messages.aoC()];
                var requestedFormat = NodeToString(request[Messages.pH()]);
                var currentFormat = NodeToString(baseline[Messages.pH()]);
                // The order index changes only when the format kind differs. A requested kind not
                // found in DateFormats stores index 2.
                if (TimeFormats.GetTimeFormatKind(requestedFormat) != TimeFormats.GetTimeFormatKind(currentFormat)) clock[Messages.aol()] = Array.IndexOf(DateFormats, TimeFormats.GetTimeFormatKind(requestedFormat)) is var index and >= 0 ? index : 2;
                if (TimeFormats.GetMeridiemSuffix(requestedFormat) != TimeFormats.GetMeridiemSuffix(currentFormat)) clock[Messages.aoM()] = (TimeFormats.GetMeridiemSuffix(requestedFormat) == Messages.WG() ? 1 : 0);
                break;
            case var _ when command == Messages.pX():
                var network = stored[Messages.pX()];
                if (IsChanged(Messages.ru())) network[Messages.rB()] = NodeToString(request[Messages.ru()]);
                if (IsChanged(Messages.rV())) network[Messages.rV()] = ParseInt(request[Messages.rV()]);
                if (IsChanged(Messages.rv())) network[Messages.aom()] = ParseInt(request[Messages.rv()]);
                break;
            case var _ when command == Messages.py():
                var sourceStore = stored[Messages.aoc()];
                var requestedSource = request[Messages.aoN()];
                var baselineSource = baseline[Messages.aoN()];
                // Each nested field is compared separately through null-conditional access. A
                // missing aoN object therefore makes every field differ, and each is written as
                // its default.
                if (IsJsonDifferent(requestedSource?[Messages.agK()], baselineSource?[Messages.agK()])) sourceStore[Messages.aoo()] = NodeToString(requestedSource?[Messages.agK()]);
                if (IsJsonDifferent(requestedSource?[Messages.UN()], baselineSource?[Messages.UN()])) sourceStore[Messages.aoP()] = NodeToString(requestedSource?[Messages.UN()]);
                if (IsJsonDifferent(requestedSource?[Messages.aop()], baselineSource?[Messages.aop()])) sourceStore[Messages.qe()] = NodeToString(requestedSource?[Messages.aop()]);
                if (IsJsonDifferent(requestedSource?[Messages.aoQ()]?[0], baselineSource?[Messages.aoQ()]?[0])) sourceStore[Messages.aoq()] = NodeToString(requestedSource?[Messages.aoQ()]?[0]);
                if (IsJsonDifferent(requestedSource?[Messages.aoQ()]?[1], baselineSource?[Messages.aoQ()]?[1])) sourceStore[Messages.aoR()] = NodeToString(requestedSource?[Messages.aoQ()]?[1]);
                if (IsJsonDifferent(requestedSource?[Messages.aon()], baselineSource?[Messages.aon()])) sourceStore[Messages.aoO()] = IsTruthyValue(requestedSource?[Messages.aon()]);
                break;
            case var _ when command == Messages.pZ():
                // Any change is rejected, and an unchanged value passes without a write.
                if (IsChanged(Messages.SB())) throw new ArgumentException(Messages.aPi());
                break;
            case var _ when command == Messages.rP():
                if (IsChanged(Messages.rV())) stored[Messages.aod()][Messages.aor()] = ParseInt(request[Messages.rV()]);
                break;
            case var _ when command == Messages.FV():
                if (IsChanged(Messages.rV())) stored[Messages.aod()][Messages.ZC()] = ParseInt(request[Messages.rV()]);
                break;
            case var _ when command == Messages.rp():
                if (IsChanged(Messages.rV())) stored[Messages.aod()][Messages.aoS()] = ParseInt(request[Messages.rV()]);
                break;

            case var _ when command == Messages.pu():
                // The request must be an array whose first element is an object, or nothing is
                // written; entries after the first are ignored.
                if (request is not JsonArray serverList || serverList.Count <= 0 || serverList[0] is not JsonObject serverEntry) break;
                if (baseline is not JsonArray baselineServers || baselineServers.Count <= 0) break;
                var payOffice = stored[Messages.pu()];
                if (IsJsonDifferent(serverEntry[Messages.OM()], baselineServers[0]?[Messages.OM()])) payOffice[Messages.OM()] = IsTruthyValue(serverEntry[Messages.OM()]);
                if (IsJsonDifferent(serverEntry[Messages.ru()], baselineServers[0]?[Messages.ru()])) payOffice[Messages.aos()] = NodeToString(serverEntry[Messages.ru()]);
                if (IsJsonDifferent(serverEntry[Messages.aoT()], baselineServers[0]?[Messages.aoT()])) payOffice[Messages.aoL()] = NodeToString(serverEntry[Messages.aoT()]);
                if (IsJsonDifferent(serverEntry[Messages.TE()], baselineServers[0]?[Messages.TE()])) payOffice[Messages.TE()] = NodeToString(serverEntry[Messages.TE()]);
                if (IsJsonDifferent(serverEntry[Messages.Te()], baselineServers[0]?[Messages.Te()])) payOffice[Messages.Te()] = NodeToString(serverEntry[Messages.Te()]);
                if (IsJsonDifferent(serverEntry[Messages.rV()], baselineServers[0]?[Messages.rV()])) payOffice[Messages.rV()] = ParseInt(serverEntry[Messages.rV()]);
                break;
            case var _ when command == Messages.pz():
                var payFile = stored[Messages.pz()];
                if (IsChanged(Messages.ru())) payFile[Messages.rB()] = NodeToString(request[Messages.ru()]);
                if (IsChanged(Messages.rV())) payFile[Messages.rV()] = ParseInt(request[Messages.rV()]);
                if (IsChanged(Messages.TE())) payFile[Messages.TE()] = NodeToString(request[Messages.TE()]);
                if (IsChanged(Messages.Te())) payFile[Messages.Te()] = NodeToString(request[Messages.Te()]);
                if (IsChanged(Messages.TG())) payFile[Messages.aot()] = NodeToString(request[Messages.TG()]);
                // Empty names and the placeholder are dropped, so ["", placeholder, "x"] becomes
                // ["x"]. More than one remaining name throws, and none at all stores
                // Messages.aW().
                if (IsChanged(Messages.pk()))
                {
                    var payNames = request[Messages.pk()] as JsonArray ?? new JsonArray();
                    var realNames = payNames.Select(NodeToString).Where(name => name.Length > 0 && name != Messages.pj()).ToArray();
                    if (realNames.Length > 1) throw new ArgumentException(Messages.aPJ());
                    payFile[Messages.ru()] = realNames.Length is 1 ? realNames[0] : Messages.aW();
                }
                break;

            case var _ when command == Messages.rR():
                // Checked before any write, so a rejection leaves this section untouched.
                if (IsChanged(Messages.pm()) && ParseInt(request[Messages.pm()]) != 0) throw new ArgumentException(Messages.aPj());
                var payDay = stored[Messages.wJ()];
                if (IsChanged(Messages.TI())) payDay[Messages.OM()] = IsTruthyValue(request[Messages.TI()]);
                if (IsChanged(Messages.TJ())) payDay[Messages.aoU()] = ParseInt(request[Messages.TJ()]);
                if (IsChanged(Messages.pM())) payDay[Messages.aou()] = ParseInt(request[Messages.pM()]);
                break;
            case var _ when command == Messages.rq():
                if (!IsChanged(Messages.TS())) break;
                var offset = ParseInt(request[Messages.TS()]);
                // The allowed range is 0 to 60 inclusive, and it is checked before the write.
                if (offset is < 0 or > 60) throw new ArgumentException(Messages.aPK());
                stored[Messages.aoE()][Messages.aoV()] = offset;
                break;
            case var _ when command == Messages.pW():
                if (!IsChanged(Messages.TR())) break;
                var staged = stored[Messages.aoe()];
                var prev = ParseInt(staged[Messages.aov()]);
                // true keeps a previous 2 and otherwise stores 1; false stores 0. Example: prev 2
                // with true stays 2, and prev 0 with true becomes 1.
                staged[Messages.aov()] = IsTruthyValue(request[Messages.TR()]) ? (prev is 2 ? 2 : 1) : 0;
                break;
            case var _ when command == Messages.rr():
                if (!IsChanged(Messages.Ts())) break;
                var modeValue = ParseInt(request[Messages.Ts()]);
                // Inverse of BuildNode's mapping: 1 stores 1, any other nonzero value such as 2
                // stores 0, and 0 is rejected.
                if (modeValue == 0) throw new ArgumentException(Messages.aPk());
                stored[Messages.aoF()][Messages.aoW()] = (modeValue == 1 ? 1 : 0);
                break;
            case var _ when command == Messages.bb():
                if (!IsChanged(Messages.Py())) break;
                if (request[Messages.Py()] is not JsonArray schedule) break;
                // At most 7 days with at most 4 entries each are allowed; a day that is not an
                // array counts as empty. The whole stored schedule is replaced by a 7 × 4 grid
                // padded with Messages.aPl(), so days left out of the request become filler.
                if (schedule.Count > 7 || schedule.Any(day => day is JsonArray { Count: > 4 })) throw new ArgumentException(Messages.aPL());
                var weekly = new JsonArray();
                for (var i = 0; i < 7; i++)
                {
                    var dayTemp = new JsonArray();
                    var dayData = i < schedule.Count && schedule[i] is JsonArray dayData2 ? dayData2 : new JsonArray();
                    for (var j = 0; j < 4; j++) dayTemp.Add(j < dayData.Count ? NodeToString(dayData[j]) : Messages.aPl());
                    weekly.Add(dayTemp);
                }
                stored[Messages.bb()][Messages.aow()] = weekly;
                break;
            case var _ when command == Messages.pw():
                // Pairs each output key with its stored section. The whole region object is
                // compared first, then each field inside it.
                foreach (var (field, storeKey) in new[] { (Messages.aoX(), Messages.aof()), (Messages.ZD(), Messages.aoG()) })
                {
                    if (!IsChanged(field)) continue;
                    var regionStore = stored[storeKey];
                    if (IsJsonDifferent(request[field]?[Messages.ahj()], baseline[field]?[Messages.ahj()])) regionStore[Messages.OM()] = IsTruthyValue(request[field]?[Messages.ahj()]);
                    // Only the first two positions are read back; with fewer than two, the stored
                    // coordinates are left unchanged.
                    if ((request[field]?[Messages.ahJ()] as JsonArray) is JsonArray corners && corners.Count >= 2)
                    {
                        regionStore[Messages.kp()] = ParseInt(corners[0]);
                        regionStore[Messages.aPI()] = ParseInt(corners[1]);
                    }
                }
                break;
            case var _ when command == Messages.Px():
                if (!IsChanged(Messages.PM())) break;
                var payVideo = stored[Messages.aog()];
                var arrayVideo = request[Messages.PM()] as JsonArray;
                var firstVideo = arrayVideo is null ? null : arrayVideo.FirstOrDefault();
                var firstVideoObj = firstVideo as JsonObject;
                var prefArr = firstVideoObj?[Messages.ahJ()] as JsonArray;
                // Enabled is written whenever PM changed, and it becomes false when no object is
                // sent. The coordinates follow only if exactly four are given.
                payVideo[Messages.OM()] = firstVideoObj is not null && IsTruthyValue(firstVideoObj[Messages.ahj()]);
                if (prefArr is null || prefArr.Count != 4) break;
                payVideo[Messages.aox()] = ParseInt(prefArr[0]);
                payVideo[Messages.aoY()] = ParseInt(prefArr[1]);
                payVideo[Messages.aoy()] = ParseInt(prefArr[2]);
                payVideo[Messages.aoZ()] = ParseInt(prefArr[3]);
                break;
            case var _ when command == Messages.QA():
                if (request is not JsonArray videosPay) break;
                var videoPay = videosPay.FirstOrDefault() as JsonObject;
                if (videoPay is null) break;
                if (baseline is not JsonArray videosUns || videosUns.Count <= 0) break;
                var payImage = stored[Messages.aoH()];
                // FromPercent maps back to 0–255; for example, 50 gives 127.5, which rounds to
                // even, 128.
                if (IsJsonDifferent(videoPay[Messages.UV()], videosUns[0]?[Messages.UV()])) payImage[Messages.UV()] = FromPercent(videoPay[Messages.UV()]);
                if (IsJsonDifferent(videoPay[Messages.Uv()], videosUns[0]?[Messages.Uv()])) payImage[Messages.Uv()] = FromPercent(videoPay[Messages.Uv()]);
                if (IsJsonDifferent(videoPay[Messages.aoz()], videosUns[0]?[Messages.aoz()])) payImage[Messages.aoz()] = FromPercent(videoPay[Messages.aoz()]);
                if (IsJsonDifferent(videoPay[Messages.aPA()], videosUns[0]?[Messages.aPA()])) payImage[Messages.aPA()] = FromPercent(videoPay[Messages.aPA()]);
                break;
            case var _ when command == Messages.Qj():
                if (!IsChanged(Messages.sI())) break;
                var payPic = stored[Messages.aoh()];
                var payPic2 = ParseInt(request[Messages.sI()]);
                // Inverse of BuildNode: 0 stores 2, 2 stores 1, and anything else stores 0.
                payPic[Messages.Xe()] = payPic2 switch
                {
                    0 => 2,
                    2 => 1,
                    _ => 0,
                };
                break;
            case var _ when command == Messages.pU():
                if (IsChanged(Messages.tM())) stored[Messages.pU()][Messages.tM()] = IsTruthyValue(request[Messages.tM()]);
                if (IsChanged(Messages.ph())) stored[Messages.pU()][Messages.ph()] = IsTruthyValue(request[Messages.ph()]);
                break;
            case var _ when command == Messages.Ri():
                if (!IsChanged(Messages.aPa())) break;
                var muteValue = NodeToString(request[Messages.aPa()]);
                var payMute = stored[Messages.Ri()];
                // Only Messages.sl() or an empty string turns the setting off; any other string
                // turns it on.
                payMute[Messages.OM()] = !(muteValue == Messages.sl() || muteValue == "");
                break;
            case var _ when command == Messages.pa():
                var payInfo = stored[Messages.pa()];
                if (IsChanged(Messages.OM())) payInfo[Messages.OM()] = IsTruthyValue(request[Messages.OM()]);
                if (request[Messages.pF()] is not JsonArray realDevices) break;
                if (baseline[Messages.pF()] is not JsonArray unsDevices) break;
                if (payInfo[Messages.pF()] is not JsonArray payDevices) break;
                // The baseline array is built from the stored one, so it has the same count and
                // unsDevices[i] stays in range. At most 18 slots, bounded also by the request
                // length, are compared one by one.
                for (var i = 0; i < Math.Min(ZoneSlotLimit, Math.Min(realDevices.Count, payDevices.Count)); i++)
                {
                    // Keeps the low 22 bits, so 0x400001 stores 1 and -1 stores 0x3fffff.
                    if (IsJsonDifferent(realDevices[i], unsDevices[i])) payDevices[i] = ParseInt(realDevices[i]) & 0x3fffff;
                }
                break;

            case var _ when command == Messages.UF() || command == Messages.Ph():
                var streamKey = GetSuffixKey(command);
                // Navigates to element 0 and then the agx object; any missing level yields null,
                // which counts as a difference against a present baseline value.
                var requestedStream = request[streamKey]?[0];
                var baselineStream = baseline[streamKey]?[0];
                var requestedEncoding = requestedStream?[Messages.agx()];
                var baselineEncoding = baselineStream?[Messages.agx()];

                var payVid = stored[Messages.aoJ()];
                // NameToIndex throws for a name outside the four known ones.
                if (IsJsonDifferent(requestedEncoding?[Messages.aPB()], baselineEncoding?[Messages.aPB()])) payVid[Messages.aPb()] = NameToIndex(NodeToString(requestedEncoding?[Messages.aPB()]));

                // Both size fields are re-read together even if only one changed. The pair must
                // map to a table code that also appears in the stored aPM list; for example,
                // (1280, 720) gives code 9, which aPM must contain.
                if (IsJsonDifferent(requestedEncoding?[Messages.PK()], baselineEncoding?[Messages.PK()]) || IsJsonDifferent(requestedEncoding?[Messages.Pl()], baselineEncoding?[Messages.Pl()]))
                {
                    var size = (ParseInt(requestedEncoding?[Messages.PK()]), ParseInt(requestedEncoding?[Messages.Pl()]));
                    var sizeCode = ResolutionTable.Where(entry => entry.Value == size).Select(entry => entry.Key).FirstOrDefault(-1);
                    if (sizeCode < 0 || !ReadInts(payVid[Messages.aPM()]).Contains(sizeCode)) throw new ArgumentException(Messages.aPm());
                    payVid[Messages.aPD()] = sizeCode;
                }

                if (IsJsonDifferent(requestedEncoding?[Messages.ba()], baselineEncoding?[Messages.ba()]))
                {
                    var rate = ParseInt(requestedEncoding?[Messages.ba()]);
                    // An empty or missing aPN list gives a maximum of 0, so every rate is then
                    // rejected.
                    var maxRate = ReadInts(payVid[Messages.aPN()]).DefaultIfEmpty(0).Max();
                    if (rate < 1 || rate > maxRate) throw new ArgumentException(Messages.aPn() + maxRate + Messages.aPO());
                    payVid[Messages.aPC()] = rate;
                }

                if (IsJsonDifferent(requestedEncoding?[Messages.agY()], baselineEncoding?[Messages.agY()]))
                {
                    var bitRate = ParseInt(requestedEncoding?[Messages.agY()]);
                    // For example, 2048 stores 256, 60 fails the multiple-of-8 test, and 32 gives
                    // 4, which is below 8. The accepted range, 64 to 8192, matches the bounds
                    // BuildStreamInfo reports.
                    if (bitRate % 8 is not 0 || bitRate / 8 is < 8 or > 1024) throw new ArgumentException(Messages.aPo());
                    payVid[Messages.aPc()] = bitRate / 8;
                }

                if (IsJsonDifferent(requestedEncoding?[Messages.agy()], baselineEncoding?[Messages.agy()])) payVid[Messages.Ts()] = NodeToString(requestedEncoding?[Messages.agy()]) == Messages.cg() ? 1 : 0;
                // true stores 3 and false stores 1, so the value-1 bit stays set either way.
                if (IsJsonDifferent(requestedStream?[Messages.uS()], baselineStream?[Messages.uS()])) payVid[Messages.aPd()] = IsTruthyValue(requestedStream?[Messages.uS()]) ? 3 : 1;
                break;
            case var _ when command == Messages.Qa():
                if (!IsChanged(Messages.OM())) break;
                stored[Messages.Qa()][Messages.OM()] = IsTruthyValue(request[Messages.OM()]);
                break;
            case var _ when command == Messages.QB():
                if (!IsJsonDifferent(request[Messages.amM()]?[Messages.VQ()], baseline[Messages.amM()]?[Messages.VQ()])) break;
                stored[Messages.aoj()][Messages.Zf()] = IsTruthyValue(request[Messages.amM()]?[Messages.VQ()]);
                break;
            case var _ when command == Messages.Rk():
                if (!IsChanged(Messages.Ts())) break;
                var modeName = NodeToString(request[Messages.Ts()]);
                // Both flags are always written, so at most one of them ends up set.
                if (!(modeName == Messages.sl() || modeName == Messages.ts() || modeName == Messages.tt())) throw new ArgumentException(Messages.aPP() + modeName);
                stored[Messages.Rk()][Messages.tt()] = (modeName == Messages.tt() ? 1 : 0);
                stored[Messages.Rk()][Messages.aok()] = (modeName == Messages.ts() ? 1 : 0);
                break;
            case var _ when command == Messages.QJ():
                if (!IsChanged(Messages.nx())) break;
                stored[Messages.aoK()][Messages.Ts()] = (IsTruthyValue(request[Messages.nx()]) ? 1 : 0);
                break;
            case var _ when command == Messages.rG():
                if (request is not JsonArray relayList || relayList.Count <= 0) break;
                if (relayList[0] is not JsonObject relayEntry) break;
                if (baseline is not JsonArray baselineRelays || baselineRelays.Count <= 0) break;
                var relayStore = stored[Messages.rG()];
                var baselineRelay = baselineRelays[0];
                var enabledChanged = IsJsonDifferent(relayEntry[Messages.OM()], baselineRelay?[Messages.OM()]);
                var hostChanged = IsJsonDifferent(relayEntry[Messages.ru()], baselineRelay?[Messages.ru()]);
                if (enabledChanged)
                {
                    // A change may only enable; a request to disable throws.
                    if (!IsTruthyValue(relayEntry[Messages.OM()])) throw new ArgumentException(Messages.aPp());
                    relayStore[Messages.aPe()] = true;
                }
                if (hostChanged) relayStore[Messages.aPF()] = NodeToString(relayEntry[Messages.ru()]);
                if (IsJsonDifferent(relayEntry[Messages.aPf()], baselineRelay?[Messages.aPf()])) relayStore[Messages.aPG()] = NodeToString(relayEntry[Messages.aPf()]);
                if (IsJsonDifferent(relayEntry[Messages.TE()], baselineRelay?[Messages.TE()])) relayStore[Messages.aPg()] = NodeToString(relayEntry[Messages.TE()]);
                if (IsJsonDifferent(relayEntry[Messages.Te()], baselineRelay?[Messages.Te()])) relayStore[Messages.Te()] = NodeToString(relayEntry[Messages.Te()]);
                // Runs after the writes. If enabled or host changed and the stored host is blank
                // after trimming, the call throws, and the writes above stay in stored.
                if ((enabledChanged || hostChanged) && IsTruthyValue(relayStore[Messages.aPe()]) && NodeToString(relayStore[Messages.aPF()]).Trim().Length == 0) throw new ArgumentException(Messages.aPQ());
                break;
            case var _ when command == Messages.Qc():
                // Qc and Qi compare the whole amM object, while QB above compares only its VQ
                // field.
                if (!IsChanged(Messages.amM())) break;
                stored[Messages.aoI()][Messages.Zf()] = IsTruthyValue(request[Messages.amM()]?[Messages.VQ()]);
                break;
            case var _ when command == Messages.Qi():
                if (IsChanged(Messages.OM())) stored[Messages.Qi()][Messages.OM()] = IsTruthyValue(request[Messages.OM()]);
                if (IsChanged(Messages.amM())) stored[Messages.Qi()][Messages.Zf()] = IsTruthyValue(request[Messages.amM()]?[Messages.VQ()]);
                break;
            case var _ when command == Messages.Qg() || command == Messages.pv() || command == Messages.QI() || command == Messages.Qh() || command == Messages.pY() || command == Messages.QG():
                var payAudio = stored[Messages.aoi()];
                var flags = ParseInt(payAudio[Messages.aPH()]);
                // Each bit is set or cleared on its own, and all other bits of the stored value
                // are kept. Example: flags 6 with OM sent as true becomes 7.
                if (IsChanged(Messages.OM())) flags = IsTruthyValue(request[Messages.OM()]) ? flags | 1 : flags & ~1;
                if (IsJsonDifferent(request[Messages.amM()]?[Messages.VT()], baseline[Messages.amM()]?[Messages.VT()])) flags = IsTruthyValue(request[Messages.amM()]?[Messages.VT()]) ? flags | 2 : flags & ~2;
                if (IsJsonDifferent(request[Messages.amM()]?[Messages.VS()], baseline[Messages.amM()]?[Messages.VS()])) flags = IsTruthyValue(request[Messages.amM()]?[Messages.VS()]) ? flags | 4 : flags & ~4;
                payAudio[Messages.aPH()] = flags;
                break;
            default:
                throw new ArgumentException(Messages.aPh());
        }

        // Compares serialised text, so a write of an identical value does not report its path.
        return paths.Where(path => stored[path].ToJsonString() != originalJson[path]).ToArray();
    }

    /// <summary>
    /// Indices outside 0–3 map to the index-0 name, so NameToIndex(IndexToName(9)) gives 0.
    /// </summary>
    public static string IndexToName(int index) => index switch
    {
        0 => Messages.aPq(),
        1 => Messages.aPR(),
        2 => Messages.aPr(),
        3 => Messages.aPS(),
        _ => Messages.aPq(),
    };

    /// <summary>
    /// Strict inverse of IndexToName over four names; any other name throws with that name appended
    /// to the message.
    /// </summary>
    public static int NameToIndex(string name) => name switch
    {
        _ when name == Messages.aPq() => 0,
        _ when name == Messages.aPR() => 1,
        _ when name == Messages.aPr() => 2,
        _ when name == Messages.aPS() => 3,
        _ => throw new ArgumentException(Messages.aPs() + name),
    };

    /// <summary>
    /// Ph selects Messages.Pi(); every other command, including UF, selects Messages.PI().
    /// </summary>
    public static string GetSuffixKey(string command) => command == Messages.Ph() ? Messages.Pi() : Messages.PI();

    /// <summary>
    /// A missing or non-array node yields no ints, and each item is coerced with ParseInt.
    /// </summary>
    private static IEnumerable<int> ReadInts(JsonNode? node) => (node as JsonArray ?? new JsonArray()).Select(item => ParseInt(item));

    /// <summary>
    /// Only the first -1 counts as the marker; without one, both arrays are empty. Before the
    /// marker, distinct positive codes found in ResolutionTable are kept in order, so 0 is dropped.
    /// The value three places after the marker, clamped to 0–32, counts the rates that start four
    /// places after it, keeping distinct values from 1 to 120. Example: [9,12,9,-1,0,0,2,30,200]
    /// gives ([9,12], [30]).
    /// </summary>
    public static (int[], int[]) SplitAtMarker(int[] values)
    {
        var marker = Array.IndexOf(values, -1);
        if (marker < 0) return ([], []);
        var sizeCodes = values.Take(marker).Where(static code => code > 0 && ResolutionTable.ContainsKey(code)).Distinct().ToArray();
        var rateCount = (marker + 3) < values.Length ? Math.Clamp(values[marker + 3], 0, 32) : 0;
        var rates = values.Skip(marker + 4).Take(rateCount).Where(static rate => rate is >= 1 and <= 120).Distinct().ToArray();
        return (sizeCodes, rates);
    }

    /// <summary>
    /// Adds one entry per stored size code found in the table. Each entry repeats the current name
    /// and the overall maximum rate. The 64 and 8192 equal 8 × 8 and 1024 × 8, the bounds
    /// ApplyChanges enforces. The Du flag is true whenever the aPd key is present and non-null.
    /// </summary>
    public static JsonObject BuildStreamInfo(IReadOnlyDictionary<string, JsonObject> stored)
    {
        var video = stored[Messages.aoJ()];
        var maxRate = ReadInts(video[Messages.aPN()]).DefaultIfEmpty(0).Max();
        var sizes = new JsonArray();
        foreach (var code in ReadInts(video[Messages.aPM()]))
        {
            if (ResolutionTable.TryGetValue(code, out var tuple)) sizes.Add(new JsonObject { [Messages.aPT()] = IndexToName(ParseInt(video[Messages.aPb()])), [Messages.aPt()] = tuple.Item1, [Messages.aPU()] = tuple.Item2, [Messages.aPu()] = maxRate });
        }
        return new()
        {
            [Messages.un()] = new JsonArray(IndexToName(ParseInt(video[Messages.aPb()]))),
            [Messages.uO()] = sizes,
            [Messages.uq()] = 64,
            [Messages.uR()] = 8192,
            [Messages.Du()] = video[Messages.aPd()] != null,
        };
    }

    /// <summary>
    /// An index past the end returns false. The shift is on a long, so C# masks bit to its low 6
    /// bits; for example, masks[0] = 5 with bit 2 gives true.
    /// </summary>
    public static bool IsBitSet(IReadOnlyList<long> masks, int bit, int index) => index < masks.Count && ((masks[index] >> bit) & 1L) == 1L;
    /// <summary>
    /// A JSON string value comes back as its raw text without quotes. Objects and arrays come back
    /// as serialised JSON, and null gives Messages.aW().
    /// </summary>
    public static string NodeToString(JsonNode? node) => node?.ToString() ?? Messages.aW();

    /// <summary>
    /// Compares the node's text against three fixed strings; null and any other text give false.
    /// </summary>
    public static bool IsTruthyValue(JsonNode? node)
    {
        var text = node?.ToString();
        return text == Messages.ck() || text == Messages.PF() || text == Messages.SE();
    }

    /// <summary>
    /// The value is clamped to 0–255 first, so 300 gives 100, 255 gives 100 and 128 gives 50.
    /// </summary>
    public static int ToPercent(JsonNode? node) => (int)Math.Round(Math.Clamp(ParseInt(node), 0, 255) * 100d / 255d);
    /// <summary>
    /// The value is clamped to 0–100, and Math.Round rounds halves to even, so 10 gives 25.5 and
    /// then 26.
    /// </summary>
    public static int FromPercent(JsonNode? node) => (int)Math.Round(Math.Clamp(ParseInt(node), 0, 100) * 255d / 100d);
    /// <summary>
    /// Tries an invariant integer parse first, then a floating-point parse rounded to even, so
    /// "2.5" gives 2 and "3.7" gives 4. Null or unparsable text, such as a boolean, gives 0.
    /// </summary>
    public static int ParseInt(JsonNode? node) => node is null ? 0 : int.TryParse(node.ToString(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var whole) ? whole : double.TryParse(node.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var fraction) ? (int)Math.Round(fraction) : 0;
}
