/*
 * Builds a fixed-size window in code where the user picks a channel and a local time range, then
 * validates the entries and exposes them as Result. The constructor fills the channel list with 1
 * through channels and preselects the requested one. It prefills both time boxes with the last
 * fifteen minutes, using the same StringTable.RT() format that Accept later parses. Accept sets
 * Result and closes with true only when every check passes; otherwise it writes a message into
 * errorText and leaves the dialog open. Cancel closes with false and leaves Result null.
 */
using CaltaRio.App;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Localization;

namespace App.Charting;

public sealed record ChannelRange(int Channel, DateTimeOffset Start, DateTimeOffset End);

public sealed class ChannelPickerDialog : Window
{
    readonly ComboBox channelBox = new();
    readonly TextBox startBox = new(), endBox = new();
    readonly TextBlock errorText = new() { TextWrapping = TextWrapping.Wrap };
    public ChannelRange? Result { get; private set; }

    public ChannelPickerDialog(int channels, int selectedChannel)
    {
        Style = (Style)FindResource(typeof(Window)); Title = StringTable.RS();
        Width = 480; Height = 390; ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var panel = new StackPanel { Margin = Typography.DialogPadding };
        panel.Children.Add(new TextBlock
        {
            Text = StringTable.Rs(),
            FontSize = 20,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 14),
        });

        Row(panel, StringTable.StringAt19(), channelBox);

        foreach (int channel in Enumerable.Range(1, channels))
        {
            channelBox.Items.Add(channel);
        }

        // channels must be at least 1, or Math.Clamp throws because its maximum would be below its
        // minimum. With 4 channels, a request for 0 selects 1 and a request for 9 selects 4.
        channelBox.SelectedItem = Math.Clamp(selectedChannel, 1, channels);
        var now = DateTime.Now;

        startBox.Text = now.AddMinutes(-15).ToString(StringTable.RT(), CultureInfo.InvariantCulture);
        endBox.Text = now.ToString(StringTable.RT(), CultureInfo.InvariantCulture);
        Row(panel, StringTable.Rt(), startBox);
        Row(panel, StringTable.RU(), endBox);

        errorText.SetResourceReference(TextBlock.ForegroundProperty, StringTable.StringAt278());
        panel.Children.Add(errorText);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 14, 0, 0),
        };

        var cancel = new Button { Content = StringTable.eU(), MinWidth = 90 };
        cancel.Click += (_, _) => DialogHost.CloseWithResult(this, false);

        var export = new Button
        {
            Content = StringTable.Ru(),
            MinWidth = 120,
        };

        export.Click += (_, _) => Accept();

        buttons.Children.Add(cancel);
        buttons.Children.Add(export);
        panel.Children.Add(buttons);

        Content = panel;
    }

    /// <summary>
    /// Stacks a label above its control, so each field takes two children of the vertical panel.
    /// </summary>
    static void Row(Panel panel, string label, Control control)
    {
        panel.Children.Add(new TextBlock
        {
            Text = label,
            Margin = new Thickness(0, 3, 0, 3),
        });

        panel.Children.Add(control);
    }

    void Accept()
    {
        // A missing selection, or a time in either box that does not match the StringTable.RT()
        // format exactly after trimming, fails here before any range check.
        if (channelBox.SelectedItem is not int channel ||
            !DateTime.TryParseExact(startBox.Text.Trim(), StringTable.RT(),
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeLocal, out var start) ||
            !DateTime.TryParseExact(endBox.Text.Trim(), StringTable.RT(),
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeLocal, out var end))
        {
            errorText.Text = StringTable.RV();
            return;
        }

        // The range must be positive and at most 24 hours long. Exactly 24 hours passes; 24 hours
        // and one minute is rejected.
        if (end <= start || end - start > TimeSpan.FromHours(24))
        {
            errorText.Text = StringTable.Rv();
            return;
        }

        // An end time up to two minutes past the current clock is still accepted.
        if (end > DateTime.Now.AddMinutes(2))
        {
            errorText.Text = StringTable.RW();
            return;
        }

        // The parse assumed local time, so the DateTimeOffset values carry the local offset.
        Result = new(channel, new DateTimeOffset(start), new DateTimeOffset(end));
        DialogHost.CloseWithResult(this, true);
    }
}
