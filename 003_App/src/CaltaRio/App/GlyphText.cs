/*
 * Shows a label as an optional glyph followed by text in a horizontal stack. Setting Label runs
 * ApplyLabel, which asks GlyphRegistry.TrySplit for a glyph key and the rest of the label. It then
 * shows, hides and spaces the two children to match. The icon's brush is bound to the inner
 * TextBlock, so whatever brush reaches that TextBlock, inherited or set through TextBrush, also
 * colours the glyph.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace CaltaRio.App;

/// <summary>A GlyphIcon beside its text, a 6-pixel gap when there is text; the
/// glyph takes the text's Foreground (TextBrush overrides).</summary>
public sealed class GlyphText : StackPanel
{
    public static readonly DependencyProperty LabelProperty =
        DependencyProperty.Register(Localization.StringTable.StringAt218(), typeof(object), typeof(GlyphText),
            new PropertyMetadata(null, static (d, _) => ((GlyphText)d).ApplyLabel()));

    private readonly GlyphIcon _icon = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _text = new() { VerticalAlignment = VerticalAlignment.Center };

    public GlyphText()
    {
        Orientation = Orientation.Horizontal;
        VerticalAlignment = VerticalAlignment.Center;
        // Binding to the TextBlock rather than to this panel lets a brush set only on _text reach
        // the icon too.
        _icon.SetBinding(GlyphIcon.ForegroundProperty,
            new Binding(Localization.StringTable.Sn()) { Source = _text });
        Children.Add(_icon);
        Children.Add(_text);
    }

    /// <summary>Label naming a glyph and its text; a non-string value renders
    /// as its string form.</summary>
    public object? Label { get => GetValue(LabelProperty); set => SetValue(LabelProperty, value); }

    /// <summary>Brush for the text and the glyph; unset inherits.</summary>
    public static readonly DependencyProperty TextBrushProperty =
        DependencyProperty.Register(Localization.StringTable.sh(), typeof(Brush), typeof(GlyphText),
            new PropertyMetadata(null, static (d, _) => ((GlyphText)d).ApplyTextBrush()));

    public GlyphIcon Icon => _icon;
    public TextBlock Text => _text;

    public Brush? TextBrush { get => (Brush?)GetValue(TextBrushProperty); set => SetValue(TextBrushProperty, value); }

    private void ApplyLabel()
    {
        // A null Label falls back to the string-table default instead of throwing.
        var key = Label?.ToString() ?? Localization.StringTable.StringAt2();
        if (Playback.GlyphRegistry.TrySplit(key, out var icon, out var label))
        {
            _icon.Key = icon;
            _icon.Visibility = Visibility.Visible;
            _text.Text = label;
            // A glyph with no remaining text collapses the TextBlock and drops the 6-pixel gap, so
            // the panel holds just the icon.
            _text.Visibility = label.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            _text.Margin = new Thickness(label.Length == 0 ? 0 : 6, 0, 0, 0);
        }
        else
        {
            // Resetting Key as well as collapsing the icon stops an earlier glyph from lingering
            // when a later label has none.
            _icon.Key = Localization.StringTable.StringAt2();
            _icon.Visibility = Visibility.Collapsed;
            _text.Text = key;
            _text.Visibility = Visibility.Visible;
            _text.Margin = new Thickness(0);
        }
    }

    private void ApplyTextBrush()
    {
        // Clearing the value, rather than setting null, lets _text inherit Foreground again, and
        // the icon follows through the binding.
        if (TextBrush is null)
            _text.ClearValue(TextBlock.ForegroundProperty);
        else
            _text.Foreground = TextBrush;
    }
}
