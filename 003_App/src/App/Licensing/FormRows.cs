/*
 * Builds labelled form rows for panels: AddRow puts one or two captioned controls in a
 * three-column grid, and AddTextRow pairs a caption with a read-only value box from
 * CreateReadOnlyBox. All value boxes share the one chromeless style built by Width, so their text
 * can be selected and copied without the box looking like an input.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Localization;

namespace App.Licensing;

/// <summary>Shared form-row widgets.</summary>
internal static class FormRows
{
    /// <summary>
    /// Built once in the static initializer; a WPF style is sealed on first use and can then be
    /// shared by every value box.
    /// </summary>
    private static readonly Style SelectableText = Width();   // sharable

    /// <summary>One equal-width column per children pair, so labels line up.</summary>
    public static void AddRow(Panel host, string label, Control first,
        string? secondLabel = null, Control? second = null)
    {
        // The label width comes from an application resource, falling back to 190 when it is
        // missing or not a double, plus 34; with no resource each field column is at least 224
        // wide.
        double min = (Application.Current?.TryFindResource(StringTable.StringAt228()) as double?).GetValueOrDefault(190) + 34;
        Grid grid = new();
        grid.ColumnDefinitions.Add(new ColumnDefinition { MinWidth = min });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        // Columns without a width are star-sized, so the two field columns split spare space
        // equally; with no second control the third column may shrink to nothing and the first
        // takes the room.
        grid.ColumnDefinitions.Add(new ColumnDefinition { MinWidth = second == null ? 0 : min });

        Label(grid, label, first, 0);
        if (secondLabel != null && second != null) Label(grid, secondLabel, second, 2);
        host.Children.Add(grid);
    }

    /// <summary>Chromeless TextBox style for mouse selection + Ctrl+C.</summary>
    private static Style Width()
    {
        Style style = new(typeof(TextBox));
        style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
        style.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0)));
        // No outline and no tab stop keep the box out of keyboard navigation, while a mouse click
        // still focuses it, which selection needs.
        style.Setters.Add(new Setter(FrameworkElement.FocusVisualStyleProperty, null));
        style.Setters.Add(new Setter(Control.IsTabStopProperty, false));
        Trigger over = new() { Property = UIElement.IsMouseOverProperty, Value = true };
        // The mouse-over background resolves as a dynamic resource, so it follows a theme switch.
        over.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension(StringTable.sF())));
        style.Triggers.Add(over);
        return style;
    }

    public static TextBox CreateReadOnlyBox(string text, string? tone = null)
    {
        TextBox box = new() { Text = text };
        box.IsReadOnly = true;
        box.Style = SelectableText;
        box.TextWrapping = TextWrapping.Wrap;
        box.Cursor = Cursors.IBeam;
        box.SetResourceReference(Control.ForegroundProperty, tone ?? StringTable.En());
        // The caret keeps the default text brush even when a tone recolours the text.
        box.SetResourceReference(TextBoxBase.CaretBrushProperty, StringTable.En());
        return box;
    }

    /// <summary>Label/value row on the standard column width, value mouse-selectable.</summary>
    public static void AddTextRow(Panel host, string label, string value, string? tone = null, double width = 190)
    {
        Grid grid = new() { Margin = new Thickness(0, 3, 0, 3) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());

        TextBlock caption = new()
        {
            Text = label,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 3, 12, 3)
        };
        caption.SetResourceReference(TextBlock.ForegroundProperty, StringTable.StringAt17());

        TextBox valueBox = CreateReadOnlyBox(value, tone);
        valueBox.Margin = new Thickness(0, 3, 0, 3);   // = label margins (mixed content on a row)
        Grid.SetColumn(valueBox, 1);

        grid.Children.Add(caption);
        grid.Children.Add(valueBox);
        host.Children.Add(grid);
    }

    /// <summary>
    /// Stacks a trimmed caption above the control and places the pair in the given grid column.
    /// </summary>
    private static void Label(Grid grid, string text, Control control, int column)
    {
        StackPanel column1 = new();
        column1.Children.Add(new TextBlock
        {
            Text = text,
            FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        column1.Children.Add(control);
        Grid.SetColumn(column1, column);
        grid.Children.Add(column1);
    }
}
