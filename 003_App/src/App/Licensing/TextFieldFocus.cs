using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Localization;

namespace App.Licensing;

/// <summary>Inline validation affordances: clear the error border on first edit.</summary>
internal static class TextFieldFocus
{
    /// <summary>Mark the field with the error border and focus it; the border is cleared as soon as the user edits the field — text boxes, password boxes AND selections.</summary>
    public static void FocusAndSelect(Control field)
    {
        // A resource reference, so the error border follows theme switches until cleared.
        field.SetResourceReference(Control.BorderBrushProperty, StringTable.StringAt278());
        if (field is TextBox tb)
        {
            // Each handler removes itself on first fire, so repeated calls never stack handlers
            // and the border clears exactly once.
            TextChangedEventHandler? onTextChanged = null;
            onTextChanged = (s, _) => { tb.TextChanged -= onTextChanged; field.ClearValue(Control.BorderBrushProperty); };
            tb.TextChanged += onTextChanged;
        }
        else if (field is PasswordBox pb)
        {
            RoutedEventHandler? onPasswordChanged = null;
            onPasswordChanged = (s, _) => { pb.PasswordChanged -= onPasswordChanged; field.ClearValue(Control.BorderBrushProperty); };
            pb.PasswordChanged += onPasswordChanged;
        }
        else if (field is Selector sel)
        {
            SelectionChangedEventHandler? onSelectionChanged = null;
            onSelectionChanged = (s, _) => { sel.SelectionChanged -= onSelectionChanged; field.ClearValue(Control.BorderBrushProperty); };
            sel.SelectionChanged += onSelectionChanged;
        }
        // Other control types keep the border until it is cleared elsewhere.
        field.Focus();
        if (field is TextBox focused) focused.SelectAll();   // edit what the user typed
    }
}
