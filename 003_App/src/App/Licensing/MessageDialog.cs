/*
 * Builds a modal WPF window in code that stands in for a system message box and returns a
 * MessageBoxResult. Show and Confirm go through Create, which builds the window and picks an
 * owner; ShowDialog then blocks until a button click or a close settles the result. The private
 * constructor lays out an optional icon, the message with optional warning and detail text, an
 * optional read-only table, and a row of buttons chosen from the MessageBoxButton value. Its local
 * AddButton marks the default button from the requested or derived default result, and the Copy
 * command copies the caption and message text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace App.Licensing;

internal sealed class MessageDialog : Window
{
    /// <summary>
    /// Show returns this after the window closes; it starts as the value for closing without a
    /// button and only a button click overwrites it.
    /// </summary>
    private MessageBoxResult selectedResult;

    private MessageDialog(
        string text,
        string caption,
        MessageBoxButton buttons,
        MessageBoxImage image,
        MessageBoxResult defaultResult,
        string warning,
        string detail,
        TableData? table = null)
    {
        // Working copy of the default result; it may be replaced below before AddButton reads it
        // through the closure.
        MessageBoxResult result = defaultResult;

        Style = (Style)FindResource(typeof(Window));

        Title = caption;
        Width = 460.0d;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        // This is what the dialog reports when closed without clicking a button: No for YesNo, OK
        // for OK, and Cancel for the two Cancel layouts.
        selectedResult = buttons switch
        {
            MessageBoxButton.YesNo => MessageBoxResult.No,
            MessageBoxButton.OK => MessageBoxResult.OK,

            _ => MessageBoxResult.Cancel
        };

        // Two columns hold the icon and then the text, and two rows hold the content and then the
        // buttons; the auto column collapses when no icon is added.
        var grid = new System.Windows.Controls.Grid { Margin = new Thickness(20.0d, 14.0d, 20.0d, 14.0d) };
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
        grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition());
        grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });

        // Each image maps to a glyph key and a brush resource key; an empty glyph key skips the
        // icon below.
        var glyph = image switch
        {
            MessageBoxImage.Warning => (Localization.StringTable.aDM(), Localization.StringTable.oo()),
            MessageBoxImage.Error => (Localization.StringTable.aDm(), Localization.StringTable.StringAt278()),
            MessageBoxImage.Question => (Localization.StringTable.aDN(), Localization.StringTable.StringAt17()),
            MessageBoxImage.Information => (Localization.StringTable.abW(), Localization.StringTable.StringAt17()),

            _ => (Localization.StringTable.StringAt2(), Localization.StringTable.StringAt17())
        };

        string key = glyph.Item1;
        string value = glyph.Item2;

        if (key.Length > 0)
        {
            var icon = new CaltaRio.App.GlyphIcon
            {
                Key = key,
                Size = 24.0d,
                Margin = new Thickness(0.0d, 0.0d, 14.0d, 0.0d),
                VerticalAlignment = VerticalAlignment.Top
            };

            // A resource reference rather than a fixed brush lets the icon colour follow resource
            // changes at run time.
            icon.SetResourceReference(CaltaRio.App.GlyphIcon.ForegroundProperty, value);
            grid.Children.Add(icon);
        }

        var textBlock = new System.Windows.Controls.TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 14.0d,
            VerticalAlignment = VerticalAlignment.Center,
            MaxHeight = 520.0d
        };

        // In the plain layout the message, warning and detail share one TextBlock, with a blank
        // line before each extra part.
        textBlock.Inlines.Add(new System.Windows.Documents.Run(text));

        if (warning != null && warning.Length > 0)
        {
            // The uppercased warning replaces the parameter, so the table path and the copied text
            // both see the uppercased form.
            warning = warning.ToUpper(System.Globalization.CultureInfo.GetCultureInfo(Localization.StringTable.jx()));
            var inline = new System.Windows.Documents.Run(warning) { FontWeight = FontWeights.Bold };

            inline.SetResourceReference(System.Windows.Documents.TextElement.ForegroundProperty, Localization.StringTable.StringAt278());
            textBlock.Inlines.Add(new System.Windows.Documents.LineBreak());
            textBlock.Inlines.Add(new System.Windows.Documents.LineBreak());
            textBlock.Inlines.Add(inline);
        }

        if (detail != null && detail.Length > 0)
        {
            textBlock.Inlines.Add(new System.Windows.Documents.LineBreak());
            textBlock.Inlines.Add(new System.Windows.Documents.LineBreak());
            textBlock.Inlines.Add(new System.Windows.Documents.Run(detail));
        }

        System.Windows.Controls.Grid.SetColumn(textBlock, 1);
        grid.Children.Add(textBlock);
        // A table with no rows keeps the plain layout; only a non-empty table rebuilds the
        // content.
        if (table != null)
        {
            var rows = table.Rows;

            if (rows is not null && rows.Count > 0)
            {
                // The warning and detail inlines are dropped here because they move into a
                // separate block placed under the table.
                textBlock.Inlines.Clear();
                textBlock.Inlines.Add(new System.Windows.Documents.Run(text));

                var dataGrid = new System.Windows.Controls.DataGrid
                {
                    AutoGenerateColumns = false,
                    IsReadOnly = true,
                    CanUserAddRows = false,
                    CanUserDeleteRows = false,
                    HeadersVisibility = System.Windows.Controls.DataGridHeadersVisibility.Column,
                    MaxHeight = 320.0d,
                    Margin = new Thickness(0.0d, 8.0d, 0.0d, 0.0d),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left
                };

                global::Support.DataGridHelper.ApplyDataGridStyles(dataGrid, null, false, false);

                // Each column's binding path is built from its index i and applied to the row
                // arrays set as ItemsSource below.
                for (int i = 0; i < table.Headers.Count; i++)
                {
                    dataGrid.Columns.Add(new System.Windows.Controls.DataGridTextColumn
                    {
                        Header = table.Headers[i],
                        Binding = new System.Windows.Data.Binding($"{Localization.StringTable.aDn()}{i}{Localization.StringTable.jp()}")
                    });
                }

                // Each row is turned into a new array, so later changes to the caller's lists do
                // not reach the grid.
                dataGrid.ItemsSource = table.Rows.Select(static row => row.ToArray()).ToArray();

                var content = new System.Windows.Controls.StackPanel { VerticalAlignment = VerticalAlignment.Center };
                // The text block leaves the grid before joining the stack panel, because a WPF
                // element can have only one parent.
                grid.Children.Remove(textBlock);
                content.Children.Add(textBlock);
                content.Children.Add(dataGrid);

                var details = new System.Windows.Controls.TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 14.0d,
                    Margin = new Thickness(0.0d, 8.0d, 0.0d, 0.0d)
                };

                if (warning != null && warning.Length > 0)
                {
                    var warningRun = new System.Windows.Documents.Run(warning.ToUpper(System.Globalization.CultureInfo.GetCultureInfo(Localization.StringTable.jx())))
                    {
                        FontWeight = FontWeights.Bold
                    };

                    warningRun.SetResourceReference(System.Windows.Documents.TextElement.ForegroundProperty, Localization.StringTable.StringAt278());
                    details.Inlines.Add(warningRun);
                }

                if (detail != null && detail.Length > 0)
                {
                    // A blank line separates the detail from the warning only when a warning is
                    // present.
                    if (details.Inlines.Count > 0)
                    {
                        details.Inlines.Add(new System.Windows.Documents.LineBreak());
                        details.Inlines.Add(new System.Windows.Documents.LineBreak());
                    }

                    details.Inlines.Add(new System.Windows.Documents.Run(detail));
                }

                if (details.Inlines.Count > 0)
                {
                    content.Children.Add(details);
                }

                System.Windows.Controls.Grid.SetColumn(content, 1);
                grid.Children.Add(content);
                // With a table, the fixed 460 width is dropped so the window sizes to the grid
                // within 460 to 760; the text is capped at 640 so long lines wrap instead of
                // stretching the window.
                Width = double.NaN;
                MinWidth = 460.0d;
                MaxWidth = 760.0d;
                SizeToContent = SizeToContent.WidthAndHeight;
                textBlock.MaxWidth = 640.0d;
                details.MaxWidth = 640.0d;
            }
        }

        var buttonPanel = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0.0d, 14.0d, 0.0d, 0.0d)
        };

        System.Windows.Controls.Grid.SetRow(buttonPanel, 1);
        System.Windows.Controls.Grid.SetColumnSpan(buttonPanel, 2);
        grid.Children.Add(buttonPanel);
        // With no default given, Yes/No layouts fall back to No. For example, YesNo with None
        // makes the No button the default and focused, while Yes keeps the primary style.
        if (result == MessageBoxResult.None && buttons is MessageBoxButton.YesNoCancel or MessageBoxButton.YesNo)
        {
            result = MessageBoxResult.No;
        }

        // Buttons are added left to right into a right-aligned panel, so in every layout the
        // primary button ends up rightmost.
        switch (buttons)
        {
            case MessageBoxButton.YesNo:
                AddButton(Localization.StringTable.MT(), MessageBoxResult.No, isPrimary: false, isCancel: true);
                AddButton(Localization.StringTable.qz(), MessageBoxResult.Yes, isPrimary: true, isCancel: false);
                break;

            case MessageBoxButton.YesNoCancel:
                AddButton(Localization.StringTable.eU(), MessageBoxResult.Cancel, isPrimary: false, isCancel: true);
                AddButton(Localization.StringTable.MT(), MessageBoxResult.No, isPrimary: false, isCancel: false);
                AddButton(Localization.StringTable.qz(), MessageBoxResult.Yes, isPrimary: true, isCancel: false);
                break;

            case MessageBoxButton.OKCancel:
                AddButton(Localization.StringTable.eU(), MessageBoxResult.Cancel, isPrimary: false, isCancel: true);
                AddButton(Localization.StringTable.aDO(), MessageBoxResult.OK, isPrimary: true, isCancel: false);
                break;

            default:
                AddButton(Localization.StringTable.StringAt13(), MessageBoxResult.OK, isPrimary: true, isCancel: true);
                break;
        }

        Content = grid;
        // Only non-empty parts are joined, with a blank line between them; when copied, the
        // caption goes on its own line in front.
        string copyText = string.Join(Environment.NewLine + Environment.NewLine, new[] { text, warning, detail }.Where(static value => value is { Length: > 0 }));
        CommandBindings.Add(new System.Windows.Input.CommandBinding(System.Windows.Input.ApplicationCommands.Copy, delegate
        {
            Clipboard.SetText(caption + Environment.NewLine + copyText);
        }));

        void AddButton(string label, MessageBoxResult buttonResult, bool isPrimary, bool isCancel)
        {
            // Result stays None only for OK and OKCancel; then the primary button is the default.
            // Otherwise the button with the matching result is the default; for example, OKCancel
            // with Cancel requested makes Cancel the default while OK keeps the primary style.
            bool isDefault = result == MessageBoxResult.None ? isPrimary : buttonResult == result;
            var button = new System.Windows.Controls.Button
            {
                Content = label,
                MinWidth = 92.0d,
                Margin = new Thickness(8.0d, 0.0d, 0.0d, 0.0d),
                IsDefault = isDefault,
                IsCancel = isCancel
            };

            if (isPrimary)
            {
                button.Style = (Style)FindResource(Localization.StringTable.et());
            }

            if (isDefault)
            {
                // Focus waits until Loaded because the button cannot take keyboard focus before
                // the window is shown.
                Loaded += (_, _) => button.Focus();
            }

            button.Click += (_, _) =>
            {
                // The click records the result before Close, so Show can read it after ShowDialog
                // returns.
                selectedResult = buttonResult;
                Close();
            };

            buttonPanel.Children.Add(button);
        }
    }

    /// <summary>
    /// Headers name the columns, and each row lists its cell texts in header order.
    /// </summary>
    internal sealed record TableData(IReadOnlyList<string> Headers, IReadOnlyList<IReadOnlyList<string>> Rows);

    internal static MessageBoxResult Show(
        Window? owner,
        string text,
        string caption = "CamMesh",
        MessageBoxButton buttons = MessageBoxButton.OK,
        MessageBoxImage image = MessageBoxImage.None,
        MessageBoxResult defaultResult = MessageBoxResult.None,
        string? warning = null,
        string? detail = null,
        TableData? table = null)
    {
        // Blocks until the dialog closes, then returns the clicked button's result or the close
        // default.
        MessageDialog dialog = Create(owner, text, caption, buttons, image, defaultResult, warning, detail, table);
        dialog.ShowDialog();
        return dialog.selectedResult;
    }
    /// <summary>
    /// A null owner makes Create pick the active window or the main window.
    /// </summary>
    internal static MessageBoxResult Show(string text, string caption = "CamMesh") => Show((Window?)null, text, caption);

    internal static bool Confirm(Window? owner, string text, string caption)
    {
        // True only when Yes is clicked; closing the window or pressing Escape yields No.
        return Show(owner, text, caption, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes;
    }

    internal static MessageDialog Create(
        Window? owner,
        string text,
        string caption,
        MessageBoxButton buttons,
        MessageBoxImage image,
        MessageBoxResult defaultResult = MessageBoxResult.None,
        string? warning = null,
        string? detail = null,
        TableData? table = null)
    {
        var dialog = new MessageDialog(text, caption, buttons, image, defaultResult, warning, detail, table);
        if (owner is null)
        {
            // Without an owner, the application's active window is preferred and then its main
            // window; both lookups yield null when no application is running.
            Window? active = Application.Current?.Windows.OfType<Window>().FirstOrDefault(static window => window.IsActive);
            owner = active ?? Application.Current?.MainWindow;
        }

        // An owner is attached only when it is visible, since WPF rejects an owner that has not
        // been shown; the reference check keeps the dialog from becoming its own owner.
        if (owner?.IsVisible == true && !ReferenceEquals(owner, dialog))
        {
            dialog.Owner = owner;
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        return dialog;
    }
}
