/*
 * Builds a button in code whose control template stacks four layers in one grid cell: a hidden
 * raised layer, a fill, the content, and an outline drawn on top. One mouse-over trigger reaches
 * into the template by layer name to swap the fill brush, show the raised layer and colour the
 * outline. The names given to the layers and the target names in the setters must therefore match.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Localization;

namespace Support;

/// <summary>
/// Builds flat buttons whose template layers a raised surface, a fill and an
/// outline that light up while the mouse is over the button.
/// </summary>
internal static class ButtonTemplates
{
    public static Button CreateButton(UIElement content, string automationName, string cornerRadiusKey,
        Thickness margin)
    {
        var lift = Layer(StringTable.LiftLayerName());
        // Resource references resolve at run time, so these layers follow later changes to the
        // surface brush and the lift effect.
        lift.SetResourceReference(Border.BackgroundProperty, StringTable.SurfaceBrushKey());
        lift.SetResourceReference(UIElement.EffectProperty, StringTable.LiftEffectKey());
        lift.SetValue(UIElement.VisibilityProperty, Visibility.Hidden);

        var fill = Layer(StringTable.FillLayerName());
        fill.SetResourceReference(Border.BackgroundProperty, StringTable.SurfaceBrushKey());

        var outline = Layer(StringTable.OutlineLayerName());
        outline.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        outline.SetValue(Border.BorderBrushProperty, Brushes.Transparent);

        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        // Children of a single grid cell paint in the order they are appended, so the outline sits
        // above the content and the raised layer sits below the fill.
        var grid = new FrameworkElementFactory(typeof(Grid));
        grid.AppendChild(lift);
        grid.AppendChild(fill);
        grid.AppendChild(presenter);
        grid.AppendChild(outline);

        var template = new ControlTemplate(typeof(Button)) { VisualTree = grid };
        // Each setter names a template part, so it applies only to the layer with that name. The
        // dynamic resources keep the hover colours in step with resource changes.
        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Border.BackgroundProperty,
            new DynamicResourceExtension(StringTable.HoverSurfaceBrushKey()), StringTable.FillLayerName()));
        hover.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Visible, StringTable.LiftLayerName()));
        hover.Setters.Add(new Setter(Border.BorderBrushProperty,
            new DynamicResourceExtension(StringTable.FocusBrushKey()), StringTable.OutlineLayerName()));
        template.Triggers.Add(hover);

        var button = new Button
        {
            Content = content,
            Template = template,
            Margin = margin,
            Cursor = Cursors.Hand,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
            Height = double.NaN,
            MinHeight = 0,
        };
        AutomationProperties.SetName(button, automationName);
        return button;

        // Only the fill layer takes mouse input; the others are decoration.
        FrameworkElementFactory Layer(string name)
        {
            var border = new FrameworkElementFactory(typeof(Border), name);
            border.SetResourceReference(Border.CornerRadiusProperty, cornerRadiusKey);
            border.SetValue(UIElement.IsHitTestVisibleProperty, name == StringTable.FillLayerName());
            return border;
        }
    }
}
