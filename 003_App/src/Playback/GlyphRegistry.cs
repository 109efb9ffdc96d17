using Localization;

namespace Playback;

/// <summary>
/// The vector glyphs the program draws, by key: each a filled path in a 16-unit box (even-odd
/// fill, so inner figures cut holes), optionally turned. A label that starts with a glyph key
/// names that glyph and the text after it.
/// </summary>
internal static class GlyphRegistry
{
    internal sealed record Entry(string Key, string Path, double Rotate = 0);

    private const string Circle = "M8,2 A6,6 0 1 1 7.99,2 Z";
    private const string Ring = "M8,2 A6,6 0 1 1 7.99,2 Z M8,4.5 A3.5,3.5 0 1 0 8.01,4.5 Z";
    private const string Disc = "M8,0.5 A7.5,7.5 0 1 1 7.99,0.5 Z";
    private const string Rim = "M8,0.5 A7.5,7.5 0 1 1 7.99,0.5 Z M8,2 A6,6 0 1 0 8.01,2 Z";
    private const string Warning = "M8,0.8 L15.5,14.5 L0.5,14.5 Z M7.1,5.2 L8.9,5.2 L8.6,10.2 L7.4,10.2 Z M7.1,11.4 L8.9,11.4 L8.9,13.2 L7.1,13.2 Z";
    private const string Cross = Disc + " M4.6,5.9 L5.9,4.6 L8,6.7 L10.1,4.6 L11.4,5.9 L9.3,8 L11.4,10.1 L10.1,11.4 L8,9.3 L5.9,11.4 L4.6,10.1 L6.7,8 Z";
    private const string Question = Rim + " M5.5,6.2 C5.5,3.3 10.5,3.3 10.5,6.2 C10.5,7.8 8.8,8 8.8,9.6 L7.2,9.6 C7.2,7.4 9,7.2 9,6.2 C9,4.9 7,4.9 7,6.2 Z M7.2,10.7 L8.8,10.7 L8.8,12.3 L7.2,12.3 Z";
    private const string Info = Rim + " M7.2,7 L8.8,7 L8.8,12 L7.2,12 Z M7.2,4 L8.8,4 L8.8,5.6 L7.2,5.6 Z";
    private const string Restart = "M8,1 A7,7 0 1 0 15,8 L13,8 A5,5 0 1 1 8,3 L8,5.5 L11.5,2 L8,-1.5 Z";
    private const string Camera = "M1,4 L11,4 L11,12 L1,12 Z M11.5,7 L15,4.5 L15,11.5 L11.5,9 Z";
    private const string Play = "M4,2 L14,8 L4,14 Z";
    private const string Square = "M3,3 L13,3 L13,13 L3,13 Z";
    private const string Hexagon = "M8,1 L14,4.5 L14,11.5 L8,15 L2,11.5 L2,4.5 Z";
    private const string Bars = "M2,9 L5,9 L5,14 L2,14 Z M6.5,5 L9.5,5 L9.5,14 L6.5,14 Z M11,2 L14,2 L14,14 L11,14 Z";
    private const string Gear = "M7,0.5 L9,0.5 L9.5,3 L11.6,2 L13,3.4 L12,5.5 L14.5,6 L14.5,8 L14.5,10 L12,10.5 L13,12.6 L11.6,14 L9.5,13 L9,15.5 L7,15.5 L6.5,13 L4.4,14 L3,12.6 L4,10.5 L1.5,10 L1.5,6 L4,5.5 L3,3.4 L4.4,2 L6.5,3 Z M8,5.5 A2.5,2.5 0 1 0 8.01,5.5 Z";
    private const string Folder = "M1,3 L6,3 L7.5,5 L15,5 L15,13 L1,13 Z";
    private const string Person = "M8,1.5 A3,3 0 1 1 7.99,1.5 Z M2,14.5 C2,9 14,9 14,14.5 Z";
    private const string Key = "M4.5,4 A4,4 0 1 1 4.49,4 Z M4.5,6.5 A1.5,1.5 0 1 0 4.51,6.5 Z M7.5,7 L15,7 L15,9.5 L13.5,9.5 L13.5,11 L11.5,11 L11.5,9.5 L7.5,9.5 Z";
    private const string Document = "M3,1 L10,1 L13,4 L13,15 L3,15 Z M5,6 L11,6 L11,7 L5,7 Z M5,9 L11,9 L11,10 L5,10 Z M5,12 L9,12 L9,13 L5,13 Z";
    private const string Clock = Rim + " M7.3,3.5 L8.7,3.5 L8.7,7.6 L11.5,9.2 L10.8,10.4 L7.3,8.4 Z";

    /// <summary>Every glyph, keyed by the names the code draws them under.</summary>
    internal static readonly IReadOnlyList<Entry> All =
    [
        new(StringTable.aDM(), Warning),
        new(StringTable.aDm(), Cross),
        new(StringTable.aDN(), Question),
        new(StringTable.abW(), Info),
        new(StringTable.aCa(), Circle),
        new(StringTable.RG(), Ring),
        new(StringTable.aCb(), Restart),
        new(StringTable.RecordGlyphKey(), Circle),
        new(StringTable.ErrorGlyphKey(), Warning),
        new(StringTable.StatusGlyphKey(), Camera),
        new(StringTable.PlayGlyph(), Play),
        new(StringTable.StringAt548(), Camera),
        // The guide's chapter tiles and steps.
        new(StringTable.StringAt2892(), Play),
        new(StringTable.StringAt2894(), Square, 45),
        new(StringTable.StringAt2896(), Folder),
        new(StringTable.StringAt2899(), Gear),
        new(StringTable.StringAt2902(), Document),
        new(StringTable.StringAt2904(), Key),
        new(StringTable.StringAt2906(), Hexagon),
        new(StringTable.StringAt2907(), Person),
        new(StringTable.StringAt2909(), Bars),
        new(StringTable.StringAt2910(), Clock),
        new(StringTable.StringAt2913(), Square),
        new(StringTable.StringAt2915(), Info),
    ];

    /// <summary>
    /// Splits a label into the glyph key it starts with and the text after it (without the
    /// separating spaces). False when the label starts with no known key, or the key runs straight
    /// into more text.
    /// </summary>
    internal static bool TrySplit(string text, out string icon, out string label)
    {
        // The longest key is tried first, so a key that begins another never shadows it.
        foreach (var entry in All.OrderByDescending(e => e.Key.Length))
        {
            var key = entry.Key;
            if (key.Length == 0 || !text.StartsWith(key, StringComparison.Ordinal))
                continue;
            if (text.Length > key.Length && text[key.Length] != ' ')
                continue;
            icon = key;
            label = text[key.Length..].TrimStart(' ');
            return true;
        }
        icon = string.Empty;
        label = text;
        return false;
    }
}
