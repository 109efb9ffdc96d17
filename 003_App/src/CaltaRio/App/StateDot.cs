using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Localization;

namespace CaltaRio.App;

/// <summary>
/// A row's state dot: a spinner while connecting, otherwise a glyph in the state's colour,
/// with the state's caption as tooltip and automation name.
/// </summary>
public sealed class StateDot : Grid
{
    /// <summary>
    /// The row state shown by the dot.
    /// </summary>
    public static readonly DependencyProperty StateProperty =
        DependencyProperty.Register(
            StringTable.StringAt222(),
            typeof(RowState),
            typeof(StateDot),
            new FrameworkPropertyMetadata(RowState.None, (d, _) => ((StateDot)d).Refresh()));

    /// <summary>
    /// The row state shown by the dot.
    /// </summary>
    public RowState State { get => (RowState)GetValue(StateProperty); set => SetValue(StateProperty, value); }

    // The spinner and the glyph are stacked in the dot's square.
    private readonly ConnectingSpinner _ring = new() { Width = 11, Height = 11, Visibility = Visibility.Collapsed };

    private readonly GlyphIcon _shape = new() { Size = 10, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };

    public StateDot()
    {
        Width = 11;
        Height = 11;
        Focusable = false;
        Children.Add(_ring);
        Children.Add(_shape);
        // Applies the default state, since the change callback does not fire for the initial
        // value.
        Refresh();
    }

    private void Refresh()
    {
        // The spinner shows only while connecting; the glyph key for that state is the empty
        // string, so the glyph is hidden.
        _ring.Visibility = State == RowState.Connecting ? Visibility.Visible : Visibility.Collapsed;

        (string glyphKey, string brushKey, string caption) = State switch
        {
            RowState.Online => (StringTable.aCa(), StringTable.StringAt277(), StringTable.aGr()),
            RowState.Offline => (StringTable.RG(), StringTable.StringAt278(), StringTable.aGS()),
            RowState.AuthFailed => (StringTable.aDM(), StringTable.Ll(), StringTable.dx().TrimEnd('.')),
            RowState.Restarting => (StringTable.aCb(), StringTable.StringAt17(), StringTable.aGs()),
            RowState.Unchecked => (StringTable.RG(), StringTable.StringAt17(), StringTable.aGT()),
            RowState.Connecting => (StringTable.StringAt2(), StringTable.StringAt17(), StringTable.RF()),
            _ => (StringTable.StringAt2(), StringTable.StringAt17(), StringTable.StringAt2())
        };

        // An empty glyph key collapses the glyph and keeps the previous key rather than assigning
        // an empty one.
        _shape.Visibility = glyphKey.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (glyphKey.Length > 0)
        {
            _shape.Key = glyphKey;
        }

        // A resource reference, so the colour follows a theme change without a refresh.
        _shape.SetResourceReference(GlyphIcon.ForegroundProperty, brushKey);

        // No tooltip while connecting, but the automation name still carries the caption so screen
        // readers announce the state.
        ToolTip = caption.Length > 0 && State != RowState.Connecting ? caption : null;
        AutomationProperties.SetName(this, caption);
    }
}
