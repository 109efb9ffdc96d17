/*
 * Handles device commands for the main window: opening the selected device into a tile, paging
 * scan results, reloading the layout, building export time ranges, resyncing playback, refreshing
 * the license header with one-time auto-connect, and PTZ moves. Most async work runs through
 * RunGuarded with a status text, while MoveDeviceAsync and RefreshLicenseHeader catch and show
 * errors themselves. The handlers share window fields such as _selected, _tiles, drawerState,
 * playbackStartTicks and startupStarted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using App.Cameras;
using App.Charting;
using App.Licensing;
using App.Recovery;
using CaltaRio.Core;
using Localization;
using Playback;

namespace CaltaRio.App;

public partial class MainWindow : Window, IMainView
{
    /// <summary>
    /// Falls back to the first tile when nothing is selected. An open drawer means playback,
    /// multi-channel devices expand from the target tile's index, and any other device opens live
    /// in that single tile.
    /// </summary>
    private async Task OpenSelectedDeviceAsync()
    {
        var item = SelectedDeviceItem;
        if (item == null)
        {
            ShowInfoStatus(StringTable.ResourceText5785());
            return;
        }
        if (isDrawerOpen)
        {
            await StartDevicePlaybackAsync(item, _selected ?? _tiles[0]);
            return;
        }
        if (HasMultipleChannels(item))
            await ExpandDeviceAsync(item, _tiles.IndexOf(_selected ?? _tiles[0]));
        else
            await MoveDeviceAsync(item, _selected ?? _tiles[0]);
    }

    private async Task<(int, int)> ShowScanResults(string key, IReadOnlyList<PageItem> items)
    {
        // presetItems is kept only when the items span more than one page, so paging has a list to
        // step through. Otherwise it is cleared and only the first page loads.
        presetItems = items.Count > PageSize ? items : null;
        lastErrorMessage = key;
        selectedPresetIndex = 0;
        RefreshPageLabels();
        return await LoadPageAsync(items.Take(PageSize).ToArray(), false);
    }

    private async void ReloadLayoutIfVisible()
    {
        if (CurrentSection != StringTable.LayoutSectionKey())
            return;
        await RunGuarded(ReloadLayoutAsync, StringTable.ResourceText5786());
    }

    private async Task MoveDeviceAsync(DeviceTreeItem item, CameraTile tile)
    {
        // A tile held in the drawer gets playback instead of a live stream.
        if (drawerState.entries.Contains(tile))
        {
            await StartDevicePlaybackAsync(item, tile);
            return;
        }
        // Declining the confirmation returns before selection or focus change.
        if (!ConfirmStopStreams(new SingleItemList<CameraTile>(tile), StringTable.ResourceText5787() + item.Name + StringTable.ResourceText5788()))
            return;
        // Selection and focus move before the open attempt, so they stay moved even if opening
        // fails.
        SelectNextTile(tile);
        focusedTile = tile;
        try
        {
            // A restricted channel throws here, before tiles reload. The catch below audits the
            // exception type name and shows the error.
            AccessCheck.ThrowIfRestricted(item.Camera, GetChannelNumber(item));
            await ReloadTilesAsync();
            // ONVIF cameras open by profile token, which may be null. Other transports use the
            // device subtitle.
            await tile.OpenMediaAsync(item.Camera, item.Camera.Transport == CameraTransport.Onvif ? item.Profile?.Token : GetDeviceSubtitle(item), GetDisplayName(item));
            UpdatePtzControls();
            ShowInfoStatus(StringTable.StringAt2());
        }
        catch (Exception ex)
        {
            App.Audit.Record(StringTable.ResourceText5789(), StringTable.StringAt299(), item.Camera.Id, ex.GetType().Name, null, null);
            ShowError(ex);
        }
    }

    private static async Task<(IReadOnlyList<(DeviceTreeItem, DateTimeOffset, DateTimeOffset)>, string?)> ExportJobsAsync(
        IReadOnlyList<DeviceTreeItem> devices, DateTimeOffset from, DateTimeOffset to, ScheduleDialog.RunOptions options)
    {
        var context = new SegmentQueryContext { Items = devices, From = from, To = to };
        var ranges = new List<(DeviceTreeItem, DateTimeOffset, DateTimeOffset)>();
        // Without motion-only, each device gets every split piece. For example, 2 devices and 3
        // pieces give 6 ranges and no message.
        if (!options.MotionOnly)
        {
            var pieces = ScheduleDialog.SplitRange(context.From, context.To, options.Piece);
            foreach (var device in context.Items)
            {
                foreach (var (start, end) in pieces)
                    ranges.Add((device, start, end));
            }
            return (ranges, null);
        }

        var errors = new List<string>();
        // Devices are queried in parallel. A device with no segments adds an error entry, even if
        // it reported no error text.
        var results = await Task.WhenAll(context.Items.Select(context.QueryItemAsync));
        foreach (var (device, segments, error) in results)
        {
            if (segments.Length == 0)
                errors.Add(GetDisplayName(device) + (error == null ? StringTable.StringAt2() : StringTable.StringAt297() + error));
            foreach (TimeRange segment in segments)
                ranges.Add((device, segment.Start, segment.End));
        }

        string? message;
        // No errors gives a null message. With a single device, its own error or a generic text is
        // used. Otherwise up to four names are joined, plus a marker when more exist.
        if (errors.Count == 0)
            message = null;
        else if (results.Length == 1)
            message = results[0].Item3 ?? StringTable.ResourceText5791();
        else
            message = StringTable.ResourceText5790() + string.Join(StringTable.ListSeparator(), errors.Take(4)) +
                (errors.Count > 4 ? StringTable.ResourceText5744() : StringTable.StringAt2()) + StringTable.ListSuffix();
        return (ranges, message);
    }

    private async void RequestPlaybackResync()
    {
        var context = new PlaybackContext { Window = this };
        if (!IsLoaded)
            return;
        // The counter is bumped and the retry cleared even when playback is not synchronized. The
        // check captures the counter and the anchor's connection version as its snapshot.
        playbackStartTicks++;
        pendingRetryTime = null;
        if (!PlaybackSynchronized)
            return;
        context.Source7 = PlaybackAnchor;
        if (context.Source7 == null)
            return;
        context.ConnectionVersion = context.Source7.ConnectionVersion;
        context.SyncToken = playbackStartTicks;
        // The running check is kept in exportTask.
        await (exportTask = RunGuarded(context.CheckPlaybackAsync, StringTable.ResourceText5792()));
    }

    private async void RefreshLicenseHeader()
    {
        try
        {
            if (isDragInProgress)
                return;
            titleText.Text = LicenseGate.HeaderCompanyName.ToUpperInvariant();
            await ReloadDevicesAsync2();
            if (!startupStarted && AccessGuard.IsAllowed(StringTable.AutoStartFeatureKey()))
            {
                // The flag is set before awaiting, so a later refresh cannot start a second
                // startup connect.
                startupStarted = true;
                startupTask = ConnectAtStartupAsync();
                await startupTask;
            }
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
    }

    private async void ShowPreviousPage()
    {
        await StepPageAsync(-1);
    }

    private async Task MovePtzAsync(CameraTile tile, (float, float, float) position, CancellationToken token)
    {
        // Bundles the tile, target position and token so ProbeAsync runs under RunGuarded's error
        // handling.
        var context = new ActionContext { Camera9 = tile, PtzPosition = position, Token3 = token, Window = this };
        await RunGuarded(context.ProbeAsync, StringTable.ResourceText5793());
    }
}
