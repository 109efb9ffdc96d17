using System.Windows;

namespace CaltaRio.App;

/// <summary>
/// Attached <c>IsOn</c> boolean that is inherited down the element tree.
/// </summary>
public static class InRow
{
    /// <summary>Gets the attached <c>InRow</c> value of an element.</summary>
    public static bool GetIsOn(DependencyObject element) => (bool)element.GetValue(IsOnProperty);

    /// <summary>Sets the attached <c>InRow</c> value of an element.</summary>
    public static void SetIsOn(DependencyObject element, bool value) => element.SetValue(IsOnProperty, value);

    /// <summary>The attached <c>IsOn</c> property.</summary>
    public static readonly DependencyProperty IsOnProperty = DependencyProperty.RegisterAttached(
        Localization.StringTable.aCo(), typeof(bool), typeof(InRow),
        new FrameworkPropertyMetadata(false,
            FrameworkPropertyMetadataOptions.Inherits));
}
