using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace CaltaRio.App;

/// <summary>True when a button's content is a single icon with no label — a
/// one- or two-character string with no letter or digit, e.g. "⌂", "✕", "◀▶".
/// Runs with text ("Find …", "F3 ◀") keep their label. The Frameless attached
/// property marks a button explicitly.</summary>
public sealed class IconOnly : IValueConverter
{
    public static readonly IconOnly Converter = new();

    /// <summary>The explicit marker, set in markup or with SetFrameless.</summary>
    public static readonly DependencyProperty FramelessProperty =
        DependencyProperty.RegisterAttached(Localization.StringTable.sI(), typeof(bool), typeof(IconOnly),
            new FrameworkPropertyMetadata(false));

    /// <summary>The detection predicate; reads nicely at call sites.</summary>
    public static bool Is(object? content) =>
        content is string text &&
        text.Trim() is { Length: >= 1 and <= 2 } trimmed &&
        !trimmed.Any(char.IsLetterOrDigit);

    public static bool GetFrameless(DependencyObject element) =>
        (bool)element.GetValue(FramelessProperty);

    public static void SetFrameless(DependencyObject element, bool value) =>
        element.SetValue(FramelessProperty, value);

    /// <summary>
    /// Any non-string value, including null, converts to false.
    /// </summary>
    public object Convert(object value, Type targetType, object? parameter,
        System.Globalization.CultureInfo culture) => Is(value);

    /// <summary>
    /// One-way only. A TwoWay binding would throw here.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object? parameter,
        System.Globalization.CultureInfo culture) => throw new NotSupportedException();
}
