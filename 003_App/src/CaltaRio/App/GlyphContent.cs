using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace CaltaRio.App;

/// <summary>Renders string content that names a glyph as a GlyphText; other
/// content falls back to the default template. The template is sealed and
/// shared.</summary>
public sealed class GlyphContent : DataTemplateSelector
{
    /// <summary>
    /// A single stateless instance is shared by every control that uses it.
    /// </summary>
    public static readonly GlyphContent Selector = new();

    private static readonly DataTemplate Template = CreateTemplate();

    public override DataTemplate? SelectTemplate(object? item, DependencyObject? container) =>
        item is string text && Playback.GlyphRegistry.TrySplit(text, out _, out _) ? Template : null;

    private static DataTemplate CreateTemplate()
    {
        var element = new FrameworkElementFactory(typeof(GlyphText));
        // An empty Binding passes the whole data item, the content string, into Label.
        element.SetBinding(GlyphText.LabelProperty, new Binding());
        var template = new DataTemplate { VisualTree = element };
        // The template is sealed because it is shared across all containers and must not change
        // after first use.
        template.Seal();
        return template;
    }
}
