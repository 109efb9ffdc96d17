using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace CaltaRio.App;

/// <summary>
/// Attached <c>IsOn</c> boolean that is inherited down the element tree: on where text stands
/// on the red highlight.
/// </summary>
public static class TextOnRed
{
    /// <summary>Gets the attached <c>IsOn</c> value of an element.</summary>
    public static bool GetIsOn(DependencyObject element) => (bool)element.GetValue(IsOnProperty);

    /// <summary>Sets the attached <c>IsOn</c> value of an element.</summary>
    public static void SetIsOn(DependencyObject element, bool value) => element.SetValue(IsOnProperty, value);

    /// <summary>The attached <c>IsOn</c> property.</summary>
    public static readonly DependencyProperty IsOnProperty = DependencyProperty.RegisterAttached(
        Localization.StringTable.aCo(), typeof(bool), typeof(TextOnRed),
        new FrameworkPropertyMetadata(false,
            FrameworkPropertyMetadataOptions.Inherits));

    /// <summary>A style trigger that gives text the highlight text brush while <c>IsOn</c> is set.</summary>
    public static System.Windows.Trigger Trigger()
    {
        System.Windows.Trigger trigger = new() { Property = IsOnProperty, Value = true };
        trigger.Setters.Add(new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension(Localization.StringTable.sm())));
        return trigger;
    }

    /// <summary>Keeps the text's <c>IsOn</c> equal to the row's selection, without setting it on the row's children.</summary>
    public static void FollowRow(TreeViewItem row, TextBlock text) =>
        BindingOperations.SetBinding(text, IsOnProperty, new Binding(nameof(TreeViewItem.IsSelected)) { Source = row, Mode = BindingMode.OneWay });
}
