using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using App.Licensing;
using CaltaRio.Core;
using Localization;

namespace CaltaRio.App;

/// <summary>
/// The recorder list: one row per channel of each recorder, with the recorder's address and whether it is
/// ticked in the device list.
/// </summary>
internal sealed class RecorderListWindow : Window
{
    internal sealed record RecorderRow(string Recorder, string Address, int Channel, string Name, bool Ticked);

    public RecorderListWindow(IReadOnlyList<CameraConfig> recorders, IReadOnlySet<Guid> tickedIds,
        Func<CameraConfig, int> channelCount, Func<CameraConfig, int, string> channelName)
    {
        Title = StringTable.RecorderListPermission();
        Width = 760;
        Height = 520;
        RecorderRow[] rows = recorders
            .SelectMany(recorder => Enumerable.Range(1, Math.Max(1, channelCount(recorder)))
                .Select(channel => new RecorderRow(recorder.Name, DeviceTreeItem.ResolveHost(recorder), channel,
                    channelName(recorder, channel), tickedIds.Contains(recorder.Id))))
            .ToArray();
        var table = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            CanUserAddRows = false,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            ItemsSource = rows,
        };
        table.Columns.Add(new DataGridTextColumn { Header = StringTable.NameLabel(), Binding = new Binding(nameof(RecorderRow.Recorder)), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        table.Columns.Add(new DataGridTextColumn { Header = StringTable.AddressLabel(), Binding = new Binding(nameof(RecorderRow.Address)), Width = 150 });
        table.Columns.Add(new DataGridTextColumn { Header = StringTable.ChannelMenuHeader(), Binding = new Binding(nameof(RecorderRow.Channel)), Width = 80 });
        table.Columns.Add(new DataGridTextColumn { Header = StringTable.ProfileNameLabel(), Binding = new Binding(nameof(RecorderRow.Name)), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        table.Columns.Add(new DataGridCheckBoxColumn { Binding = new Binding(nameof(RecorderRow.Ticked)), Width = 40 });

        var close = new Button { Content = StringTable.CloseButtonText(), MinWidth = 100, Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Right, IsCancel = true };
        close.Click += (_, _) => Close();
        var page = new DockPanel { Margin = new Thickness(12) };
        DockPanel.SetDock(close, Dock.Bottom);
        page.Children.Add(close);
        page.Children.Add(table);
        Content = page;
    }
}
