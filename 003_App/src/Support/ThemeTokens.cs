namespace Support;

/// <summary>
/// The brush resource keys drawn controls look up by their role: track fill, outline, text, and
/// the accent tones of a filled part and of the text on it.
/// </summary>
internal static class ThemeTokens
{
    public const string Fill = "Fill";
    public const string Outline = "Outline";
    public const string Fg = "Fg";
    public const string Accent2 = "Accent2";
    public const string Accent3 = "Accent3";
}
