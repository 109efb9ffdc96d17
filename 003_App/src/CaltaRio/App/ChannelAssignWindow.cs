using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CaltaRio.Core;
using Localization;

namespace CaltaRio.App;

/// <summary>
/// Lists channel targets (cameras, and devices on recorder slots) and runs one job over them,
/// showing each row's result as the job reports it.
/// </summary>
internal sealed class ChannelAssignWindow : Window
{
    private readonly ListBox list;

    public ChannelAssignWindow(string title, IReadOnlyList<ChannelTarget> targets, Func<IReadOnlyList<ChannelRow>, Action<ChannelRow, string>, Task> job)
    {
        Style = (Style)FindResource(typeof(Window));
        Title = title;
        Width = 560;
        Height = 480;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ChannelRow[] rows = targets.Select(target => new ChannelRow(target)).ToArray();
        list = new ListBox { ItemsSource = rows, Margin = Typography.DialogPadding };
        Content = list;
        Loaded += async (_, _) => await job(rows, Report);
    }

    private void Report(ChannelRow row, string result)
    {
        row.Result = result;
        list.Items.Refresh();
    }

    /// <param name="Device">The camera or recorder shown.</param>
    /// <param name="Channel">The channel label.</param>
    /// <param name="Address">The device's address; empty when unknown.</param>
    /// <param name="Entry">A saved camera the target is.</param>
    /// <param name="Recorder">The recorder whose slot the target is.</param>
    /// <param name="Slot">The recorder slot; 0 for a camera of its own.</param>
    internal sealed record ChannelTarget(string Device, string Channel, string Address, CameraConfig? Entry, CameraConfig? Recorder, int Slot);

    /// <summary>A target and the result text the job reported for it (empty while pending).</summary>
    internal sealed class ChannelRow
    {
        public ChannelRow(ChannelTarget target)
        {
            Target = target;
        }

        public ChannelTarget Target { get; }

        public string Result { get; set; } = string.Empty;

        public override string ToString() => Target.Device + StringTable.StringAt11() + Target.Channel + StringTable.StringAt11() + Result;
    }
}
