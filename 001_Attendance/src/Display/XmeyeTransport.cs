/*
 * Converts device configuration between the device's own JSON layout and a uniform JSON shape for
 * each method name, and turns device replies into the app's channel, camera, device, user, log and
 * storage records. Parameters maps a method name to the device config keys it uses. MakeParams,
 * reached through Request, reads those keys into the uniform shape, and ApplyParameters writes a
 * uniform object back into the same keys and reports which keys changed. The small readers at the
 * end (AsText, Bool, Value, ColorValue, IpAddress) accept either numbers or text and fall back to
 * defaults for missing nodes, so most conversions tolerate absent fields. Channels and
 * WriteEndpoint mirror each other around a remote channel that is stored 0-based and shown
 * 1-based.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using App.Devices;
using DeviceDiscovery;
using Devices;
using CameraEntry = App.Devices.ChannelInfo;

namespace Display;

/// <summary>
/// All members are static and no field is ever reassigned, so calls share no changing state and can
/// be made in any order; each conversion works only on the nodes it is given.
/// </summary>
public static class XmeyeTransport
{
    public const string VendorName = "XMEye";

    /// <summary>
    /// Returns the device config keys a method works on, in the order that Arg(i) indexes them in
    /// MakeParams and ApplyParameters; one method uses three keys, every other method one. Two arms
    /// each accept two method names. Any name not listed gives null, and both callers apply '!' to
    /// the result, so only listed names can be passed to them.
    /// </summary>
    public static string[]? Parameters(string? method) => method switch
    {
        var name when name == Resources.Messages.pT() => new[] { Resources.Messages.aRP() },
        var name when name == Resources.Messages.pt() => new[] { Resources.Messages.aRp() },
        var name when name == Resources.Messages.pW() => new[] { Resources.Messages.aRP() },
        var name when name == Resources.Messages.rP() => new[] { Resources.Messages.aRq() },
        var name when name == Resources.Messages.rp() => new[] { Resources.Messages.aRS() },
        var name when name == Resources.Messages.pu() => new[] { Resources.Messages.aRt() },
        var name when name == Resources.Messages.pv() => new[] { Resources.Messages.aRx() },
        var name when name == Resources.Messages.pw() => new[] { Resources.Messages.aRu() },
        var name when name == Resources.Messages.pX() => new[] { Resources.Messages.aRQ() },
        var name when name == Resources.Messages.py() => new[] { Resources.Messages.aRq(), Resources.Messages.aRR(), Resources.Messages.aRr() },
        var name when name == Resources.Messages.pz() => new[] { Resources.Messages.aRT() },
        var name when name == Resources.Messages.pY() => new[] { Resources.Messages.aRZ() },
        var name when name == Resources.Messages.pZ() || name == Resources.Messages.FV() => new[] { Resources.Messages.aRq() },
        var name when name == Resources.Messages.Px() => new[] { Resources.Messages.aRu() },
        var name when name == Resources.Messages.QA() => new[] { Resources.Messages.aRV() },
        var name when name == Resources.Messages.pU() => new[] { Resources.Messages.aRv() },
        var name when name == Resources.Messages.pa() => new[] { Resources.Messages.aRW() },
        var name when name == Resources.Messages.Qa() => new[] { Resources.Messages.aRw() },
        var name when name == Resources.Messages.Qi() => new[] { Resources.Messages.aRX() },
        var name when name == Resources.Messages.Qg() => new[] { Resources.Messages.aRy() },
        var name when name == Resources.Messages.QI() => new[] { Resources.Messages.aRY() },
        var name when name == Resources.Messages.QG() => new[] { Resources.Messages.aRz() },
        var name when name == Resources.Messages.rR() || name == Resources.Messages.rq() => new[] { Resources.Messages.aRs() },
        var name when name == Resources.Messages.bb() => new[] { Resources.Messages.aRU() },
        var name when name == Resources.Messages.Qj() => new[] { Resources.Messages.aRv() },
        var name when name == Resources.Messages.Qc() => new[] { Resources.Messages.aRW() },
        var name when name == Resources.Messages.rr() => new[] { Resources.Messages.aRU() },
        _ => null,
    };

    /// <summary>
    /// Replaces every occurrence of the placeholder with value minus one in invariant digits,
    /// turning a 1-based number into a 0-based index: value 3 writes "2", and value 0 writes "-1".
    /// ApplyParameters looks for the same placeholder to tell whether a key is per-index.
    /// </summary>
    public static string WithParameter(string template, int value) =>
        template.Replace(
            Resources.Messages.arA(),
            (value - 1).ToString(CultureInfo.InvariantCulture),
            StringComparison.Ordinal);

    /// <summary>
    /// Wraps the uniform shape under one fixed key; ApplyParameters strips that same key when it is
    /// given such an envelope, so this output can be passed straight back to it.
    /// </summary>
    public static JsonNode Request(string method, IReadOnlyDictionary<string, JsonNode> parameters) =>
        new JsonObject
        {
            [Resources.Messages.nq()] = MakeParams(method, parameters),
        };

    /// <summary>
    /// Dispatches on the method name through a chain of equality tests, builds a new uniform node
    /// from the device values in p, and throws ArgumentException when no branch matches. Each
    /// branch mirrors the matching branch of ApplyParameters, which writes the same fields back.
    /// Renaming a field or changing a conversion here needs the opposite change there, or round
    /// trips stop matching.
    /// </summary>
    private static JsonNode MakeParams(string method, IReadOnlyDictionary<string, JsonNode> p)
    {
        // Looks up the index-th key listed by Parameters for this method through the dictionary
        // indexer, so each key a branch uses must be present in p.
        JsonNode Arg(int index = 0) => p[Parameters(method)![index]];

        if (method == Resources.Messages.pT())
        {
            return new JsonObject
            {
                [Resources.Messages.rS()] = AsText(Arg()[Resources.Messages.rS()]),
            };
        }
        if (method == Resources.Messages.pt())
        {
            // Maps the device's format text to one of three kinds; any text that matches neither
            // of the first two falls to the third. ApplyParameters maps back through
            // TimeFormats.GetTimeFormatKind.
            var kind = AsText(Arg()[Resources.Messages.ara()]) switch
            {
                var value when value == Resources.Messages.arB() => Resources.Messages.aPv(),
                var value when value == Resources.Messages.arb() => Resources.Messages.aPV(),
                _ => Resources.Messages.aPW()
            };
            // The suffix argument is one of two choices, picked by whether the device's hour field
            // equals one specific text; ApplyParameters recovers it with
            // TimeFormats.GetMeridiemSuffix.
            return new JsonObject
            {
                [Resources.Messages.pH()] = TimeFormats.BuildTimeFormat(kind, AsText(Arg()[Resources.Messages.pH()]) == Resources.Messages.arC() ? Resources.Messages.WG() : Resources.Messages.Wf()),
            };
        }
        if (method == Resources.Messages.rP())
        {
            return new JsonObject
            {
                [Resources.Messages.rV()] = AsInt(Arg()[Resources.Messages.YW()]),
            };
        }
        if (method == Resources.Messages.rp())
        {
            // The number comes from a nested object and the flag from the top level;
            // ApplyParameters writes each back at the same depth.
            return new JsonObject
            {
                [Resources.Messages.rV()] = AsInt(Arg()[Resources.Messages.rB()]?[Resources.Messages.rV()]),
                [Resources.Messages.OM()] = Bool(Arg()[Resources.Messages.arF()]),
            };
        }
        if (method == Resources.Messages.pu())
        {
            // A non-array argument gives an empty array instead of failing.
            var rows = Arg() as JsonArray ?? [];
            // Each device row becomes one object; a null row still yields an object of fallback
            // values, because every read goes through ?. and the AsText and Bool defaults.
            return new JsonArray(rows.Select(static row => (JsonNode?)new JsonObject
            {
                [Resources.Messages.rs()] = AsText(row?[Resources.Messages.aWE()]),
                [Resources.Messages.OM()] = Bool(row?[Resources.Messages.OM()]),
                [Resources.Messages.ru()] = AsText(row?[Resources.Messages.rB()]?[Resources.Messages.rs()]),
                [Resources.Messages.aoT()] = AsText(row?[Resources.Messages.aoT()]),
                [Resources.Messages.TE()] = AsText(row?[Resources.Messages.rB()]?[Resources.Messages.TE()]),
                [Resources.Messages.Te()] = AsText(row?[Resources.Messages.rB()]?[Resources.Messages.Te()]),
            }).ToArray());
        }
        if (method == Resources.Messages.pU())
        {
            // ColorValue lets these fields arrive either as prefixed hex text or as plain numbers;
            // any nonzero value counts as on.
            return new JsonObject
            {
                [Resources.Messages.tM()] = ColorValue(Arg()[Resources.Messages.arL()]) != 0,
                [Resources.Messages.ph()] = ColorValue(Arg()[Resources.Messages.arl()]) != 0,
            };
        }
        if (method == Resources.Messages.pW())
        {
            // True only when the device text equals the same string used as the key;
            // ApplyParameters writes that string for true and a different fixed text for false.
            return new JsonObject
            {
                [Resources.Messages.TR()] = AsText(Arg()[Resources.Messages.TR()]) == Resources.Messages.TR(),
            };
        }
        if (method == Resources.Messages.pX())
        {
            // A missing, zero or negative device port is reported as 123. ApplyParameters skips
            // writing 123 back while the device still holds 0, so an unedited round trip leaves
            // the device port at 0.
            var port = AsInt(Arg()[Resources.Messages.rB()]?[Resources.Messages.rV()]);
            return new JsonObject
            {
                [Resources.Messages.OM()] = Bool(Arg()[Resources.Messages.OM()]),
                [Resources.Messages.ru()] = AsText(Arg()[Resources.Messages.rB()]?[Resources.Messages.rs()]),
                [Resources.Messages.rV()] = port > 0 ? port : 123,
                [Resources.Messages.rv()] = AsInt(Arg()[Resources.Messages.rv()]),
            };
        }
        if (method == Resources.Messages.pw())
        {
            // Both handlers go through EventHandler, which repeats the device's first two area
            // numbers to fill four slots.
            return new JsonObject
            {
                [Resources.Messages.aoX()] = EventHandler(Arg()[Resources.Messages.arj()]),
                [Resources.Messages.ZD()] = EventHandler(Arg()[Resources.Messages.arK()]),
            };
        }
        if (method == Resources.Messages.py())
        {
            // Arg(0) and Arg(1) hold addresses as numbers or prefixed hex, which IpAddress turns
            // into dotted text.
            var network = Arg(0);
            var dns = Arg(1);
            // Arg(2) is searched for the first element whose name field equals the text that is
            // also used as this branch's key. Only that element's flag is read, and a missing
            // element reads as off.
            var entry = (Arg(2) as JsonArray)?.FirstOrDefault(static node => AsText(node?[Resources.Messages.aWd()]) == Resources.Messages.aoN());
            return new JsonObject
            {
                [Resources.Messages.rx()] = Resources.Messages.aoN(),
                [Resources.Messages.aoN()] = new JsonObject
                {
                    [Resources.Messages.aon()] = Bool(entry?[Resources.Messages.OM()]),
                    [Resources.Messages.agK()] = IpAddress(network[Resources.Messages.arc()]),
                    [Resources.Messages.UN()] = IpAddress(network[Resources.Messages.arD()]),
                    [Resources.Messages.aop()] = IpAddress(network[Resources.Messages.ard()]),
                    [Resources.Messages.aoQ()] = new JsonArray(IpAddress(dns[Resources.Messages.ru()]), IpAddress(dns[Resources.Messages.arE()])),
                },
            };
        }
        if (method == Resources.Messages.Px())
        {
            // A non-array region list gives an empty result.
            var regions = Arg()[Resources.Messages.PM()] as JsonArray ?? [];
            var count = AsInt(Arg()[Resources.Messages.ark()]);
            return new JsonObject
            {
                [Resources.Messages.PM()] = new JsonArray(regions.Select((region, index) =>
                {
                    // A region is on only if its index is below the device's count and either of
                    // its two flags is set. With count 2, region index 2 is reported off even when
                    // its flags are set.
                    var enabled = index < count && (Bool(region?[Resources.Messages.ahj()]) || Bool(region?[Resources.Messages.ahK()]));
                    // Area numbers that are absent read as 0 through ElementAtOrDefault and AsInt,
                    // so the uniform area always has exactly four numbers.
                    var area = region?[Resources.Messages.arR()] as JsonArray ?? [];
                    return (JsonNode?)new JsonObject
                    {
                        [Resources.Messages.ahJ()] = new JsonArray(AsInt(area.ElementAtOrDefault(0)), AsInt(area.ElementAtOrDefault(1)), AsInt(area.ElementAtOrDefault(2)), AsInt(area.ElementAtOrDefault(3))),
                        [Resources.Messages.ahj()] = enabled,
                        [Resources.Messages.ahK()] = enabled,
                    };
                }).ToArray()),
            };
        }
        if (method == Resources.Messages.pZ())
        {
            return new JsonObject
            {
                [Resources.Messages.SB()] = AsInt(Arg()[Resources.Messages.SB()]),
                [Resources.Messages.SC()] = AsInt(Arg()[Resources.Messages.SC()]),
            };
        }
        if (method == Resources.Messages.FV())
        {
            return new JsonObject
            {
                [Resources.Messages.rV()] = AsInt(Arg()[Resources.Messages.are()]),
            };
        }
        if (method == Resources.Messages.pz())
        {
            // Connection fields come from the nested encoder object and the rest from the top
            // level. The name list drops empty entries and the padding value that ApplyParameters
            // writes into unused slots.
            var encoder = Arg()[Resources.Messages.arg()];
            return new JsonObject
            {
                [Resources.Messages.OM()] = Bool(Arg()[Resources.Messages.OM()]),
                [Resources.Messages.ru()] = AsText(encoder?[Resources.Messages.rs()]),
                [Resources.Messages.rV()] = AsInt(encoder?[Resources.Messages.rV()]),
                [Resources.Messages.TE()] = AsText(encoder?[Resources.Messages.TE()]),
                [Resources.Messages.Te()] = AsText(encoder?[Resources.Messages.Te()]),
                [Resources.Messages.TF()] = AsText(Arg()[Resources.Messages.arH()]),
                [Resources.Messages.pk()] = new JsonArray(CameraName(Arg()).Select(static name => (JsonNode?)name).ToArray()),
                [Resources.Messages.TG()] = AsText(Arg()[Resources.Messages.TG()]),
                [Resources.Messages.pI()] = Bool(Arg()[Resources.Messages.arh()]),
            };
        }
        if (method == Resources.Messages.QA())
        {
            var rows = Arg() as JsonArray ?? [];
            return new JsonArray(rows.Select(static row =>
            {
                // The four geometry numbers come from a nested object and default to 0.
                // ApplyParameters writes back only these four numbers, not the flag-based text
                // built below.
                var area = row?[Resources.Messages.arr()];
                return (JsonNode?)new JsonObject
                {
                    // The text is one of two prefixes, chosen by the flag, followed by a fixed
                    // suffix.
                    [Resources.Messages.Py()] = (Bool(row?[Resources.Messages.OM()]) ? Resources.Messages.SE() : Resources.Messages.C()) + Resources.Messages.aWe(),
                    [Resources.Messages.UV()] = AsInt(area?[Resources.Messages.UV()]),
                    [Resources.Messages.Uv()] = AsInt(area?[Resources.Messages.Uv()]),
                    [Resources.Messages.aoz()] = AsInt(area?[Resources.Messages.aoz()]),
                    [Resources.Messages.aPA()] = AsInt(area?[Resources.Messages.aPA()]),
                };
            }).ToArray());
        }
        if (method == Resources.Messages.rR())
        {
            // One special stream text means off: the flag becomes false and the stream index 7.
            // Any other text maps through Stream(string) to its position in StreamNames, and
            // unknown texts give 0. The last field is always 0, and ApplyParameters rejects a
            // nonzero value there.
            var stream = AsText(Arg()[Resources.Messages.TJ()]);
            return new JsonObject
            {
                [Resources.Messages.TI()] = stream != Resources.Messages.arf(),
                [Resources.Messages.TJ()] = stream == Resources.Messages.arf() ? 7 : Stream(stream),
                [Resources.Messages.pM()] = AsInt(Arg()[Resources.Messages.pM()]),
                [Resources.Messages.pm()] = 0,
            };
        }
        if (method == Resources.Messages.rr())
        {
            // Two named modes map to 1 and 2; any other text, including a missing one, gives 0.
            // ApplyParameters maps back with the opposite switch.
            var mode = AsText(Arg()[Resources.Messages.zg()]);
            return new JsonObject
            {
                [Resources.Messages.Ts()] = mode == Resources.Messages.ari() ? 1 : mode == Resources.Messages.arJ() ? 2 : 0,
            };
        }
        if (method == Resources.Messages.rq())
        {
            return new JsonObject
            {
                [Resources.Messages.TS()] = AsInt(Arg()[Resources.Messages.arG()]),
            };
        }
        if (method == Resources.Messages.Qc())
        {
            return new JsonObject
            {
                [Resources.Messages.amM()] = PreserveHandler(Arg()[Resources.Messages.amM()]),
            };
        }
        if (method == Resources.Messages.bb())
        {
            var config = Arg();
            // Rows of cell texts and a parallel table of mask values are read from the same config
            // node; a missing part reads as empty.
            var rows = config[Resources.Messages.Py()] as JsonArray ?? [];
            var masks = config[Resources.Messages.aoP()] as JsonArray ?? [];
            var result = new JsonArray();
            for (var i = 0; i < rows.Count; i++)
            {
                var line = new JsonArray();
                var cells = rows[i] as JsonArray ?? [];
                for (var j = 0; j < cells.Count; j++)
                {
                    // Each cell is split at its first space into a leading token and the rest.
                    var parts = AsText(cells[j]).Split(' ', 2);
                    // A level is taken only when the token equals one of the texts Bool accepts as
                    // true. It is then the low three bits of the mask at the same row and column,
                    // so a mask value of 13 gives 13 & 7 = 5. A missing mask row or column reads
                    // as 0.
                    var level = parts[0] != Resources.Messages.SE()
                        ? 0L
                        : ColorValue(masks.ElementAtOrDefault(i)?.AsArray().ElementAtOrDefault(j)) & 7L;
                    // The output cell is the level, a fixed separator, then the rest of the text,
                    // or a fallback text when the cell had no space.
                    line.Add($"{level}{Resources.Messages.BD()}{(parts.Length > 1 ? parts[1] : Resources.Messages.arI())}");
                }
                result.Add(line);
            }
            return new JsonObject
            {
                [Resources.Messages.Py()] = result,
                [Resources.Messages.Tm()] = AsInt(config[Resources.Messages.Tm()]),
            };
        }
        if (method == Resources.Messages.Qj())
        {
            // Device level 1 maps to 0, level 2 to 2 and anything else to 1. ApplyParameters
            // applies the reverse (0→1, 2→2, anything else→0), so all three uniform values
            // round-trip.
            var level = ColorValue(Arg()[Resources.Messages.sI()]);
            return new JsonObject
            {
                [Resources.Messages.sI()] = level == 1 ? 0 : level == 2 ? 2 : 1,
            };
        }
        if (method == Resources.Messages.pa())
        {
            // Only the first 18 entries are reported, each cut to its low 22 bits (4194303 is
            // 2^22−1). ApplyParameters keeps the device's upper bits when it writes these back.
            var entries = Arg()[Resources.Messages.pF()] as JsonArray ?? [];
            return new JsonObject
            {
                [Resources.Messages.OM()] = Bool(Arg()[Resources.Messages.OM()]),
                [Resources.Messages.SD()] = AsInt(Arg()[Resources.Messages.SD()]),
                [Resources.Messages.pF()] = new JsonArray(entries.Take(18).Select(static entry => (JsonNode?)(ColorValue(entry) & 4194303L)).ToArray()),
            };
        }
        if (method == Resources.Messages.Qa())
        {
            return new JsonObject
            {
                [Resources.Messages.OM()] = Bool(Arg()[Resources.Messages.OM()]),
                [Resources.Messages.SD()] = AsInt(Arg()[Resources.Messages.SD()]),
                [Resources.Messages.amM()] = PreserveHandler(Arg()[Resources.Messages.amM()]),
            };
        }
        if (method == Resources.Messages.Qg())
        {
            return new JsonObject
            {
                [Resources.Messages.OM()] = Bool(Arg()[Resources.Messages.OM()]),
                [Resources.Messages.SW()] = AsInt(Arg()[Resources.Messages.SW()]),
                [Resources.Messages.amM()] = PreserveHandler(Arg()[Resources.Messages.amM()]),
            };
        }
        // These five methods share one shape: a flag plus a handler, whose fields PreserveHandler
        // copies under uniform names.
        if (method == Resources.Messages.pv() || method == Resources.Messages.pY() || method == Resources.Messages.QG()
            || method == Resources.Messages.Qi() || method == Resources.Messages.QI())
        {
            return new JsonObject
            {
                [Resources.Messages.OM()] = Bool(Arg()[Resources.Messages.OM()]),
                [Resources.Messages.amM()] = PreserveHandler(Arg()[Resources.Messages.amM()]),
            };
        }

        // Reached for any method name that matches none of the branches above.
        throw new ArgumentException(Resources.Messages.arM());
    }

    /// <summary>
    /// Writes the uniform values in original into the device nodes held in target, changing them in
    /// place, and returns the target keys whose serialized JSON differs from a snapshot taken
    /// before any write. The three int arguments are used only by the motion-handler branches:
    /// chlMask picks a single channel bit, and motionMask and maskType give the bit widths of the
    /// default masks. Several branches throw ArgumentException on bad input after earlier fields of
    /// target have already been written.
    /// </summary>
    public static IReadOnlyList<string> ApplyParameters(
        string method,
        JsonNode? original,
        IDictionary<string, JsonNode> target,
        int chlMask,
        int motionMask,
        int maskType)
    {
        // Accepts either Request's envelope or the bare inner node.
        if (original is JsonObject envelope && envelope[Resources.Messages.nq()] is { } inner)
        {
            original = inner;
        }

        // Snapshot of each key's serialized JSON; comparing against it afterwards reports only
        // real changes, so writing an identical value does not list the key.
        var keys = target.ToDictionary(static item => item.Key, static item => item.Value.ToJsonString());
        // A placeholder in the first key means the config is per-index (see WithParameter). Only
        // then do the Qc branch and the five-method branch pass chlMask on; otherwise they pass 0.
        var changedOnly = Parameters(method)![0].Contains(Resources.Messages.arA(), StringComparison.Ordinal);
        JsonNode Arg(int index = 0) => target[Parameters(method)![index]];

        if (method == Resources.Messages.pT())
        {
            // Set deep-clones the node taken from original, which already has a parent.
            Set(Arg(), Resources.Messages.rS(), original[Resources.Messages.rS()]);
        }
        else if (method == Resources.Messages.pt())
        {
            // Both the format kind and the hour text are derived from this single protocol string,
            // reversing the two-part build in MakeParams.
            var protocol = AsText(original[Resources.Messages.pH()]);
            Set(Arg(), Resources.Messages.ara(), TimeFormats.GetTimeFormatKind(protocol) switch
            {
                var value when value == Resources.Messages.aPv() => Resources.Messages.arB(),
                var value when value == Resources.Messages.aPV() => Resources.Messages.arb(),
                _ => Resources.Messages.arN()
            });
            Set(Arg(), Resources.Messages.pH(), TimeFormats.GetMeridiemSuffix(protocol) == Resources.Messages.WG() ? Resources.Messages.arC() : Resources.Messages.arn());
        }
        else if (method == Resources.Messages.rP())
        {
            Set(Arg(), Resources.Messages.YW(), AsInt(original[Resources.Messages.rV()]));
        }
        else if (method == Resources.Messages.rp())
        {
            // Writes the number into the nested object and the flag at the top level, where
            // MakeParams read them.
            Set(Arg()[Resources.Messages.rB()], Resources.Messages.rV(), AsInt(original[Resources.Messages.rV()]));
            Set(Arg(), Resources.Messages.arF(), Bool(original[Resources.Messages.OM()]));
        }
        else if (method == Resources.Messages.pu())
        {
            if (Arg() is JsonArray targetRows && original is JsonArray sourceRows)
            {
                // Rows are paired by position up to the shorter list; extra target rows stay as
                // they are and extra source rows are ignored. The first field MakeParams reports
                // for a row is not written back.
                for (var i = 0; i < Math.Min(targetRows.Count, sourceRows.Count); i++)
                {
                    Set(targetRows[i], Resources.Messages.OM(), Bool(sourceRows[i]?[Resources.Messages.OM()]));
                    Set(targetRows[i], Resources.Messages.aoT(), AsText(sourceRows[i]?[Resources.Messages.aoT()]));
                    Set(targetRows[i]?[Resources.Messages.rB()], Resources.Messages.rs(), AsText(sourceRows[i]?[Resources.Messages.ru()]));
                    Set(targetRows[i]?[Resources.Messages.rB()], Resources.Messages.TE(), AsText(sourceRows[i]?[Resources.Messages.TE()]));
                    Set(targetRows[i]?[Resources.Messages.rB()], Resources.Messages.Te(), AsText(sourceRows[i]?[Resources.Messages.Te()]));
                }
            }
        }
        else if (method == Resources.Messages.pU())
        {
            // Each boolean is written back as one of two fixed texts.
            Set(Arg(), Resources.Messages.arL(), Bool(original[Resources.Messages.tM()]) ? Resources.Messages.ars() : Resources.Messages.arS());
            Set(Arg(), Resources.Messages.arl(), Bool(original[Resources.Messages.ph()]) ? Resources.Messages.ars() : Resources.Messages.arS());
        }
        else if (method == Resources.Messages.pW())
        {
            Set(Arg(), Resources.Messages.TR(), Bool(original[Resources.Messages.TR()]) ? Resources.Messages.TR() : Resources.Messages.arm());
        }
        else if (method == Resources.Messages.pX())
        {
            Set(Arg(), Resources.Messages.OM(), Bool(original[Resources.Messages.OM()]));
            Set(Arg()[Resources.Messages.rB()], Resources.Messages.rs(), AsText(original[Resources.Messages.ru()]));
            // Writes the port unless original holds 123 while the device holds 0. For example, the
            // pair (123, 0) is skipped, (123, 5) writes 123, and (80, 0) writes 80.
            if (AsInt(original[Resources.Messages.rV()]) != 123 || AsInt(Arg()[Resources.Messages.rB()]?[Resources.Messages.rV()]) != 0) Set(Arg()[Resources.Messages.rB()], Resources.Messages.rV(), AsInt(original[Resources.Messages.rV()]));
            Set(Arg(), Resources.Messages.rv(), AsInt(original[Resources.Messages.rv()]));
        }
        else if (method == Resources.Messages.pw())
        {
            // Both handler fields are handled the same way. Only the two flags and the first two
            // area numbers are written, and the area only when the device area has at least two
            // entries; the device's other area values are left as they are.
            foreach (var (source, field) in new[] { (Resources.Messages.aoX(), Resources.Messages.arj()), (Resources.Messages.ZD(), Resources.Messages.arK()) })
            {
                var node = Arg()[field];
                var enabled = Bool(original[source]?[Resources.Messages.ahj()]);
                Set(node, Resources.Messages.ahj(), enabled);
                Set(node, Resources.Messages.ahK(), enabled);
                if (node?[Resources.Messages.arR()] is JsonArray area && area.Count >= 2)
                {
                    area[0] = AsInt(original[source]?[Resources.Messages.ahJ()]?[0]);
                    area[1] = AsInt(original[source]?[Resources.Messages.ahJ()]?[1]);
                }
            }
        }
        else if (method == Resources.Messages.py())
        {
            var envelopeChannel = original[Resources.Messages.aoN()];
            // IpHex throws ArgumentException for anything that is not a four-part IPv4 address, so
            // one bad address stops the call after the earlier addresses in this branch were
            // written.
            Set(Arg(0), Resources.Messages.arc(), IpHex(AsText(envelopeChannel?[Resources.Messages.agK()])));
            Set(Arg(0), Resources.Messages.arD(), IpHex(AsText(envelopeChannel?[Resources.Messages.UN()])));
            Set(Arg(0), Resources.Messages.ard(), IpHex(AsText(envelopeChannel?[Resources.Messages.aop()])));
            Set(Arg(1), Resources.Messages.ru(), IpHex(AsText(envelopeChannel?[Resources.Messages.aoQ()]?[0])));
            Set(Arg(1), Resources.Messages.arE(), IpHex(AsText(envelopeChannel?[Resources.Messages.aoQ()]?[1])));
            // Same element lookup as MakeParams. Set ignores a null entry, so a missing element
            // leaves its flag unwritten.
            var entry = (Arg(2) as JsonArray)?.FirstOrDefault(static node => AsText(node?[Resources.Messages.aWd()]) == Resources.Messages.aoN());
            Set(entry, Resources.Messages.OM(), Bool(envelopeChannel?[Resources.Messages.aon()]));
        }
        else if (method == Resources.Messages.Px())
        {
            var regions = Arg()[Resources.Messages.PM()] as JsonArray ?? [];
            var sourceRegions = original[Resources.Messages.PM()] as JsonArray ?? [];
            // Ends as one past the last region that is on, which MakeParams uses as its cutoff.
            // Flags [true, false, true, false] give count 3.
            var count = 0;
            for (var i = 0; i < Math.Min(regions.Count, sourceRegions.Count); i++)
            {
                var enabled = Bool(sourceRegions[i]?[Resources.Messages.ahj()]);
                if (enabled) count = i + 1;
                Set(regions[i], Resources.Messages.ahj(), enabled);
                Set(regions[i], Resources.Messages.ahK(), enabled);
                // Area numbers are copied only when both sides hold exactly four numbers; any
                // other length leaves the device area unchanged.
                if (regions[i]?[Resources.Messages.arR()] is JsonArray area
                    && sourceRegions[i]?[Resources.Messages.ahJ()] is JsonArray sourceArea
                    && area.Count == 4 && sourceArea.Count == 4)
                {
                    for (var k = 0; k < 4; k++) area[k] = AsInt(sourceArea[k]);
                }
            }
            Set(Arg(), Resources.Messages.ark(), count);
        }
        else if (method == Resources.Messages.pZ())
        {
            Set(Arg(), Resources.Messages.SB(), AsInt(original[Resources.Messages.SB()]));
            Set(Arg(), Resources.Messages.SC(), AsInt(original[Resources.Messages.SC()]));
        }
        else if (method == Resources.Messages.FV())
        {
            Set(Arg(), Resources.Messages.are(), AsInt(original[Resources.Messages.rV()]));
        }
        else if (method == Resources.Messages.pz())
        {
            // The port is written both into the nested encoder and at the top level.
            var encoder = Arg()[Resources.Messages.arg()];
            Set(Arg(), Resources.Messages.OM(), Bool(original[Resources.Messages.OM()]));
            Set(encoder, Resources.Messages.rs(), AsText(original[Resources.Messages.ru()]));
            Set(encoder, Resources.Messages.rV(), AsInt(original[Resources.Messages.rV()]));
            Set(Arg(), Resources.Messages.rV(), AsInt(original[Resources.Messages.rV()]));
            Set(encoder, Resources.Messages.TE(), AsText(original[Resources.Messages.TE()]));
            Set(encoder, Resources.Messages.Te(), AsText(original[Resources.Messages.Te()]));
            Set(Arg(), Resources.Messages.arH(), AsText(original[Resources.Messages.TF()]));
            Set(Arg(), Resources.Messages.TG(), AsText(original[Resources.Messages.TG()]));
            Set(Arg(), Resources.Messages.arh(), Bool(original[Resources.Messages.pI()]));
            // Names fill the fixed-size slot array in order, and the remaining slots get the
            // padding value that CameraName filters out. Four slots and two names give [a, b, pad,
            // pad]. More names than slots throws ArgumentException after the fields above were
            // already written.
            if (Arg()[Resources.Messages.aro()] is JsonArray order)
            {
                var newOrder = ((original[Resources.Messages.pk()] as JsonArray) ?? []).Select(AsText).Where(static v => v.Length > 0).ToArray();
                if (newOrder.Length > order.Count) throw new ArgumentException($"{Resources.Messages.ux()}{order.Count}{Resources.Messages.arP()}");
                for (var i = 0; i < order.Count; i++) order[i] = i < newOrder.Length ? newOrder[i] : Resources.Messages.pj();
            }
        }
        else if (method == Resources.Messages.QA())
        {
            if (Arg() is JsonArray targetRows && original is JsonArray sourceRows)
            {
                for (var i = 0; i < Math.Min(targetRows.Count, sourceRows.Count); i++)
                {
                    // Only the four geometry numbers of each row are copied; the flag-based text
                    // built by MakeParams is not read back.
                    foreach (var field in new[] { Resources.Messages.UV(), Resources.Messages.Uv(), Resources.Messages.aoz(), Resources.Messages.aPA() })
                    {
                        Set(targetRows[i]?[Resources.Messages.arr()], field, AsInt(sourceRows[i]?[field]));
                    }
                }
            }
        }
        else if (method == Resources.Messages.rR())
        {
            // A nonzero value in the field that MakeParams always sets to 0 is rejected before any
            // write in this branch.
            if (AsInt(original[Resources.Messages.pm()]) != 0) throw new ArgumentException(Resources.Messages.aPj());
            var stream = AsInt(original[Resources.Messages.TJ()]);
            // A flag that is off, or a negative stream, writes the off text; 7 writes the special
            // name; any other value goes through Stream(int), which clamps to 0..6, so 9 writes
            // StreamNames[6].
            Set(Arg(), Resources.Messages.TJ(), !Bool(original[Resources.Messages.TI()]) || stream < 0 ? Resources.Messages.arf() : stream == 7 ? Resources.Messages.arO() : Stream(stream));
            Set(Arg(), Resources.Messages.pM(), AsInt(original[Resources.Messages.pM()]));
        }
        else if (method == Resources.Messages.rr())
        {
            Set(Arg(), Resources.Messages.zg(), AsInt(original[Resources.Messages.Ts()]) switch
            {
                1 => Resources.Messages.ari(),
                2 => Resources.Messages.arJ(),
                _ => Resources.Messages.arq()
            });
        }
        else if (method == Resources.Messages.rq())
        {
            Set(Arg(), Resources.Messages.arG(), AsInt(original[Resources.Messages.TS()]));
        }
        else if (method == Resources.Messages.Qc())
        {
            // When the config is not per-index, chlMask is replaced by 0, which makes the default
            // channel mask cover the full width.
            ApplyMotionMasks(original[Resources.Messages.amM()], Arg()[Resources.Messages.amM()], changedOnly ? chlMask : 0, motionMask, maskType);
        }
        else if (method == Resources.Messages.bb())
        {
            var config = Arg();
            var rows = config[Resources.Messages.Py()] as JsonArray ?? [];
            var masks = config[Resources.Messages.aoP()] as JsonArray ?? [];
            var sourceRows = original[Resources.Messages.Py()] as JsonArray ?? [];
            for (var i = 0; i < Math.Min(rows.Count, sourceRows.Count); i++)
            {
                if (rows[i] is not JsonArray row || sourceRows[i] is not JsonArray sourceRow) continue;
                // A source row longer than its device row throws; a shorter one is padded with a
                // fallback cell text.
                if (sourceRow.Count > row.Count) throw new ArgumentException($"{Resources.Messages.ux()}{row.Count}{Resources.Messages.aIt()}");
                for (var j = 0; j < row.Count; j++)
                {
                    // Source cells that are missing use a fallback text before splitting, so every
                    // device cell in the row is rewritten.
                    var parts = (j < sourceRow.Count ? AsText(sourceRow[j]) : Resources.Messages.amn()).Split(' ', 2);
                    // A leading token that is not a number reads as level 0.
                    var level = int.TryParse(parts[0], out var parsed) ? parsed : 0;
                    var rest = parts.Length > 1 ? parts[1] : Resources.Messages.arI();
                    // The device cell keeps only 1 or 0 for whether the level is nonzero. The
                    // level itself goes into the mask at the same position: a source cell with
                    // level 5 writes 1, the separator and the rest, and stores 5 in the mask.
                    row[j] = $"{(level != 0 ? 1 : 0)}{Resources.Messages.BD()}{rest}";
                    // A zero level, or no mask at that position, leaves the mask value as it was.
                    if (level != 0 && masks.ElementAtOrDefault(i) is JsonArray mask && j < mask.Count)
                    {
                        mask[j] = Resources.Messages.arp() + level.ToString(Resources.Messages.arQ());
                    }
                }
            }
            // The extra config field is written to the config node itself.
            Set(config, Resources.Messages.Tm(), AsInt(original[Resources.Messages.Tm()]));
        }
        else if (method == Resources.Messages.Qj())
        {
            // Reverse of the level mapping in MakeParams.
            var level = AsInt(original[Resources.Messages.sI()]) switch
            {
                0 => 1,
                2 => 2,
                _ => 0
            };
            Set(Arg(), Resources.Messages.sI(), Resources.Messages.arp() + level.ToString(Resources.Messages.arQ()));
        }
        else if (method == Resources.Messages.pa())
        {
            Set(Arg(), Resources.Messages.OM(), Bool(original[Resources.Messages.OM()]));
            Set(Arg(), Resources.Messages.SD(), AsInt(original[Resources.Messages.SD()]));
            if (Arg()[Resources.Messages.pF()] is JsonArray entries && original[Resources.Messages.pF()] is JsonArray sourceEntries)
            {
                // Each of the first 18 paired entries keeps its device bits above bit 21 and takes
                // its low 22 bits from the source. The & binds tighter than the |. Device 12582917
                // (3·2^22 + 5) with source 4194305 (2^22 + 1) gives 12582912 | 1 = 12582913.
                for (var i = 0; i < Math.Min(18, Math.Min(entries.Count, sourceEntries.Count)); i++)
                {
                    var high = ColorValue(entries[i]) & -4194304L;
                    entries[i] = Resources.Messages.arp() + (high | Value(sourceEntries[i]) & 4194303L).ToString(Resources.Messages.arQ());
                }
            }
        }
        else if (method == Resources.Messages.Qa())
        {
            Set(Arg(), Resources.Messages.OM(), Bool(original[Resources.Messages.OM()]));
            Set(Arg(), Resources.Messages.SD(), AsInt(original[Resources.Messages.SD()]));
            // This branch always passes chlMask on, whether or not the config is per-index.
            ApplyMotionMasks(original[Resources.Messages.amM()], Arg()[Resources.Messages.amM()], chlMask, motionMask, maskType);
        }
        else if (method == Resources.Messages.Qg())
        {
            Set(Arg(), Resources.Messages.OM(), Bool(original[Resources.Messages.OM()]));
            Set(Arg(), Resources.Messages.SW(), AsInt(original[Resources.Messages.SW()]));
            // Passes 0 as the channel, so a default channel mask would cover the full width.
            ApplyMotionMasks(original[Resources.Messages.amM()], Arg()[Resources.Messages.amM()], 0, motionMask, maskType);
        }
        else if (method == Resources.Messages.pv() || method == Resources.Messages.pY() || method == Resources.Messages.QG()
            || method == Resources.Messages.Qi() || method == Resources.Messages.QI())
        {
            Set(Arg(), Resources.Messages.OM(), Bool(original[Resources.Messages.OM()]));
            ApplyMotionMasks(original[Resources.Messages.amM()], Arg()[Resources.Messages.amM()], changedOnly ? chlMask : 0, motionMask, maskType);
        }
        else
        {
            throw new ArgumentException(Resources.Messages.arM());
        }

        // Only keys present in the snapshot and whose JSON text changed are returned.
        return target
            .Where(item => keys.TryGetValue(item.Key, out var before) && before != item.Value.ToJsonString())
            .Select(static item => item.Key)
            .ToArray();
    }

    /// <summary>
    /// Pairs of uniform field name and device field name. Seven of the nine pairs use one name for
    /// both sides, and two rename. PreserveHandler reads the device name and writes the uniform
    /// one; ApplyMotionMasks goes the other way.
    /// </summary>
    private static readonly (string Source, string Target)[] MotionFields =
    [
        (Resources.Messages.VQ(), Resources.Messages.VQ()), (Resources.Messages.Vq(), Resources.Messages.Vq()), (Resources.Messages.VR(), Resources.Messages.art()), (Resources.Messages.Vr(), Resources.Messages.Vr()),
        (Resources.Messages.VS(), Resources.Messages.VS()), (Resources.Messages.Vs(), Resources.Messages.Vs()), (Resources.Messages.VT(), Resources.Messages.VT()), (Resources.Messages.aSE(), Resources.Messages.aSE()),
        (Resources.Messages.Vt(), Resources.Messages.aSe()),
    ];

    /// <summary>
    /// Copies each listed device field that exists into a new object under its uniform name.
    /// Cloning keeps the result from sharing nodes with the device config. Unlisted fields are
    /// dropped, and a null handler gives an empty object.
    /// </summary>
    private static JsonObject PreserveHandler(JsonNode? handler)
    {
        var result = new JsonObject();
        foreach (var (source, target) in MotionFields)
        {
            var node = handler?[target];
            if (node is not null) result[source] = node.DeepClone();
        }
        return result;
    }

    /// <summary>
    /// Copies each uniform field back into the device handler only where the device already has
    /// that field, so no new keys are added. Numbers are passed through AsInt and other values are
    /// cloned. It then fills three mask fields with defaults, but only where the matching flag is
    /// on and the mask reads 0, so a mask the device already holds is never overwritten.
    /// </summary>
    private static void ApplyMotionMasks(JsonNode? parameters, JsonNode? target, int chlMask, int maskBits, int handlerMask)
    {
        if (parameters is null || target is not JsonObject dest) return;
        foreach (var (sourceField, targetField) in MotionFields)
        {
            var value = parameters[sourceField];
            if (value is not null && dest.ContainsKey(targetField)) dest[targetField] = value.GetValueKind() == JsonValueKind.Number ? (JsonNode)AsInt(value) : value.DeepClone();
        }
        // Turns a width into an all-ones mask: maskBits 4 gives (1<<4)−1 = 15, zero or a negative
        // width is raised to 1 and gives 1, and 32 or more gives 4294967295.
        var allMask = maskBits >= 32 ? 4294967295L : (1L << Math.Max(1, maskBits)) - 1L;
        // A positive chlMask selects one bit (chlMask 3 gives 1<<2 = 4); otherwise the all-ones
        // mask is used.
        var channelMask = chlMask > 0 ? 1L << (chlMask - 1) : allMask;
        SetMask(Resources.Messages.VQ(), Resources.Messages.arT(), channelMask);
        SetMask(Resources.Messages.art(), Resources.Messages.arU(), channelMask);
        // The handler mask uses handlerMask as its width, with the same raising to 1 and the
        // 32-bit cap.
        SetMask(Resources.Messages.Vr(), Resources.Messages.aru(), handlerMask >= 32 ? 4294967295L : (1L << Math.Max(1, handlerMask)) - 1L);

        void SetMask(string source, string field, long mask)
        {
            // The mask is read through ColorValue, so a prefixed text value that parses to zero
            // also counts as unset.
            if (Bool(dest[source]) && dest.ContainsKey(field) && ColorValue(dest[field]) == 0)
            {
                dest[field] = Resources.Messages.arp() + mask.ToString(Resources.Messages.arQ());
            }
        }
    }

    /// <summary>
    /// Collapses each disk's parts into one summary. It keeps only parts whose first size field is
    /// positive and skips disks that have none. The two size fields are summed over the kept parts.
    /// The status is 1 when every kept part reads 0 in its status field and 2 otherwise, and one
    /// more field comes from the first kept part. The trailing field is always 0.
    /// </summary>
    public static JsonObject SummaryStorage(JsonNode? storage)
    {
        var channels = new JsonArray();
        foreach (var disk in storage as JsonArray ?? [])
        {
            var parts = disk?[Resources.Messages.arV()] as JsonArray ?? [];
            var used = parts.Where(static node => ColorValue(node?[Resources.Messages.aWF()]) > 0).ToArray();
            if (used.Length == 0) continue;
            channels.Add(new JsonObject
            {
                [Resources.Messages.Qz()] = AsInt(disk?[Resources.Messages.arv()]),
                [Resources.Messages.To()] = used.Sum(static node => ColorValue(node?[Resources.Messages.aWF()])),
                [Resources.Messages.TP()] = used.Sum(static node => ColorValue(node?[Resources.Messages.aWf()])),
                [Resources.Messages.rI()] = used.All(static node => AsInt(node?[Resources.Messages.Om()]) == 0) ? 1 : 2,
                [Resources.Messages.Tp()] = AsInt(used[0]?[Resources.Messages.arW()]),
            });
        }
        return new JsonObject { [Resources.Messages.bn()] = channels, [Resources.Messages.Tn()] = 0 };
    }

    /// <summary>
    /// Yields one channel for each enabled device row that has at least one decoder entry with
    /// non-empty address text, using slot = row index + 1. Rows that fail this are skipped, so slot
    /// numbers can have gaps. The entry used is the first enabled one among those with an address,
    /// or else the first of them.
    /// </summary>
    public static IReadOnlyList<CameraChannel> Channels(JsonNode? remote, IReadOnlyList<string> names, IReadOnlyList<NodeStatus> statuses)
    {
        var channels = new List<CameraChannel>();
        var rows = remote as JsonArray ?? [];
        for (var index = 0; index < rows.Count; index++)
        {
            var matches = (rows[index]?[Resources.Messages.arw()] as JsonArray ?? []).Where(static v => AsText(v?[Resources.Messages.agK()]).Length > 0).ToArray();
            var selected = matches.FirstOrDefault(static v => Bool(v?[Resources.Messages.OM()])) ?? matches.FirstOrDefault();
            var address = AsText(selected?[Resources.Messages.agK()]);
            if (Bool(rows[index]?[Resources.Messages.OM()]) && selected is not null && address.Length > 0)
            {
                var rawProtocol = AsText(selected[Resources.Messages.arX()]);
                // One raw text, or empty text, maps to the first supported protocol; any other
                // text is upper-cased. WriteEndpoint maps the first supported protocol back to
                // that raw text.
                var protocol = rawProtocol == Resources.Messages.aJX() || rawProtocol.Length == 0 ? Resources.Messages.aJm() : rawProtocol.ToUpperInvariant();
                var slot = index + 1;
                // The status is matched by slot number. An unmatched status, or one whose state is
                // unknown, reports online as null rather than false.
                var status = statuses.FirstOrDefault(s => s.Number == slot);
                // The stored remote channel is 0-based and is reported 1-based, the reverse of
                // WriteEndpoint; names missing for a row fall back to a fixed text.
                channels.Add(new CameraChannel(
                    slot,
                    names.ElementAtOrDefault(index) ?? Resources.Messages.aW(),
                    protocol,
                    address,
                    AsInt(selected[Resources.Messages.rV()]),
                    AsText(selected[Resources.Messages.TE()]),
                    status is null || !status.StateKnown ? (bool?)null : status.Online,
                    Resources.Messages.aW(),
                    AsInt(selected[Resources.Messages.XE()]) + 1,
                    AsText(selected[Resources.Messages.arx()]),
                    AsText(selected[Resources.Messages.arY()]),
                    0));
            }
        }
        return channels;
    }

    /// <summary>
    /// Handles two reply layouts. Without splitName the fields map directly. With it, the
    /// description is URL-unescaped and split into vendor and model. Devices whose address equals
    /// one fixed text are dropped in both layouts.
    /// </summary>
    public static IReadOnlyList<Devices.DeviceInfo> FoundDevices(JsonNode? found, bool splitName) => (found as JsonArray ?? [])
        .Select(node =>
        {
            var address = IpAddress(node?[Resources.Messages.arc()]);
            if (!splitName)
            {
                return new Devices.DeviceInfo(
                    address,
                    AsInt(node?[Resources.Messages.SB()]),
                    Resources.Messages.aJm(),
                    Resources.Messages.aJm(),
                    AsInt(node?[Resources.Messages.Yq()]) == 0 ? Resources.Messages.Eh() : Resources.Messages.aW(),
                    AsText(node?[Resources.Messages.aWj()]),
                    AsText(node?[Resources.Messages.UO()]).ToUpperInvariant(),
                    Resources.Messages.aW(),
                    AsText(node?[Resources.Messages.aoT()]));
            }
            // The first word is taken as the vendor when it is non-empty and the description
            // contains a space, or when it equals one fixed text; && binds tighter than ||. For
            // "Abc X100", the vendor is "Abc" and the model is "X100", the trimmed remainder.
            var description = Uri.UnescapeDataString(AsText(node?[Resources.Messages.UO()])).Trim();
            var first = description.Split(' ', 2)[0];
            var vendor = first.Length > 0 && description.Contains(' ') || first == Resources.Messages.EP() ? first : Resources.Messages.aW();
            var model = vendor.Length > 0 && description.Length > vendor.Length
                ? description.Substring(vendor.Length).Trim()
                : vendor.Length > 0 ? Resources.Messages.aW() : description;
            return new Devices.DeviceInfo(address, AsInt(node?[Resources.Messages.SB()]), Resources.Messages.bN(), vendor, model, Resources.Messages.aW(), Resources.Messages.aW(), Resources.Messages.aW(), Resources.Messages.aW());
        })
        .Where(static device => device.Address != Resources.Messages.ta())
        .ToArray();

    /// <summary>
    /// Points the first decoder entry of a config object at the endpoint and turns both that entry
    /// and the config on. A config that is not an object throws InvalidDataException. With no
    /// entries, it clones anyDecoder when that is an object, or else builds a default entry, so the
    /// template's other fields are kept. Only the first entry is written.
    /// </summary>
    public static void WriteEndpoint(JsonNode? config, JsonNode? anyDecoder, CameraEndpoint endpoint)
    {
        if (config is not JsonObject root)
        {
            throw new InvalidDataException(Resources.Messages.ary());
        }

        var decoders = root[Resources.Messages.arw()] as JsonArray;
        if (decoders is null || decoders.Count <= 0)
        {
            var template = anyDecoder?.DeepClone() as JsonObject ?? new JsonObject
            {
                [Resources.Messages.arZ()] = Resources.Messages.arz(),
                [Resources.Messages.aSA()] = Resources.Messages.Eh(),
                [Resources.Messages.aoU()] = 10,
                [Resources.Messages.arx()] = Resources.Messages.aW(),
                [Resources.Messages.arY()] = Resources.Messages.aW(),
                [Resources.Messages.aSa()] = Resources.Messages.aSB(),
            };
            root[Resources.Messages.arw()] = decoders = new JsonArray(template);
        }

        var decoder = (JsonObject)decoders[0]!;
        decoder[Resources.Messages.agK()] = endpoint.Address.Trim();
        decoder[Resources.Messages.rV()] = endpoint.Port;
        decoder[Resources.Messages.TE()] = endpoint.User.Trim();
        decoder[Resources.Messages.aSb()] = endpoint.Password;
        // Reverse of the protocol mapping in Channels.
        decoder[Resources.Messages.arX()] = endpoint.Protocol == Resources.Messages.aJm() ? Resources.Messages.aJX() : endpoint.Protocol;
        // Stored 0-based with a floor of 0: RemoteChannel 1 and 0 both store 0, and 4 stores 3.
        decoder[Resources.Messages.XE()] = Math.Max(0, endpoint.RemoteChannel - 1);
        decoder[Resources.Messages.OM()] = true;
        root[Resources.Messages.OM()] = true;
        root[Resources.Messages.aSC()] = Resources.Messages.aSc();
        root[Resources.Messages.aSD()] = Resources.Messages.ars();
    }

    /// <summary>
    /// Turns the config off and replaces the entry list with an empty one, so a later WriteEndpoint
    /// rebuilds the entry from anyDecoder or the default.
    /// </summary>
    public static void ClearEndpoint(JsonNode? config)
    {
        if (config is not JsonObject root)
        {
            throw new InvalidDataException(Resources.Messages.ary());
        }

        root[Resources.Messages.OM()] = false;
        root[Resources.Messages.arw()] = new JsonArray();
        root[Resources.Messages.aSD()] = Resources.Messages.arS();
    }

    /// <summary>
    /// Builds one camera entry per channel. The Serial and Mac values come from the first device
    /// with the same address and the first supported protocol; unmatched channels get fallback
    /// texts.
    /// </summary>
    public static IReadOnlyList<CameraEntry> Cameras(IReadOnlyList<CameraChannel> channels, IReadOnlyList<Devices.DeviceInfo> devices) => channels.Select(channel =>
    {
        var device = devices.FirstOrDefault(d => d.Address == channel.Address && d.Protocol == Resources.Messages.aJm());
        return new CameraEntry(
            channel.Slot,
            channel.Address,
            channel.Port,
            channel.Protocol,
            channel.Protocol == Resources.Messages.aJm() ? Resources.Messages.aJm() : Resources.Messages.aW(),
            Resources.Messages.aW(),
            device?.Serial ?? Resources.Messages.aW(),
            device?.Mac ?? Resources.Messages.aW(),
            Resources.Messages.aW(),
            channel.Online)
        {
            RemoteChannel = channel.RemoteChannel,
        };
    }).ToArray();

    /// <summary>
    /// Maps each user element to a record and drops those whose name text is empty; a non-array
    /// input gives an empty list.
    /// </summary>
    public static IReadOnlyList<DeviceUser> Users(JsonNode? users) => (users as JsonArray ?? [])
        .Select(static user => new DeviceUser(AsText(user?[Resources.Messages.rs()]), AsText(user?[Resources.Messages.rs()]), AsText(user?[Resources.Messages.Xg()])))
        .Where(static user => user.Name.Length > 0)
        .ToArray();

    /// <summary>
    /// Keeps only entries whose time parses exactly with the shared format under invariant culture;
    /// the others are dropped without throwing.
    /// </summary>
    public static IReadOnlyList<AuditEntry> LogEntries(JsonNode? entries) => (entries as JsonArray ?? [])
        .Select(static entry => DateTime.TryParseExact(AsText(entry?[Resources.Messages.XF()]), Resources.Messages.aiB(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var time)
            ? new AuditEntry(time, AsText(entry?[Resources.Messages.Xe()]), AsText(entry?[Resources.Messages.Xf()]), AsText(entry?[Resources.Messages.aWG()]))
            : null)
        .OfType<AuditEntry>().ToArray();

    /// <summary>
    /// Gathers two kinds of timestamps from each used part of each disk and keeps those that parse
    /// and fall after the year 2000. It returns the earliest of the first kind and the latest of
    /// the second as Unix seconds in zone. If either kind has no usable value, it returns an empty
    /// list rather than half a range.
    /// </summary>
    public static IReadOnlyList<long> RecordDateRange(JsonNode? storage, TimeZoneInfo zone)
    {
        var parts = (storage as JsonArray ?? [])
            .SelectMany(static disk => disk?[Resources.Messages.arV()] as JsonArray ?? [])
            .Where(static part => ColorValue(part?[Resources.Messages.aWF()]) > 0)
            .SelectMany(static part => new (string Kind, JsonNode? Value)[]
            {
                (Resources.Messages.aWg(), part?[Resources.Messages.aWH()]),
                (Resources.Messages.aWg(), part?[Resources.Messages.aWh()]),
                (Resources.Messages.aWI(), part?[Resources.Messages.aWi()]),
                (Resources.Messages.aWI(), part?[Resources.Messages.aWJ()]),
            })
            .Select(static item => (
                item.Kind,
                Known: DateTime.TryParseExact(AsText(item.Value), Resources.Messages.aiB(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) && date.Year > 2000,
                Date: date))
            .Where(static part => part.Known)
            .ToArray();
        if (!parts.Any(static part => part.Kind == Resources.Messages.aWg()) || !parts.Any(static part => part.Kind == Resources.Messages.aWI()))
        {
            return [];
        }

        // Applies the zone's offset at that wall-clock time to get an instant; 12:00 in a +02:00
        // zone becomes 10:00 UTC.
        static long Unix(DateTime value, TimeZoneInfo time) =>
            new DateTimeOffset(value, time.GetUtcOffset(value)).ToUnixTimeSeconds();

        return
        [
            Unix(parts.Where(static part => part.Kind == Resources.Messages.aWg()).Min(static part => part.Date), zone),
            Unix(parts.Where(static part => part.Kind == Resources.Messages.aWI()).Max(static part => part.Date), zone),
        ];
    }

    /// <summary>
    /// The special name gives 7. Any other text gives its position in StreamNames, and an unknown
    /// text gives 0 because IndexOf's −1 is raised to 0.
    /// </summary>
    private static int Stream(string value) => value == Resources.Messages.arO() ? 7 : Math.Max(0, Array.IndexOf(StreamNames, value));
    /// <summary>
    /// Values outside 0..6 are clamped, so negatives read StreamNames[0] and large values read the
    /// last name.
    /// </summary>
    private static string Stream(int value) => StreamNames[Math.Clamp(value, 0, 6)];
    /// <summary>
    /// Drops empty names and the padding value that ApplyParameters writes into unused slots.
    /// </summary>
    private static IEnumerable<string> CameraName(JsonNode parameters) => ((parameters[Resources.Messages.aro()] as JsonArray) ?? []).Select(AsText).Where(static v => v.Length > 0 && v != Resources.Messages.pj());

    /// <summary>
    /// Null turns into a fixed fallback text.
    /// </summary>
    public static string AsText(JsonNode? node) => node?.ToString() ?? Resources.Messages.aW();
    /// <summary>
    /// True only for three exact texts; the comparison is case-sensitive, and null or any other
    /// text is false.
    /// </summary>
    private static bool Bool(JsonNode? node)
    {
        var text = node?.ToString();
        return text == Resources.Messages.ck() || text == Resources.Messages.PF() || text == Resources.Messages.SE();
    }
    /// <summary>
    /// Narrows the long from Value to int.
    /// </summary>
    private static int AsInt(JsonNode? node) => (int)Value(node);
    /// <summary>
    /// Tries an integer parse first, then a floating parse rounded with Math.Round's default
    /// ties-to-even, so "2.5" gives 2 and "3.5" gives 4. Null or unparsable text gives 0.
    /// </summary>
    private static long Value(JsonNode? node)
    {
        if (long.TryParse(node?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var integer))
        {
            return integer;
        }

        return double.TryParse(node?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? (long)Math.Round(value) : 0;
    }
    /// <summary>
    /// Text that starts with the shared prefix, in any case, is parsed as hexadecimal from its
    /// third character. If there is no prefix or the hex parse fails, Value is used instead.
    /// </summary>
    public static long ColorValue(JsonNode? node)
    {
        var text = node?.ToString() ?? Resources.Messages.aW();
        return text.StartsWith(Resources.Messages.arp(), StringComparison.OrdinalIgnoreCase) && long.TryParse(text[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var hex) ? hex : Value(node);
    }
    public static string IpAddress(JsonNode? node) => new IPAddress(BitConverter.GetBytes((uint)ColorValue(node))).ToString();
    /// <summary>
    /// Reverse of IpAddress. It requires exactly four dot-separated parts and an IPv4 parse, and
    /// otherwise throws ArgumentException naming the input. The part count rejects short forms such
    /// as "10.1" that IPAddress.TryParse would accept. The result carries the prefix that
    /// ColorValue checks for.
    /// </summary>
    public static string IpHex(string address)
    {
        if (address.Trim().Split('.').Length != 4
            || !IPAddress.TryParse(address.Trim(), out var ip)
            || ip.AddressFamily != AddressFamily.InterNetwork)
        {
            throw new ArgumentException(Resources.Messages.aSd() + address);
        }

        return Resources.Messages.arp() + BitConverter.ToUInt32(ip.GetAddressBytes(), 0).ToString(Resources.Messages.arQ());
    }

    /// <summary>
    /// Both lists hold the same two values.
    /// </summary>
    public static readonly string[] SupportedProtocols = [Resources.Messages.aJm(), Resources.Messages.bN()];
    public static readonly string[] StartupModes = [Resources.Messages.aJm(), Resources.Messages.bN()];
    /// <summary>
    /// Seven names for indexes 0..6, matching the clamp in Stream(int); index 7 stands for the
    /// special name, which is kept out of this table.
    /// </summary>
    private static readonly string[] StreamNames =
    [
        Resources.Messages.Wp(), Resources.Messages.Wo(), Resources.Messages.WQ(), Resources.Messages.Wq(),
        Resources.Messages.WR(), Resources.Messages.WP(), Resources.Messages.Wr(),
    ];

    /// <summary>
    /// Reports the flag and a four-number area built by repeating the device's first two numbers as
    /// [a, b, a, b]; missing numbers read 0.
    /// </summary>
    internal static JsonObject EventHandler(JsonNode? title)
    {
        return new JsonObject
        {
            [Resources.Messages.ahj()] = Bool(title?[Resources.Messages.ahj()]),
            [Resources.Messages.ahJ()] = new JsonArray(AsInt(title?[Resources.Messages.arR()]?[0]), AsInt(title?[Resources.Messages.arR()]?[1]), AsInt(title?[Resources.Messages.arR()]?[0]), AsInt(title?[Resources.Messages.arR()]?[1])),
        };
    }

    /// <summary>
    /// Writes only when q is an object and r is not null, so a missing device node or value is
    /// skipped without error. The clone is needed because a JsonNode that already has a parent
    /// cannot be attached to another.
    /// </summary>
    internal static void Set(JsonNode? q, string key, JsonNode? r)
    {
        if (q is JsonObject obj && r is not null)
        {
            obj[key] = r.DeepClone();
        }
    }
}
