/*
 * Converts a value to true when its text starts with a listed prefix as a whole word, or, with
 * GlyphsToo set, when its extracted text has no letters.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace CaltaRio.App;

public sealed class RedActionConverter :
    System.Windows.Data.IValueConverter
{
    bool glyphsToo;

    public bool GlyphsToo
    {
        get => glyphsToo;
        set => glyphsToo = value;
    }

    public object Convert(
        object value,
        Type   targetType,
        object parameter,
        CultureInfo culture)
        => global::App.Cameras.TextHelpers.MatchesWordPrefix(value) ||
           (GlyphsToo && value is not null && !global::App.Cameras.TextHelpers.HasLetters(value));

    /// <summary>
    /// One-way only: Binding.DoNothing leaves the binding source unchanged.
    /// </summary>
    public object ConvertBack(
        object value,
        Type   targetType,
        object parameter,
        CultureInfo culture)
        => System.Windows.Data.Binding.DoNothing;
}
