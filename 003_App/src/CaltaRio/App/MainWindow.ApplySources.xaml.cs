/*
 * Loads recorded playback for device tree items into the main window's video tile grid.
 * ApplySourcesAsync resolves the targets, filters them by licence limits, narrows the time range,
 * resizes the grid, starts the spare tiles and then loads each target into its own tile in
 * parallel. A version number taken from ++playbackEndTicks lets a newer call override an older
 * one: after each await the method returns if the number has moved. The other methods route a
 * single device to playback, channel expansion or a move, depending on the active tab and the
 * device's channel count.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using App.Cameras;
using App.Licensing;
using App.Recovery;
using Localization;
using Playback;

namespace CaltaRio.App;

public partial class MainWindow
{
    /// <summary>
    /// A null items array means every device is a target, through the GetAllDevices fallback.
    /// </summary>
    private async Task ApplySourcesAsync(DeviceTreeItem[] items, bool replace, bool reselect)
    {
        var context = new PlaybackLoadContext
        {
            SelectedItems = items,
            Window = this,
            Replace = replace
        };

        if (reselect)
        {
            SelectNextTile(_selected ?? _tiles[0]);
        }

        AccessGuard.Demand(StringTable.PlaybackFeatureKey());
        // Capturing the incremented counter marks this call as the newest, so any overlapping
        // older call that later sees a different value stops.
        var version = ++playbackEndTicks;
        tileStateByCamera.Clear();

        if (!TryGetTimeRange(out context.Start7, out context.End5))
        {
            return;
        }

        // A non-null error is only shown as a status line, and loading goes on.
        var error = await CollectSupportReportAsync(managedNodes.Where(context.IsLoadable), true);
        if (error != null)
        {
            ShowStatusLine(error, StatusTone.Failure);
        }

        // The user may have started another load or left the playback section during the await, so
        // both are checked again.
        if (version != playbackEndTicks || CurrentSection != StringTable.PlaybackSectionKey())
        {
            return;
        }

        var targets = context.SelectedItems ?? GetAllDevices();
        // With no targets, a multi-channel device whose children are all placeholder rows is
        // connected first. Its configured channels then become the targets, or the device itself
        // if it has none.
        if (targets.Length == 0)
        {
            var device = SelectedDeviceItem;
            if (device != null)
            {
                if (HasMultipleChannels(device) && !device.Children.Any(IsNotPlaceholderRow))
                {
                    await ConnectDeviceAsync(device, true);
                }

                var channels = HasMultipleChannels(device)
                    ? device.Children.Where(DelegateCache2.Instance.IsConfiguredChannel).ToArray()
                    : Array.Empty<DeviceTreeItem>();
                targets = channels.Length != 0 ? channels : new[] { device };
            }
        }

        if (targets.Length == 0)
        {
            throw new InvalidOperationException(StringTable.ResourceText5775());
        }

        context.Limits = AccessCheck.GetLimits();
        var permitted = targets.Where(context.MatchesCameraEntry).ToArray();
        // If the limits reject every target, the load stops with an exception that carries the
        // limit description.
        if (permitted.Length == 0)
        {
            throw new global::App.Devices.PlateException(StringTable.LimitExceededText(), AccessCheck.DescribeLimits(context.Limits), null);
        }

        // With 5 targets and 3 permitted, the status line starts with 2, followed by the limit
        // value.
        if (permitted.Length < targets.Length)
        {
            ShowStatusLine(
                $"{targets.Length - permitted.Length}{StringTable.ResourceText5776()}{context.Limits.Limit}{StringTable.LimitSuffixText()}",
                StatusTone.Failure);
        }

        targets = permitted;

        // Only the first drawerState.columns targets feed the range computation, matching the
        // tiles that are loaded below.
        var range = await ComputeSelectedRangeAsync(targets.Take(drawerState.columns).ToArray(), context.Start7, context.End5);
        if (range.HasValue)
        {
            (context.Start7, context.End5) = range.Value;
        }

        if (version != playbackEndTicks || CurrentSection != StringTable.PlaybackSectionKey())
        {
            return;
        }

        SwitchViewMode(true);
        EnsureTileCount(drawerState, drawerState.columns);

        // Surplus targets stay in selectedItems with selectedItemCount reset to 0, and only the
        // first columns targets load now. For example, 10 targets on 4 columns load 4 and keep all
        // 10.
        if (targets.Length > drawerState.columns)
        {
            selectedItems = targets;
            selectedItemCount = 0;
            targets = targets.Take(drawerState.columns).ToArray();
        }
        else
        {
            selectedItems = null;
        }

        RefreshPageLabels();
        isFullscreen = true;
        zoomComboBox.SelectedIndex = GetLayoutIndex(drawerState.columns);
        isFullscreen = false;
        RebuildVideoGrid();

        lastRefreshTime = context.Start7;
        lastSnapshotTime = context.End5;
        isDownloadingClip = false;
        RedrawTimeline();

        // Each tile past the loaded targets gets a fresh playbackPositionTicks value in
        // bitrateByCamera before RunVideoStart runs on all of them together.
        foreach (var tile in drawerState.entries.Skip(targets.Length))
        {
            bitrateByCamera[tile] = ++playbackPositionTicks;
        }

        await Task.WhenAll(drawerState.entries.Skip(targets.Length).Select(tile => RunVideoStart(tile)));
        if (version != playbackEndTicks)
        {
            return;
        }

        // An empty permitted list throws earlier, so targets.Length is at least 1 here, and this
        // selects the tile of the last loaded target.
        SelectNextTile(drawerState.entries[targets.Length - 1]);
        context.Options = new ItemRange(targets.Length);

        // Each target loads into the tile at its own index, and the timer starts only if no newer
        // call began in the meantime.
        await Task.WhenAll(targets.Select((item, index) => context.LoadItemAsync(item, index)));
        if (version != playbackEndTicks)
        {
            return;
        }

        StartPlaybackTimer();
    }

    /// <summary>
    /// Uses the selected tile, or the first one. On the playback tab the device plays there;
    /// otherwise a multi-channel device expands from that tile's index, and any other device moves
    /// into the tile.
    /// </summary>
    private async Task ConnectDeviceAsync(DeviceTreeItem item)
    {
        var tile = _selected ?? _tiles[0];

        if (MainTabs.SelectedItem is TabItem tab
            && tab.Tag is string tag
            && tag == StringTable.PlaybackSectionKey())
        {
            await StartDevicePlaybackAsync(item, tile);
            return;
        }

        if (HasMultipleChannels(item))
        {
            await ExpandDeviceAsync(item, _tiles.IndexOf(tile));
            return;
        }

        await MoveDeviceAsync(item, tile);
    }

    private async void OnRefreshSelectionClick(object sender, RoutedEventArgs e)
    {
        // If any managed node has a live descendant, RunWithStatusAsync runs instead of a refresh.
        // Otherwise a selected non-placeholder item is refreshed through RunGuarded; with nothing
        // usable selected, an info status is shown.
        var context = new ConfirmContext { Window = this };

        if (managedNodes.Any(DelegateCache2.Instance.HasLiveDescendant))
        {
            await RunWithStatusAsync(true, StringTable.ResourceText5781());
            return;
        }

        context.Item = SelectedDeviceItem;
        if (context.Item != null && !context.Item.IsPlaceholder)
        {
            await RunGuarded(context.RefreshItem, StringTable.ResourceText5782());
            return;
        }

        ShowInfoStatus(StringTable.ResourceText5783());
    }

    /// <summary>
    /// Any exception, including one from the access demand, goes to ShowError rather than to the
    /// caller.
    /// </summary>
    private async Task StartDevicePlaybackAsync(DeviceTreeItem item, CameraTile tile)
    {
        SelectNextTile(tile);
        try
        {
            AccessGuard.Demand(StringTable.PlaybackFeatureKey());
            if (!TryGetTimeRange(out var start, out var end))
            {
                return;
            }

            var range = await ComputeSelectedRangeAsync(new SingleItemList<DeviceTreeItem>(item), start, end);
            if (range.HasValue)
            {
                (start, end) = range.Value;
            }

            GetChannelNumber(item);
            await ReloadTilesAsync();

            lastRefreshTime = start;
            lastSnapshotTime = end;
            RedrawTimeline();

            // PTZ controls are updated only when playback started and the playback section is
            // still current.
            if (await TryStartPlaybackAsync(item, tile, start, end, null, true))
            {
                StartPlaybackTimer();
                if (CurrentSection == StringTable.PlaybackSectionKey())
                {
                    UpdatePtzControls();
                }
            }
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
    }

    /// <summary>
    /// Single-channel items go straight to StartDevicePlaybackAsync. Multi-channel items are
    /// connected if needed, and their configured channels go to ApplySourcesAsync without replace
    /// and with reselect.
    /// </summary>
    private async Task DropDeviceAsync(DeviceTreeItem item, CameraTile tile)
    {
        if (!HasMultipleChannels(item))
        {
            await StartDevicePlaybackAsync(item, tile);
            return;
        }

        SelectNextTile(tile);
        // The range read here is only a precheck, since ApplySourcesAsync reads it again.
        if (!TryGetTimeRange(out _, out _))
        {
            return;
        }

        try
        {
            if (!item.Children.Any(IsNotPlaceholderRow))
            {
                await ConnectDeviceAsync(item, true);
            }

            var channels = item.Children.Where(DelegateCache2.Instance.IsConfiguredChannel).ToArray();
            if (channels.Length == 0)
            {
                ShowInfoStatus(StringTable.ResourceText5784());
                return;
            }

            await ApplySourcesAsync(channels, false, true);
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
    }
}
