/*
 * Turns raw device field values, labels, markers and keywords into display text by comparing them
 * with Messages entries and returning the mapped entry, and it parses and lists offset strings
 * matched by OffsetPattern. LocalizeTimeZone is the main dispatcher: it picks an arm by field
 * name, and some arms call LocalizeTerm or ParseUtcOffset, or index into CompassPoints. The offset
 * helpers all read OffsetPattern's groups 1 to 4 as prefix, sign, hours and optional minutes.
 * GetOffsetAliases builds on SortedZoneNames, which is derived from CompassPoints once, when the
 * type initializes. Sizes and percentages are formatted through SizeFormatter.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Messages = Resources.Messages;
using SizeFormatter = Devices.SizeFormatter;

namespace App.Devices;

// Translates device field values, labels and keywords into display text.
public static class Localizer
{
    /// <summary>
    /// Matching uses the invariant-lowercased term, but the fallback returns the original term with
    /// its casing kept. Several inputs collapse to one output. A null term throws when it is
    /// lowercased. The qk arm of LocalizeTimeZone calls this once for each comma-separated entry.
    /// </summary>
    public static string LocalizeTerm(string term) => term.ToLowerInvariant() switch
    {
        var t when t == Messages.uU() || t == Messages.Gf() || t == Messages.hH() => Messages.Lm(),
        var t when t == Messages.Ll() || t == Messages.Vz() || t == Messages.vA() => Messages.vb(),
        var t when t == Messages.va() || t == Messages.vB() => Messages.vC(),
        var t when t == Messages.VZ() => Messages.Lr(),
        _ => term
    };

    /// <summary>
    /// The first arm whose field guard holds wins, and a value with no mapping comes back
    /// unchanged. If a guard also tests the value and that test fails, matching falls through to
    /// the later arms and finally to the catch-all. For example, a non-numeric or out-of-range
    /// index under the rw field, or a non-offset value under the QV field, ends in the generic
    /// value switch. The qk arm splits on commas, trims each entry and drops empty ones, so "a, ,b"
    /// yields two localized terms; if nothing is left, vH is returned. The QV arm formats minutes
    /// back into a signed hours-and-minutes form, so -330 gives '-', then 5 and 30, each formatted
    /// with pN.
    /// </summary>
    public static string LocalizeTimeZone(string field, string value) => field switch
    {
        _ when field == Messages.rw() && int.TryParse(value, out var index) && index >= 0 && index < CompassPoints.Length
            => CompassPoints[index],
        _ when field == Messages.UY() => value switch
        {
            _ when value == Messages.th() => Messages.vc(),
            _ when value == Messages.tH() => Messages.vD(),
            _ when value == Messages.Uy() => Messages.vd(),
            _ => value
        },
        _ when field == Messages.UI() => value switch
        {
            _ when value == Messages.Ui() => Messages.vE(),
            _ when value == Messages.sm() => Messages.ve(),
            _ => value
        },
        _ when field == Messages.pR() => value switch
        {
            _ when value == Messages.Oq() => Messages.cL(),
            _ when value == Messages.Rl() => Messages.vF(),
            _ when value == Messages.RN() => Messages.vf(),
            _ => value
        },
        _ when field == Messages.pr() => value switch
        {
            _ when value == Messages.Uy() => Messages.vd(),
            _ when value == Messages.uD() => Messages.ve(),
            _ => value
        },
        _ when field == Messages.pS() => value switch
        {
            _ when value == Messages.sM() => Messages.vd(),
            _ when value == Messages.vG() => Messages.cl(),
            _ when value == Messages.sl() => Messages.cL(),
            "" => Messages.vg(),
            _ => value
        },
        _ when field == Messages.si() => value switch
        {
            _ when value == Messages.C() => Messages.vc(),
            _ when value == Messages.SE() => Messages.vd(),
            _ when value == Messages.Se() => Messages.vD(),
            _ => value
        },
        _ when field == Messages.qk()
            => string.Join(Messages.aN(), value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(LocalizeTerm)) is { Length: > 0 } joined
                ? joined
                : Messages.vH(),
        _ when field == Messages.SN() => value switch
        {
            _ when value == Messages.Vo() => Messages.vh(),
            _ when value == Messages.VP() => Messages.cw(),
            _ when value == Messages.Vp() => Messages.vI(),
            _ => value
        },
        _ when field == Messages.rr() => value switch
        {
            _ when value == Messages.C() => Messages.vi(),
            _ when value == Messages.SE() => Messages.vJ(),
            _ when value == Messages.Se() => Messages.vj(),
            _ => value
        },
        _ when field == Messages.pp() => value switch
        {
            _ when value == Messages.ES() => Messages.vd(),
            _ when value == Messages.RF() => Messages.vc(),
            _ when value == Messages.Rf() => Messages.vD(),
            _ when value == Messages.bb() => Messages.vK(),
            _ => value
        },
        _ when field == Messages.pQ() => value switch
        {
            _ when value == Messages.RJ() => Messages.cL(),
            _ when value == Messages.Rj() => Messages.vk(),
            _ when value == Messages.RK() => Messages.vL(),
            _ => value
        },
        _ when field == Messages.sL() => value switch
        {
            _ when value == Messages.sl() => Messages.cL(),
            _ when value == Messages.sM() => Messages.vd(),
            _ when value == Messages.sm() => Messages.ve(),
            _ => value
        },
        _ when field == Messages.sP() || field == Messages.Rm() => value switch
        {
            _ when value == Messages.VU() => Messages.vl(),
            _ when value == Messages.Vu() => Messages.vM(),
            _ when value == Messages.VV() => Messages.vm(),
            _ when value == Messages.Vv() => Messages.vN(),
            _ when value == Messages.tK() => Messages.vn(),
            _ when value == Messages.Uy() => Messages.vd(),
            _ when value == Messages.tW() => Messages.vO(),
            _ when value == Messages.tw() => Messages.vo(),
            _ => value
        },
        _ when field == Messages.sO() || field == Messages.RL() => value switch
        {
            _ when value == Messages.Oq() || value == Messages.sl() => Messages.cL(),
            _ when value == Messages.Rl() || value == Messages.ts() => Messages.vF(),
            _ when value == Messages.RN() || value == Messages.tt() => Messages.vf(),
            _ when value == Messages.Ro() || value == Messages.tT() => Messages.vP(),
            _ when value == Messages.tS() => Messages.vp(),
            _ => value
        },
        _ when field == Messages.sR() || field == Messages.pP() => value switch
        {
            _ when value == Messages.RR() => Messages.vv(),
            _ when value == Messages.vQ() => Messages.vW(),
            _ when value == Messages.sM() || value == Messages.ES() => Messages.vd(),
            _ when value == Messages.vq() || value == Messages.sm() => Messages.ve(),
            _ when value == Messages.vR() => Messages.vw(),
            _ when value == Messages.vs() => Messages.vX(),
            _ when value == Messages.vU() || value == Messages.vT() => Messages.vx(),
            _ when value == Messages.vu() => Messages.vY(),
            _ when value == Messages.vt() || value == Messages.sT() => Messages.vy(),
            _ when value == Messages.sr() || value == Messages.vr() => Messages.vZ(),
            _ when value == Messages.sS() || value == Messages.vV() => Messages.vz(),
            _ when value == Messages.ss() => Messages.WA(),
            _ when value == Messages.st() => Messages.Wa(),
            _ when value == Messages.vS() => Messages.WB(),
            _ => value
        },
        _ when field == Messages.sv() || field == Messages.pq() => value switch
        {
            _ when value == Messages.Wb() => Messages.Wc(),
            _ when value == Messages.WC() => Messages.WD(),
            _ when value == Messages.Rs() => Messages.Wd(),
            _ when value == Messages.RJ() || value == Messages.sl() => Messages.cL(),
            _ when value == Messages.sM() => Messages.vd(),
            _ when value == Messages.sm() => Messages.ve(),
            _ when value == Messages.sU() => Messages.WE(),
            _ when value == Messages.su() => Messages.We(),
            _ => value
        },
        _ when field == Messages.qB() => value switch
        {
            _ when value == Messages.qb() || value == Messages.cJ() => Messages.WF(),
            _ when value == Messages.Pe() || value == Messages.ck() => Messages.Um(),
            _ => value
        },
        _ when field == Messages.Qs() => value switch
        {
            _ when value == Messages.Wf() => Messages.Wg(),
            _ when value == Messages.WG() => Messages.WH(),
            _ => value
        },
        _ when field == Messages.Td() => value switch
        {
            _ when value == Messages.pj() => Messages.Bg(),
            _ when value == Messages.pJ() => Messages.Wh(),
            _ when value == Messages.pK() => Messages.WI(),
            _ => value
        },
        _ when field == Messages.Tj() => value switch
        {
            "0" => Messages.WJ(),
            "1" => Messages.Wj(),
            "2" => Messages.WK(),
            "3" => Messages.Wk(),
            "4" => Messages.WL(),
            "5" => Messages.Wl(),
            "6" => Messages.WM(),
            "7" => Messages.Wi(),
            _ when value == Messages.Tk() => Messages.Wm(),
            _ => value
        },
        _ when field == Messages.QV() && ParseUtcOffset(value) is int offset
            => $"{Messages.WN()}{(offset >= 0 ? '+' : '-')}{(Math.Abs(offset) / 60).ToString(Messages.pN())}{Messages.fK()}{(Math.Abs(offset) % 60).ToString(Messages.pN())}",
        _ => value switch
        {
            _ when value == Messages.Wn() => Messages.WS(),
            _ when value == Messages.WO() => Messages.hL(),
            _ when value == Messages.Wo() => Messages.Wj(),
            _ when value == Messages.WQ() => Messages.WK(),
            _ when value == Messages.Wq() => Messages.Wk(),
            _ when value == Messages.WR() => Messages.WL(),
            _ when value == Messages.WP() => Messages.Wl(),
            _ when value == Messages.Wr() => Messages.WM(),
            _ when value == Messages.Wp() => Messages.WJ(),
            _ when value == Messages.qb() => Messages.Ws(),
            _ when value == Messages.Pe() => Messages.Um(),
            _ when value == Messages.Ui() => Messages.vE(),
            _ when value == Messages.vq() => Messages.ve(),
            _ when value == Messages.ES() => Messages.vd(),
            _ when value == Messages.RF() => Messages.vc(),
            _ when value == Messages.Rf() => Messages.vD(),
            _ => value
        }
    };

    /// <summary>
    /// Only checks the shape; ParseUtcOffset does the arithmetic.
    /// </summary>
    public static bool IsUtcOffset(string input) => OffsetPattern.IsMatch(input);

    // Offset in minutes, or null when the input is not a UTC offset.
    public static int? ParseUtcOffset(string input)
    {
        // Group 3 holds the hours, group 4 the optional minutes, and group 2 the sign.
        var match = OffsetPattern.Match(input);
        if (!match.Success) return null;
        // Hours are scaled to minutes and the minutes are added, defaulting to 0 when group 4 did
        // not match. For example, hours "05" and minutes "30" give 330.
        var total = int.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture) * 60
            + (match.Groups[4].Success
                ? int.Parse(match.Groups[4].Value, CultureInfo.InvariantCulture)
                : 0);
        // Only a sign equal to Messages.Dp() keeps the total positive; any other sign negates it,
        // so the example becomes -330.
        return match.Groups[2].Value == Messages.Dp() ? total : -total;
    }

    // The known zone names carrying the input's prefix, with those at the
    // input's own offset replaced by the input itself.
    public static string[] GetOffsetAliases(string input)
    {
        // The input's own prefix from group 1 is swapped into every known zone name, so the
        // aliases share the input's spelling; without a match, WT stays in place.
        var match = OffsetPattern.Match(input);
        var replacement = match.Success ? match.Groups[1].Value : Messages.WT();
        // This is null for a non-matching input, so a zone name that also fails to parse would
        // compare equal and be swapped for the input. The OffsetPattern filter then removes both.
        var parsedOffset = ParseUtcOffset(input);
        // When a zone has the same offset as the input, the input takes that zone's slot, and
        // Distinct drops the appended copy. The input therefore keeps its sorted position, and it
        // ends up last only when no zone shares its offset. Distinct keeps first occurrences in
        // order.
        return SortedZoneNames
            .Select(zone => zone.Replace(Messages.WT(), replacement, StringComparison.Ordinal))
            .Select(zone => ParseUtcOffset(zone) == parsedOffset ? input : zone)
            .Append(input)
            .Where(zone => OffsetPattern.IsMatch(zone))
            .Distinct()
            .ToArray();
    }

    /// <summary>
    /// These are exact ordinal comparisons. Up to five source labels map to the same display label,
    /// and unknown labels pass through unchanged.
    /// </summary>
    public static string LocalizeLabel(string label) => label switch
    {
        _ when label == Messages.wB() || label == Messages.Wt() || label == Messages.Wx() || label == Messages.wb() => Messages.wT(),
        _ when label == Messages.WU() || label == Messages.wg() || label == Messages.wi() || label == Messages.wK() => Messages.wt(),
        _ when label == Messages.WV() => Messages.wU(),
        _ when label == Messages.WY() => Messages.wu(),
        _ when label == Messages.Wv() || label == Messages.Wy() || label == Messages.wC() || label == Messages.wc() || label == Messages.wl() => Messages.wV(),
        _ when label == Messages.WZ() || label == Messages.wD() || label == Messages.wd() => Messages.wv(),
        _ when label == Messages.Wu() || label == Messages.we() || label == Messages.wH() || label == Messages.wJ() => Messages.wW(),
        _ when label == Messages.wm() => Messages.ww(),
        _ when label == Messages.wF() || label == Messages.wO() => Messages.wX(),
        _ when label == Messages.Wz() || label == Messages.wE() || label == Messages.wk() => Messages.wx(),
        _ when label == Messages.wp() || label == Messages.wQ() => Messages.wY(),
        _ when label == Messages.wh() => Messages.wy(),
        _ when label == Messages.WW() || label == Messages.wq() => Messages.wZ(),
        _ when label == Messages.wR() => Messages.wz(),
        _ when label == Messages.Ww() || label == Messages.wr() => Messages.XA(),
        _ when label == Messages.wA() || label == Messages.wM() => Messages.Xa(),
        _ when label == Messages.wI() || label == Messages.wo() => Messages.XB(),
        _ when label == Messages.WX() || label == Messages.wN() => Messages.Xb(),
        _ when label == Messages.wj() || label == Messages.wn() => Messages.XC(),
        _ when label == Messages.wa() || label == Messages.wS() => Messages.Xc(),
        _ when label == Messages.wf() || label == Messages.wL() || label == Messages.wP() || label == Messages.ws() => Messages.XD(),
        _ when label == Messages.wG() => Messages.Xd(),
        _ => label
    };

    /// <summary>
    /// This is the short-form counterpart of LocalizeLabel, with its own mapping table; unknown
    /// labels are returned as they are.
    /// </summary>
    public static string LocalizeShortLabel(string label) => label switch
    {
        _ when label == Messages.qC() || label == Messages.ru() => Messages.bh(),
        _ when label == Messages.Xe() => Messages.XI(),
        _ when label == Messages.XE() => Messages.aZ(),
        _ when label == Messages.TE() || label == Messages.Xf() => Messages.Xi(),
        _ when label == Messages.rs() => Messages.bR(),
        _ when label == Messages.Xg() => Messages.XJ(),
        _ when label == Messages.rV() => Messages.Tv(),
        _ when label == Messages.XH() => Messages.Xj(),
        _ when label == Messages.Xh() => Messages.XK(),
        _ when label == Messages.XG() => Messages.jJ(),
        _ when label == Messages.XF() => Messages.Xk(),
        _ => label
    };

    /// <summary>
    /// This only delegates to SizeFormatter.FormatBytes, so any change of size formatting belongs
    /// there.
    /// </summary>
    public static string FormatNumber(double value) => SizeFormatter.FormatBytes(value);

    public static string FormatReductionMessage(double before, double after, string reason)
    {
        // The fraction saved is clamped to 0..1, so growth (after > before) shows as 0. For
        // example, before 200 and after 50 give 0.75, which is shown as 75 with suffix C.
        var ratio = before > 0d ? Math.Clamp((before - after) / before, 0d, 1d) : 0d;
        // With no positive starting size, no sizes or percentage are shown, only the localized
        // reason; the guard above also avoids dividing by zero.
        if (before <= 0d) return LocalizeKeyword(reason);
        // LocalizeKeyword prefixes an unknown reason with xB, so the tail always carries that
        // marker for unmapped reasons.
        return $"{FormatNumber(before)}{Messages.XL()}{FormatNumber(after)}{Messages.Xl()}{SizeFormatter.FormatWithSuffix(ratio * 100d, Messages.C())}{Messages.bI()}{LocalizeKeyword(reason)}";
    }

    public static string FormatNumericText(string text)
    {
        // Only invariant-culture numbers are accepted, and any other text is returned untouched.
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
            return text;
        // Zero, including negative zero, gets its own text instead of a formatted number.
        if (value == 0d) return Messages.Xm();
        // The value is shown as hundredths, so "250" becomes 2.5 formatted with XM.
        return (value / 100d).ToString(Messages.XM(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The digits "0" to "2" and the three named markers map to the same three outputs, and the
    /// empty marker has its own text.
    /// </summary>
    public static string LocalizeMarker(string marker) => marker switch
    {
        "" => Messages.aW(),
        "0" => Messages.Xo(),
        "1" => Messages.XP(),
        "2" => Messages.Xp(),
        _ when marker == Messages.XN() => Messages.Xo(),
        _ when marker == Messages.Xn() => Messages.XP(),
        _ when marker == Messages.XO() => Messages.Xp(),
        _ => marker
    };

    /// <summary>
    /// "0" has its own output, while XQ and XR-style names share the outputs of "1" and "2". Unlike
    /// the other lookups, an unknown keyword is not returned bare but prefixed with xB.
    /// </summary>
    public static string LocalizeKeyword(string keyword) => keyword switch
    {
        "0" => Messages.XW(),
        "1" => Messages.Xw(),
        "2" => Messages.XX(),
        _ when keyword == Messages.XQ() => Messages.Xw(),
        _ when keyword == Messages.Xq() => Messages.XX(),
        _ when keyword == Messages.XR() => Messages.Xx(),
        _ when keyword == Messages.Xr() => Messages.XY(),
        _ when keyword == Messages.Xs() || keyword == Messages.Xt() => Messages.Xy(),
        _ when keyword == Messages.XU() => Messages.Bb(),
        _ when keyword == Messages.XS() => Messages.XZ(),
        _ when keyword == Messages.Xu() => Messages.Xz(),
        _ when keyword == Messages.TQ() || keyword == Messages.XV() => Messages.xA(),
        _ when keyword == Messages.XT() || keyword == Messages.Xv() => Messages.xa(),
        _ => Messages.xB() + keyword
    };

    /// <summary>
    /// This array holds 33 entries. The rw arm of LocalizeTimeZone indexes it by position, so
    /// reordering it changes what each index shows. SortedZoneNames also parses every entry by
    /// character position, so each entry needs a sign at index 3, two-digit hours at 4-5 and
    /// two-digit minutes at 7-8; otherwise type initialization throws. This array must stay
    /// declared above SortedZoneNames, because static fields initialize in textual order.
    /// </summary>
    public static readonly string[] CompassPoints =
    {
        Messages.xb(), Messages.xC(), Messages.xc(), Messages.xD(), Messages.xd(), Messages.xE(),
        Messages.xe(), Messages.xF(), Messages.xf(), Messages.xG(), Messages.xg(), Messages.xH(),
        Messages.xh(), Messages.xI(), Messages.xi(), Messages.xJ(), Messages.xj(), Messages.xK(),
        Messages.xk(), Messages.xL(), Messages.xl(), Messages.xM(), Messages.xm(), Messages.xN(),
        Messages.xn(), Messages.xO(), Messages.xo(), Messages.xP(), Messages.xp(), Messages.xQ(),
        Messages.xq(), Messages.xR(), Messages.xr()
    };

    // Zone names ordered by offset, with the sign inverted.
    public static readonly string[] SortedZoneNames = CompassPoints
        .Select(zone => (Plus: zone[3] == '+',
                         Hours: int.Parse(zone.Substring(4, 2), CultureInfo.InvariantCulture),
                         Minutes: int.Parse(zone.Substring(7, 2), CultureInfo.InvariantCulture)))
        .OrderBy(zone => (zone.Plus ? 1 : -1) * (zone.Hours * 60 + zone.Minutes))
        .Select(zone => $"{Messages.WT()}{(zone.Plus && zone.Hours + zone.Minutes > 0 ? '-' : '+')}{zone.Hours}{Messages.fK()}{zone.Minutes.ToString(Messages.pN())}{Messages.aIU()}")
        .ToArray();

    /// <summary>
    /// The pattern comes from Messages.xS(), and callers rely on group 1 being a prefix, group 2
    /// the sign, group 3 the hours and group 4 optional minutes.
    /// </summary>
    private static readonly Regex OffsetPattern = new Regex(Messages.xS(), RegexOptions.CultureInvariant);
}
