/*
 * Turns a light or dark flag and the look from UserSettings.Current.Look into a dictionary of hex
 * color strings, then publishes it into Application.Current.Resources as brushes, indexed Color
 * values, gradients, shadows and system color brushes. ApplyTheme builds the palette in layers: a
 * base table chosen by the flag, overrides from GetLookOverrides, then entries derived from the
 * overridden values, so later layers win. LoadTheme restores only the flag from a JSON file under
 * App.DataRoot and always ends in ApplyTheme, and SaveTheme writes the flag back. The helpers at
 * the end parse, shade, mix, average and compare hex strings through ColorConverter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using CaltaRio.App;
using Localization;

namespace Support;

// Vzhled shellu: světlý/tmavý režim + barevné přebití palety podle zvoleného vzhledu.
public static class ThemeManager
{
    /// <summary>
    /// Shape of the JSON theme file; it carries only the dark flag, so the look is never stored
    /// here.
    /// </summary>
    private sealed record ThemeState(bool Dark);

    /// <summary>
    /// Starts false, so the light palette is used until LoadTheme finds a saved dark flag or
    /// ApplyTheme is called; ApplyTheme sets it on every call and SaveTheme persists it.
    /// </summary>
    public static bool IsDark { get; private set; }

    // Změna vzhledu (styl/světlost) = nová sada barev; každý odběratel
    // si po notifikaci znovu načte aktuální hodnoty.
    public static event Action Changed;

    // Aktuální generace vzhledu. Inkrementuje ApplyTheme.
    public static int Version { get; private set; }

    /// <summary>
    /// A missing file, malformed JSON or an IOException all leave IsDark as it was, so a first
    /// start or a damaged file falls back to the light palette. Only those two exception types are
    /// swallowed; anything else thrown while reading or deserializing reaches the caller, and
    /// ApplyTheme is then not reached.
    /// </summary>
    public static void LoadTheme()
    {
        try
        {
            // The file name must match the one SaveTheme builds, since both combine App.DataRoot
            // with StringTable.aHB().
            var path = Path.Combine(CaltaRio.App.App.DataRoot, StringTable.aHB());
            if (File.Exists(path))
            {
                var state = JsonSerializer.Deserialize<ThemeState>(File.ReadAllText(path));
                // A file holding the JSON literal null deserializes to null, which is treated like
                // a missing file.
                if (state != null) IsDark = state.Dark;
            }
        }
        catch (JsonException) { }
        catch (IOException) { }
        ApplyTheme(IsDark);  // vždy aplikuj — první volání naplní resources
    }

    /// <summary>
    /// The order of steps matters: derived entries read values after the overrides, the brush loop
    /// must finish before ApplyEffects and the system color block read brushes back from Resources,
    /// and Version and Changed come last so subscribers see a complete set. Each call replaces
    /// every entry with new objects rather than mutating the old ones, so only consumers that look
    /// keys up again, such as DynamicResource bindings or Changed handlers, pick up the change.
    /// </summary>
    public static void ApplyTheme(bool dark)
    {
        IsDark = dark;
        // Eighteen base keys, each taking its dark or light value; oc() and sm() have the same
        // value in both modes and change only through look overrides.
        var palette = new Dictionary<string, string>
        {
            [StringTable.aHb()] = dark ? StringTable.aHc() : StringTable.aHC(),
            [StringTable.LV()] = dark ? StringTable.aHd() : StringTable.aHD(),
            [StringTable.En()] = dark ? StringTable.aHe() : StringTable.aHE(),
            [StringTable.StringAt17()] = dark ? StringTable.aHf() : StringTable.aHF(),
            [StringTable.fH()] = dark ? StringTable.aHg() : StringTable.aHG(),
            [StringTable.StringAt330()] = dark ? StringTable.aHh() : StringTable.aHH(),
            [StringTable.aHI()] = dark ? StringTable.aHJ() : StringTable.aHi(),
            [StringTable.aEP()] = dark ? StringTable.aHj() : StringTable.StringAt302(),
            [StringTable.fh()] = dark ? StringTable.aHk() : StringTable.aHK(),
            [StringTable.aHL()] = dark ? StringTable.aHl() : StringTable.aHe(),
            [StringTable.oc()] = StringTable.StringAt302(),
            [StringTable.sm()] = StringTable.aHe(),
            [StringTable.oo()] = dark ? StringTable.aHm() : StringTable.aHM(),
            [StringTable.aeI()] = dark ? StringTable.aHn() : StringTable.aHN(),
            [StringTable.sF()] = dark ? StringTable.aHo() : StringTable.aHO(),
            [StringTable.StringAt277()] = dark ? StringTable.aHp() : StringTable.aHP(),
            [StringTable.Ll()] = dark ? StringTable.aHq() : StringTable.aHQ(),
            [StringTable.StringAt278()] = dark ? StringTable.aHm() : StringTable.StringAt302(),
        };
        // The look is read from settings on every call rather than passed in, so changing the look
        // in settings and calling ApplyTheme(IsDark) rebuilds everything.
        var look = global::App.Cameras.UserSettings.Current.Look;
        // Override pairs replace base values by key; looks without a case in GetLookOverrides get
        // an empty array and keep the base table unchanged.
        foreach (var (key, value) in GetLookOverrides(look, dark))
            palette[key] = value;
        // These five keys form a ramp from the StringAt277 entry through Ll to StringAt278, with
        // averaged midpoints between neighbours; because they run after the overrides, the ramp
        // follows the look. For channels 200 and 100 the midpoint channel is 150; for 255 and 0 it
        // is 127, since MidColor truncates.
        palette[StringTable.aHR()] = palette[StringTable.StringAt277()];
        palette[StringTable.aHr()] = MidColor(palette[StringTable.StringAt277()], palette[StringTable.Ll()]);
        palette[StringTable.aHS()] = palette[StringTable.Ll()];
        palette[StringTable.aHs()] = MidColor(palette[StringTable.Ll()], palette[StringTable.StringAt278()]);
        palette[StringTable.aHT()] = palette[StringTable.StringAt278()];
        // Picks the two tones for aHX() and aHx(); HighContrast ignores the dark flag, and Compact
        // converts members u and V of d when dark or of D when light through ToHex.
        var (firstTone, secondTone) = look switch
        {
            InterfaceLook.HighContrast => (StringTable.aHt(), StringTable.aHU()),
            InterfaceLook.Monochrome => dark
                ? (StringTable.aHe(), StringTable.aHU())
                : (StringTable.aHu(), StringTable.aHe()),
            InterfaceLook.Compact => dark
                ? (ToHex(global::App.Cameras.d.u), ToHex(global::App.Cameras.d.V))
                : (ToHex(global::App.Cameras.D.u), ToHex(global::App.Cameras.D.V)),
            _ => dark
                ? (StringTable.aHW(), StringTable.aHw())
                : (StringTable.aHV(), StringTable.aHv()),
        };
        palette[StringTable.aHX()] = firstTone;
        palette[StringTable.aHx()] = secondTone;
        // Text na akcentu: bílá nebo černá podle lepšího kontrastu.
        palette[StringTable.aGg()] = ContrastRatio(StringTable.aHe(), palette[StringTable.StringAt277()])
            >= ContrastRatio(StringTable.aHU(), palette[StringTable.StringAt277()])
            ? StringTable.aHe()
            : StringTable.aHU();
        // Glass, Metal and Neumorphism skip the fixed state colors and reuse the three ramp
        // entries instead; Monochrome is tested first in each of the three expressions below, so
        // its own values win regardless of this flag.
        var useStateColors = look is not (InterfaceLook.Glass or InterfaceLook.Metal or InterfaceLook.Neumorphism);
        palette[StringTable.aHY()] = look == InterfaceLook.Monochrome
            ? (dark ? StringTable.ahA() : StringTable.aHz())
            : useStateColors ? (dark ? StringTable.aHZ() : StringTable.aHy()) : palette[StringTable.StringAt277()];
        palette[StringTable.aha()] = look == InterfaceLook.Monochrome
            ? (dark ? StringTable.ahc() : StringTable.ahC())
            : useStateColors ? (dark ? StringTable.ahb() : StringTable.ahB()) : palette[StringTable.Ll()];
        palette[StringTable.ahD()] = look == InterfaceLook.Monochrome
            ? (dark ? StringTable.aHe() : StringTable.aHU())
            : useStateColors ? (dark ? StringTable.ahE() : StringTable.ahd()) : palette[StringTable.StringAt278()];
        // For HighContrast and Monochrome this entry and ahG() copy palette values that their
        // overrides already set; Compact copies other palette entries, while Fluent and the
        // remaining looks use fixed values.
        palette[StringTable.ahe()] = look is InterfaceLook.HighContrast or InterfaceLook.Monochrome
            ? palette[StringTable.StringAt330()]
            : look switch
            {
                InterfaceLook.Compact => palette[StringTable.aHI()],
                InterfaceLook.Fluent => StringTable.ahf(),
                _ => StringTable.ahF(),
            };
        palette[StringTable.ahG()] = look is InterfaceLook.HighContrast or InterfaceLook.Monochrome
            ? palette[StringTable.aEP()]
            : look switch
            {
                InterfaceLook.Compact => palette[StringTable.StringAt17()],
                InterfaceLook.Fluent => StringTable.ahH(),
                _ => StringTable.ahg(),
            };
        // Every branch yields seven colors, so indexes run from 0 to 6; Compact takes them from
        // members of D even in dark mode, Monochrome varies by the flag and the default branch
        // ignores it.
        var status = look switch
        {
            InterfaceLook.Compact => new[]
            {
                ToHex(global::App.Cameras.D.Z), ToHex(global::App.Cameras.D.z), ToHex(global::App.Cameras.D.aA),
                ToHex(global::App.Cameras.D.aa), ToHex(global::App.Cameras.D.aB), ToHex(global::App.Cameras.D.ab),
                ToHex(global::App.Cameras.D.aC),
            },
            InterfaceLook.Monochrome => dark
                ? new[] { StringTable.aHe(), StringTable.ahN(), StringTable.ahn(), StringTable.ahO(), StringTable.aho(), StringTable.ahL(), StringTable.ahP() }
                : new[] { StringTable.aHu(), StringTable.ahk(), StringTable.ahf(), StringTable.ahL(), StringTable.ahl(), StringTable.ahM(), StringTable.ahm() },
            _ => new[] { StringTable.ahh(), StringTable.ahI(), StringTable.ahi(), StringTable.aHZ(), StringTable.ahJ(), StringTable.ahj(), StringTable.ahK() },
        };
        // Each status color is stored twice: as a hex palette entry under RG() plus the index,
        // which the loop below turns into a brush, and directly as a Color under ahp() plus the
        // index. For j = 3 the keys are those two prefixes followed by "3".
        for (int j = 0; j < status.Length; j++)
        {
            palette[$"{StringTable.RG()}{j}"] = status[j];
            Application.Current.Resources[$"{StringTable.ahp()}{j}"]
                = (Color)ColorConverter.ConvertFromString(status[j]);
        }
        // Every palette entry, including the status and derived ones, becomes a fresh
        // SolidColorBrush under its own key; these brushes are not frozen, unlike the gradients
        // and shadows built by Gradient and Shadow.
        foreach (var (key, value) in palette)
            Application.Current.Resources[key]
                = new SolidColorBrush((Color)ColorConverter.ConvertFromString(value));

        // ApplyEffects reads hex values from the palette but also falls back to brushes already in
        // Resources, so it must follow the loop above.
        ApplyEffects(dark, look, palette);
        // Corner radii get the same resource dictionary and look, so they change together with the
        // colors on each call.
        CornerRadiusThemes.ApplyCornerRadii(Application.Current.Resources, look);

        // Systémové barvy (výběr textu, okno) převezmou barvy z palety.
        var resources = Application.Current.Resources;
        // Each system key receives the very brush object stored under the palette key, so these
        // assignments must come after the brush loop; placed earlier, they would pick up the
        // previous call's brushes.
        resources[SystemColors.HighlightBrushKey]                      = resources[StringTable.oc()];
        resources[SystemColors.HighlightTextBrushKey]                  = resources[StringTable.sm()];
        resources[SystemColors.HotTrackBrushKey]                       = resources[StringTable.aEP()];
        resources[SystemColors.InactiveSelectionHighlightBrushKey]     = resources[StringTable.aeI()];
        resources[SystemColors.InactiveSelectionHighlightTextBrushKey] = resources[StringTable.En()];
        resources[SystemColors.WindowBrushKey]                         = resources[StringTable.LV()];
        resources[SystemColors.WindowTextBrushKey]                     = resources[StringTable.En()];
        resources[SystemColors.ControlTextBrushKey]                    = resources[StringTable.En()];
        // Incremented before Changed fires, so a handler that compares Version sees the new
        // generation; Changed is skipped when nobody has subscribed.
        Version++;
        Changed?.Invoke();
        // Queued rather than called, so BorderClipping.ApplyToWindows runs after this method
        // returns, once the dispatcher reaches Loaded priority.
        Application.Current.Dispatcher.BeginInvoke(
            new Action(BorderClipping.ApplyToWindows), DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Vrací (klíč, hex) páry, které přepíší základní paletu pro daný vzhled;
    /// pro ostatní vzhledy vrací prázdnou sadu.
    /// </summary>
    private static (string key, string hex)[] GetLookOverrides(InterfaceLook look, bool dark) => look switch
    {
        InterfaceLook.HighContrast => dark
            ? new (string, string)[]
            {
                (StringTable.aHb(), StringTable.aHU()), (StringTable.LV(), StringTable.aHU()), (StringTable.En(), StringTable.aHe()),
                (StringTable.StringAt17(), StringTable.aHe()), (StringTable.fH(), StringTable.aHU()), (StringTable.StringAt330(), StringTable.aHe()),
                (StringTable.aHI(), StringTable.aHe()), (StringTable.aEP(), StringTable.aHt()), (StringTable.fh(), StringTable.aHe()),
                (StringTable.aHL(), StringTable.aHU()), (StringTable.oo(), StringTable.aHt()), (StringTable.aeI(), StringTable.aht()),
                (StringTable.sF(), StringTable.ahU()), (StringTable.StringAt277(), StringTable.ahu()), (StringTable.Ll(), StringTable.ahV()),
                (StringTable.StringAt278(), StringTable.ahv()),
            }
            : new (string, string)[]
            {
                (StringTable.aHb(), StringTable.aHe()), (StringTable.LV(), StringTable.aHe()), (StringTable.En(), StringTable.aHU()),
                (StringTable.StringAt17(), StringTable.aHU()), (StringTable.fH(), StringTable.aHe()), (StringTable.StringAt330(), StringTable.aHU()),
                (StringTable.aHI(), StringTable.aHU()), (StringTable.aEP(), StringTable.ahQ()), (StringTable.fh(), StringTable.aHU()),
                (StringTable.aHL(), StringTable.aHe()), (StringTable.oo(), StringTable.ahq()), (StringTable.aeI(), StringTable.ahR()),
                (StringTable.sF(), StringTable.ahr()), (StringTable.StringAt277(), StringTable.ahS()), (StringTable.Ll(), StringTable.ahs()),
                (StringTable.StringAt278(), StringTable.ahT()),
            },
        InterfaceLook.ColorBlind => dark
            ? new (string, string)[]
            {
                (StringTable.StringAt277(), StringTable.ahx()), (StringTable.Ll(), StringTable.ahY()), (StringTable.StringAt278(), StringTable.ahy()),
                (StringTable.oo(), StringTable.ahy()),
            }
            : new (string, string)[]
            {
                (StringTable.StringAt277(), StringTable.ahW()), (StringTable.Ll(), StringTable.ahw()), (StringTable.StringAt278(), StringTable.ahX()),
                (StringTable.oo(), StringTable.ahX()),
            },
        InterfaceLook.Monochrome => dark
            ? new (string, string)[]
            {
                (StringTable.aHb(), StringTable.aHu()), (StringTable.LV(), StringTable.aIE()), (StringTable.En(), StringTable.aHe()),
                (StringTable.StringAt17(), StringTable.aIa()), (StringTable.fH(), StringTable.aIC()), (StringTable.StringAt330(), StringTable.ahz()),
                (StringTable.aHI(), StringTable.ahL()), (StringTable.aEP(), StringTable.aHe()), (StringTable.fh(), StringTable.ahC()),
                (StringTable.aHL(), StringTable.aIe()), (StringTable.oc(), StringTable.ahA()), (StringTable.sm(), StringTable.aHU()),
                (StringTable.oo(), StringTable.aHe()), (StringTable.aeI(), StringTable.aIF()), (StringTable.sF(), StringTable.aIf()),
                (StringTable.StringAt277(), StringTable.aHe()), (StringTable.Ll(), StringTable.aIG()), (StringTable.StringAt278(), StringTable.aHe()),
            }
            : new (string, string)[]
            {
                (StringTable.aHb(), StringTable.ahZ()), (StringTable.LV(), StringTable.aHe()), (StringTable.En(), StringTable.aHu()),
                (StringTable.StringAt17(), StringTable.ahz()), (StringTable.fH(), StringTable.aIA()), (StringTable.StringAt330(), StringTable.aIa()),
                (StringTable.aHI(), StringTable.aIB()), (StringTable.aEP(), StringTable.aHU()), (StringTable.fh(), StringTable.aIb()),
                (StringTable.aHL(), StringTable.aHe()), (StringTable.oc(), StringTable.aIC()), (StringTable.sm(), StringTable.aHe()),
                (StringTable.oo(), StringTable.aHu()), (StringTable.aeI(), StringTable.aIc()), (StringTable.sF(), StringTable.aID()),
                (StringTable.StringAt277(), StringTable.aHu()), (StringTable.Ll(), StringTable.aId()), (StringTable.StringAt278(), StringTable.aHU()),
            },
        InterfaceLook.Fluent => dark
            ? new (string, string)[]
            {
                (StringTable.aHb(), StringTable.aIl()), (StringTable.LV(), StringTable.aIC()), (StringTable.En(), StringTable.aHe()),
                (StringTable.StringAt17(), StringTable.aIa()), (StringTable.fH(), StringTable.aIM()), (StringTable.StringAt330(), StringTable.aIm()),
                (StringTable.aHI(), StringTable.ahP()), (StringTable.fh(), StringTable.aIN()), (StringTable.aHL(), StringTable.aIn()),
                (StringTable.sF(), StringTable.aIO()), (StringTable.StringAt277(), StringTable.aIo()),
            }
            : new (string, string)[]
            {
                (StringTable.aHb(), StringTable.aIg()), (StringTable.LV(), StringTable.aIH()), (StringTable.En(), StringTable.aIh()),
                (StringTable.StringAt17(), StringTable.aII()), (StringTable.fH(), StringTable.aIi()), (StringTable.StringAt330(), StringTable.aIJ()),
                (StringTable.aHI(), StringTable.aIj()), (StringTable.fh(), StringTable.aIK()), (StringTable.aHL(), StringTable.aHe()),
                (StringTable.sF(), StringTable.aIA()), (StringTable.StringAt277(), StringTable.aIk()), (StringTable.Ll(), StringTable.aIL()),
            },
        InterfaceLook.Compact => dark
            ? new (string, string)[]
            {
                (StringTable.aHb(), ToHex(global::App.Cameras.d.A)), (StringTable.LV(), ToHex(global::App.Cameras.d.a)), (StringTable.En(), ToHex(global::App.Cameras.d.D)),
                (StringTable.StringAt17(), ToHex(global::App.Cameras.d.F)), (StringTable.fH(), ToHex(global::App.Cameras.d.B)), (StringTable.StringAt330(), ToHex(global::App.Cameras.d.f)),
                (StringTable.aHI(), ToHex(global::App.Cameras.d.G)), (StringTable.aEP(), ToHex(global::App.Cameras.d.g)), (StringTable.fh(), ToHex(global::App.Cameras.d.c)),
                (StringTable.aHL(), ToHex(global::App.Cameras.d.v)), (StringTable.oc(), ToHex(global::App.Cameras.D.g)), (StringTable.sm(), ToHex(global::App.Cameras.D.I)),
                (StringTable.oo(), ToHex(global::App.Cameras.d.H)),
                (StringTable.aeI(), ShadeAndMix(ToHex(global::App.Cameras.d.a), 0, ToHex(global::App.Cameras.d.g), 0.10)),
                (StringTable.sF(), Shade(ToHex(global::App.Cameras.d.J), 0.05)),
                (StringTable.StringAt277(), ToHex(global::App.Cameras.d.M)), (StringTable.Ll(), ToHex(global::App.Cameras.d.n)), (StringTable.StringAt278(), ToHex(global::App.Cameras.d.q)),
            }
            : new (string, string)[]
            {
                (StringTable.aHb(), ToHex(global::App.Cameras.D.A)), (StringTable.LV(), ToHex(global::App.Cameras.D.a)), (StringTable.En(), ToHex(global::App.Cameras.D.cnp)),
                (StringTable.StringAt17(), ToHex(global::App.Cameras.D.F)), (StringTable.fH(), ToHex(global::App.Cameras.D.B)), (StringTable.StringAt330(), ToHex(global::App.Cameras.D.f)),
                (StringTable.aHI(), ToHex(global::App.Cameras.D.G)), (StringTable.aEP(), ToHex(global::App.Cameras.D.g)), (StringTable.fh(), ToHex(global::App.Cameras.D.c)),
                (StringTable.aHL(), ToHex(global::App.Cameras.D.v)), (StringTable.oc(), ToHex(global::App.Cameras.D.g)), (StringTable.sm(), ToHex(global::App.Cameras.D.I)),
                (StringTable.oo(), ToHex(global::App.Cameras.D.g)), (StringTable.aeI(), ToHex(global::App.Cameras.D.h)), (StringTable.sF(), ToHex(global::App.Cameras.D.J)),
                (StringTable.StringAt277(), ToHex(global::App.Cameras.D.M)), (StringTable.Ll(), ToHex(global::App.Cameras.D.n)), (StringTable.StringAt278(), ToHex(global::App.Cameras.D.q)),
            },
        _ => Array.Empty<(string key, string hex)>()
    };

    /// <summary>
    /// Three flags drive the results: gradient is set for ThreeD, Metal and Neumorphism; hasShadow
    /// for every look except TwoD and HighContrast; softShadow for Fluent and Compact. Fallbacks
    /// read resources for keys that ApplyTheme has already filled with brushes, and aIz() reads
    /// aIV() set a few lines below.
    /// </summary>
    private static void ApplyEffects(bool dark, InterfaceLook look, IReadOnlyDictionary<string, string> palette)
    {
        var resources = Application.Current.Resources;

        var gradient = look is InterfaceLook.ThreeD or InterfaceLook.Metal or InterfaceLook.Neumorphism;
        var hasShadow = !(look == InterfaceLook.TwoD || look == InterfaceLook.HighContrast);
        var isFluent = look == InterfaceLook.Fluent;
        var softShadow = isFluent || look == InterfaceLook.Compact;
        Brush noneBrush = Brushes.Transparent;
        var surface = palette[StringTable.LV()];
        var secondary = palette[StringTable.StringAt330()];
        var inner = palette[StringTable.fH()];
        // The && applies to the whole is pattern, so shadowColor is StringTable.aIP() only for
        // ThreeD, Mixed or ColorBlind in light mode; it is used only in the light, non-soft branch
        // of agZ().
        var shadowColor = look is InterfaceLook.ThreeD or InterfaceLook.Mixed or InterfaceLook.ColorBlind && !dark
            ? StringTable.aIP()
            : StringTable.aHU();

        // This key and the next three get fixed-stop vertical gradients when gradient is set;
        // otherwise they share the frozen Brushes.Transparent.
        resources[StringTable.aEN()] = gradient
            ? (!dark
                ? Gradient((StringTable.aIp(), 0.0), (StringTable.aIQ(), 0.45), (StringTable.aIq(), 0.6), (StringTable.aIR(), 1.0))
                : Gradient((StringTable.aIr(), 0.0), (StringTable.aIQ(), 0.45), (StringTable.aIq(), 0.6), (StringTable.aIS(), 1.0)))
            : noneBrush;
        resources[StringTable.aIs()] = gradient
            ? (!dark
                ? Gradient((StringTable.aIT(), 0.0), (StringTable.aIq(), 0.45), (StringTable.aIQ(), 0.7), (StringTable.aIt(), 1.0))
                : Gradient((StringTable.aIU(), 0.0), (StringTable.aIq(), 0.45), (StringTable.aIQ(), 0.7), (StringTable.aIu(), 1.0)))
            : noneBrush;
        // Two stops sit at offset 0.5, so this gradient switches colors with a hard edge at the
        // middle instead of blending.
        resources[StringTable.aIV()] = gradient
            ? (!dark
                ? Gradient((StringTable.aIv(), 0.0), (StringTable.aIQ(), 0.5), (StringTable.aIq(), 0.5), (StringTable.aIW(), 1.0))
                : Gradient((StringTable.aIw(), 0.0), (StringTable.aIQ(), 0.5), (StringTable.aIq(), 0.5), (StringTable.aIX(), 1.0)))
            : noneBrush;
        resources[StringTable.aIx()] = gradient
            ? (!dark
                ? Gradient((StringTable.aIY(), 0.0), (StringTable.aIq(), 0.45))
                : Gradient((StringTable.aIy(), 0.0), (StringTable.aIq(), 0.45)))
            : noneBrush;
        // Built from the fH() palette value; without gradient it falls back to the plain brush
        // stored under fH(). With a channel of 100, Shade(inner, 0.45) gives 100 + 155 × 0.45 =
        // 169.75, rounded to 170, and Shade(inner, -0.03) gives 97.
        resources[StringTable.aIZ()] = gradient
            ? (!dark
                ? Gradient((Shade(inner, 0.45), 0.0), (Shade(inner, -0.03), 1.0))
                : Gradient((Shade(inner, 0.08), 0.0), (Shade(inner, -0.15), 1.0)))
            : resources[StringTable.fH()];

        // Only looks with a full, non-soft shadow get lit surfaces; the rest reuse the solid
        // brushes under LV() and StringAt330(). In the light case a surface channel of 200 starts
        // at Shade 0.6, which is 233, and ends at Shade -0.02, which is 196.
        var litSurface = hasShadow && !softShadow;
        resources[StringTable.qc()] = litSurface
            ? (!dark
                ? Gradient((Shade(surface, 0.6), 0.0), (surface, 0.3), (Shade(surface, -0.02), 1.0))
                : Gradient((Shade(surface, 0.06), 0.0), (surface, 0.3), (Shade(surface, -0.15), 1.0)))
            : resources[StringTable.LV()];
        resources[StringTable.qD()] = litSurface
            ? (!dark
                ? Gradient((secondary, 0.0), (Shade(secondary, -0.16), 1.0))
                : Gradient((Shade(secondary, 0.22), 0.0), (secondary, 1.0)))
            : resources[StringTable.StringAt330()];

        // Without a shadow the resource is set to null rather than removed, so the key stays
        // present; soft and full shadows differ only in blur, depth and opacity.
        resources[StringTable.agZ()] = !hasShadow
            ? null
            : softShadow
                ? (dark ? Shadow(StringTable.aHU(), 12, 3, 0.55) : Shadow(StringTable.aHU(), 10, 2, 0.12))
                : (dark ? Shadow(StringTable.aHU(), 26, 7, 0.8) : Shadow(shadowColor, 22, 5, 0.14));
        resources[StringTable.aEn()] = !hasShadow
            ? null
            : softShadow
                ? (dark ? Shadow(StringTable.aHU(), 12, 4, 0.6) : Shadow(StringTable.aHU(), 10, 3, 0.18))
                : (dark ? Shadow(StringTable.aHU(), 18, 5, 0.75) : Shadow(StringTable.aHU(), 14, 4, 0.24));

        // Non-Fluent looks reuse whatever aIV() received, a gradient or the transparent brush, so
        // this assignment must stay after that one.
        resources[StringTable.aIz()] = isFluent
            ? (!dark
                ? Gradient((StringTable.aIq(), 0.0), (StringTable.aIq(), 0.88), (StringTable.aiA(), 1.0))
                : Gradient((StringTable.aia(), 0.0), (StringTable.aIQ(), 0.12), (StringTable.aIQ(), 1.0)))
            : resources[StringTable.aIV()];
        // Set for every look, including TwoD and HighContrast, which otherwise get no shadow.
        resources[StringTable.aiB()] = dark ? Shadow(StringTable.aHU(), 5, 1.5, 0.85)
                                            : Shadow(StringTable.aHU(), 4, 1.5, 0.5);
    }

    /// <summary>
    /// The alpha of the System.Drawing.Color is dropped; the result joins the qX() prefix with R, G
    /// and B each formatted by aib(), and must be parseable by ColorConverter for the later
    /// conversions.
    /// </summary>
    private static string ToHex(System.Drawing.Color color)
        => StringTable.qX() + color.R.ToString(StringTable.aib()) + color.G.ToString(StringTable.aib())
                   + color.B.ToString(StringTable.aib());

    /// <summary>
    /// Shades the base first, then moves each channel the fraction weight toward otherHex; the one
    /// caller passes shade 0, which leaves the base as is. With a base channel of 200, a target of
    /// 100 and weight 0.10, the channel becomes 190. Alpha from either input is not carried over.
    /// </summary>
    private static string ShadeAndMix(string baseHex, double shade, string otherHex, double weight)
    {
        var from = (Color)ColorConverter.ConvertFromString(Shade(baseHex, shade));
        var to = (Color)ColorConverter.ConvertFromString(otherHex);

        return StringTable.qX()
            + Mix(from.R, to.R).ToString(StringTable.aib())
            + Mix(from.G, to.G).ToString(StringTable.aib())
            + Mix(from.B, to.B).ToString(StringTable.aib());

        // Math.Round uses its default midpoint rounding to even, so 12.5 becomes 12; weights from
        // 0 to 1 keep the result within a byte.
        byte Mix(byte source, byte target) => (byte)Math.Round(source + (target - source) * weight);
    }

    /// <summary>
    /// Averages each channel with integer division, so 255 and 0 give 127; alpha is dropped.
    /// </summary>
    private static string MidColor(string firstHex, string secondHex)
    {
        var first = (Color)ColorConverter.ConvertFromString(firstHex);
        var second = (Color)ColorConverter.ConvertFromString(secondHex);

        return StringTable.qX()
            + ((first.R + second.R) / 2).ToString(StringTable.aib())
            + ((first.G + second.G) / 2).ToString(StringTable.aib())
            + ((first.B + second.B) / 2).ToString(StringTable.aib());
    }

    /// <summary>
    /// Symmetric in its arguments and ranges from 1 for equal luminance to 21 for luminance 1
    /// against 0, since (1 + 0.05) / (0 + 0.05) = 21. ApplyTheme uses it to pick whichever of aHe()
    /// and aHU() scores higher against the StringAt277 entry, with ties going to aHe().
    /// </summary>
    private static double ContrastRatio(string firstHex, string secondHex)
    {
        var first = RelativeLuminance(firstHex);
        var second = RelativeLuminance(secondHex);

        return (Math.Max(first, second) + 0.05) / (Math.Min(first, second) + 0.05);
    }

    /// <summary>
    /// A positive amount moves each channel that fraction of the way to 255; a negative one scales
    /// it toward 0. Channel 200 with 0.22 becomes 212.1, rounded to 212; with -0.16 it becomes 168.
    /// Callers here pass amounts between -0.16 and 0.6, which keeps every channel within 0 to 255.
    /// </summary>
    private static string Shade(string hex, double amount)
    {
        var color = (Color)ColorConverter.ConvertFromString(hex);

        return StringTable.qX()
            + ShadeChannel(color.R).ToString(StringTable.aib())
            + ShadeChannel(color.G).ToString(StringTable.aib())
            + ShadeChannel(color.B).ToString(StringTable.aib());

        byte ShadeChannel(byte channel)
            => (byte)Math.Round(amount >= 0 ? channel + (255 - channel) * amount : channel * (1 + amount));
    }

    /// <summary>
    /// Stops are added in the given order along a top-to-bottom axis in relative coordinates, so
    /// the gradient scales with the element it paints; freezing makes the brush read-only and
    /// usable across threads.
    /// </summary>
    private static LinearGradientBrush Gradient(params (string hex, double at)[] stops)
    {
        var brush = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(0, 1),
        };
        foreach (var (hex, at) in stops) brush.GradientStops.Add(new GradientStop(
            (Color)ColorConverter.ConvertFromString(hex), at));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Direction 270 casts the shadow straight down, offset by ShadowDepth; the effect is frozen
    /// like the gradients.
    /// </summary>
    private static DropShadowEffect Shadow(string hex, double blurRadius, double depth, double opacity)
    {
        var effect = new DropShadowEffect
        {
            Color = (Color)ColorConverter.ConvertFromString(hex),
            BlurRadius = blurRadius, ShadowDepth = depth, Opacity = opacity, Direction = 270,
        };
        effect.Freeze();
        return effect;
    }

    /// <summary>
    /// The JSON goes to a temporary file next to the target, which is then moved over it, so an
    /// interrupted write leaves the previous file intact. Exceptions from writing or moving are not
    /// caught here, unlike in LoadTheme, and only IsDark is saved.
    /// </summary>
    public static void SaveTheme()
    {
        var path = Path.Combine(CaltaRio.App.App.DataRoot, StringTable.aHB());
        var tempPath = path + StringTable.di();
        File.WriteAllText(tempPath,
            JsonSerializer.Serialize(new ThemeState(IsDark)));
        File.Move(tempPath, path, true);
    }

    /// <summary>
    /// Weights the linearized channels with the sRGB luminance coefficients, which sum to 1, so the
    /// result runs from 0 for all channels at 0 to 1 for all at 255; alpha is ignored. A color with
    /// only red at 255 gives 0.2126.
    /// </summary>
    internal static double RelativeLuminance(string hex)
    {
        var color = (Color)ColorConverter.ConvertFromString(hex);
        return 0.2126 * LinearizeChannel(color.R) + 0.7152 * LinearizeChannel(color.G) + 0.0722 * LinearizeChannel(color.B);
    }

    /// <summary>
    /// Converts an 8-bit channel to linear light with the sRGB transfer curve: channel 10 is
    /// 0.0392, under the 0.03928 threshold, so it becomes about 0.00304; channel 128 is 0.502,
    /// giving ((0.502 + 0.055) / 1.055)^2.4 ≈ 0.216.
    /// </summary>
    internal static double LinearizeChannel(byte channel)
    {
        var value = channel / 255.0;
        return value <= 0.03928 ? value / 12.92 : Math.Pow((value + 0.055) / 1.055, 2.4);
    }
}
