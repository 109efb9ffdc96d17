/*
 * Runs the main window's tile, export and stop actions: exporting a pending playback range,
 * stepping the expanded tile across pages, restarting or stopping video tiles, cancelling a
 * running load and refreshing the timeline section. The methods share window fields such as
 * pendingPlaybackRange, isDrawerOpen, the page selection indexes, pageChangeInProgress and the
 * loadCancellation/loadTask pair. Most actions end with an App.Audit record once their UI work is
 * done.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using App.Licensing;
using App.Recovery;
using CaltaRio.Core;
using Localization;
using Playback;

namespace CaltaRio.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns a status message for the caller, or null when the user closes a dialog; one export
    /// job gets a save-file dialog with a suggested name, several get a folder dialog whose title
    /// includes the job count.
    /// </summary>
    private async Task<string?> PromptForFolderAsync(ScheduleDialog.RunOptions options)
    {
        // Without a pending range the method returns at once and leaves activeRangeMode unchanged.
        if (pendingPlaybackRange is not { } range) return StringTable.ResourceText5873();
        activeRangeMode = options;

        var (jobs, message) = await ExportJobsAsync(range.Item1, range.Item2, range.Item3, options);
        // An empty job list ends here, showing the export's own message if it gave one.
        if (jobs.Count == 0) return message ?? StringTable.ResourceText5874();

        // The cast yields null when playbackController is not a Window, so the dialogs are then
        // owned by this window.
        Window owner = (Window?)playbackController ?? this;
        string? folder = null;
        if (jobs.Count == 1)
        {
            var dialog = new SaveFileDialog
            {
                Title = StringTable.ResourceText5875(),
                InitialDirectory = new DataFolder(App.DataRoot).Folder,
                FileName = BuildClipTitle(jobs[0].Item1, jobs[0].Item2, jobs[0].Item3),
                Filter = StringTable.ResourceText5876(),
                AddExtension = true,
                DefaultExt = StringTable.aDe(),
                OverwritePrompt = true
            };
            // A cancelled dialog returns null and skips the audit record.
            if (dialog.ShowDialog(owner) != true) return null;
            EnqueueDownload(jobs[0].Item1, jobs[0].Item2, jobs[0].Item3, dialog.FileName);
        }
        else
        {
            var dialog = new OpenFolderDialog
            {
                Title = $"{StringTable.ResourceText5877()}{jobs.Count}{StringTable.ResourceText5878()}",
                InitialDirectory = new DataFolder(App.DataRoot).Folder
            };
            if (dialog.ShowDialog(owner) != true) return null;
            folder = dialog.FolderName;
            StartDownloadJobs(jobs, folder);
        }

        App.Audit.Record(StringTable.auj(), StringTable.ResourceText5879(), null,
            $"{range.Item1.Length}{StringTable.age()}{jobs.Count}{(options.MotionOnly ? StringTable.ResourceText5880() : StringTable.StringAt2())}",
            null, null);
        return message;
    }

    /// <summary>
    /// Moves the expanded view from tile to the next active tile in direction, wrapping through
    /// every slot of every page and loading another page when the target lies there.
    /// </summary>
    private async Task ApplyTileAsync(CameraTile tile, int direction)
    {
        // Stops a second step from starting while an earlier one is still loading a page.
        if (pageChangeInProgress) return;
        var filter = new ChannelTileFilter();
        filter.Columns = LayoutCount;
        filter.Slots = _tiles.Take(filter.Columns).ToArray();
        int position = Array.IndexOf(filter.Slots, tile);
        // Only the first LayoutCount tiles can be stepped from; any other tile is ignored.
        if (position < 0) return;

        bool grouped = isDrawerOpen;
        int count;
        if (grouped && selectedItems is { } items)
        {
            filter.Row = selectedItemCount;
            count = items.Length;
            filter.Fallback = _ => true;
        }
        else if (!grouped && (filter.Tiles4 = presetItems) != null)
        {
            filter.Row = selectedPresetIndex;
            count = filter.Tiles4.Count;
            filter.Fallback = filter.HasTile;
        }
        else
        {
            filter.Row = 0;
            count = filter.Columns;
            filter.Fallback = _ => false;
        }

        // Turns the slot into a global index, e.g. 4 columns, page 2, position 1 gives 9.
        int start = filter.Row * filter.Columns + position;
        int target = -1;
        // Starting at 1 skips the current tile; with count 1 or less no target is found.
        for (int i = 1; i < count; i++)
        {
            // The double modulo keeps negatives in range: start 0, direction -1, count 10 gives
            // ((-1 % 10) + 10) % 10 = 9.
            int candidate = ((start + direction * i) % count + count) % count;
            if (filter.IsTileActive(candidate))
            {
                target = candidate;
                break;
            }
        }
        if (target < 0) return;

        // The target's column selects the slot shown on its page, e.g. target 9 with 4 columns is
        // slot 1 on page 2.
        var expanded = filter.Slots[target % filter.Columns];
        _expandedTile = expanded;
        SetLastTile(expanded);
        OnTileStateChanged(expanded);
        RebuildVideoGrid();

        int page = target / filter.Columns;
        if (page != filter.Row)
        {
            pageChangeInProgress = true;
            try
            {
                if (grouped) await LoadPageAsync(page, false);
                else await ShowPageAsync(page, false, false);
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
            finally
            {
                pageChangeInProgress = false;
            }

            // If the page load failed or left a different page selected, the expansion returns to
            // the original tile.
            if ((grouped ? selectedItemCount : selectedPresetIndex) != page)
            {
                _expandedTile = tile;
                OnTileStateChanged(tile);
                RebuildVideoGrid();
                return;
            }
            OnTileStateChanged(expanded);
        }

        App.Audit.Record(StringTable.aub(), StringTable.ResourceText5883(), expanded.Config?.Id, null, null, null);
    }

    /// <summary>
    /// As an async void handler it catches its own exceptions, records the exception type and shows
    /// the error.
    /// </summary>
    private async void OnBulkExportMotionZipClicked(object sender, RoutedEventArgs e)
    {
        if (!ConfirmStopStreams(_tiles, StringTable.ResourceText5884())) return;
        if (!isDrawerOpen) ClearPages();
        else ResetPages();
        // The button activity stays active until the method returns, including after an error.
        using var activity = ButtonActivity.Begin(sender as Button, true);
        try
        {
            await ScanNetworkAsync();
        }
        catch (Exception ex)
        {
            App.Audit.Record(StringTable.ResourceText5885(), StringTable.StringAt299(), null, ex.GetType().Name, null, null);
            ShowError(ex);
        }
    }

    private async Task RestartAllTilesAsync()
    {
        // Taking the tile list before ReloadTilesAsync means the tiles restarted are the ones
        // present before the reload.
        var tiles = _tiles.ToArray();
        string section = isDrawerOpen ? StringTable.ro() : StringTable.Pb();
        if (isDrawerOpen) ResetPlaybackCounters();
        ShowInfoStatus(StringTable.StringAt2());
        await ReloadTilesAsync();
        await Task.WhenAll(tiles.Select(tile => DelegateCache2.Instance.RunVideoAsync(tile)));
        App.Audit.Record(section + StringTable.ResourceText5886(), StringTable.aWt(), null, null, tiles.Length.ToString(CultureInfo.InvariantCulture), null);
        ShowInfoStatus(section == StringTable.ro() ? StringTable.ResourceText5888() : StringTable.ResourceText5887());
    }

    private async Task CancelLoadingAsync()
    {
        failureCount++;
        try
        {
            var cancellation = loadCancellation;
            var task = loadTask;
            loadCancellation = null;
            loadTask = null;
            cancellation?.Cancel();
            if (task != null) await task;
            cancellation?.Dispose();
            if (loadCancellation == null) pauseButton.Content = StringTable.ResourceText5889();
        }
        finally
        {
            failureCount--;
        }
    }

    private async void OnStopGroupClicked(object sender, RoutedEventArgs e)
    {
        var filter = new ConfigIdFilter();
        using var activity = ButtonActivity.Begin(sender as Button, true);
        var group = GetTargetGroup(sender);
        if (group == null) return;

        // Tiles are chosen by the camera ids of the group's members, not by the tiles' own group.
        filter.ConfigIds = group.Members.Select(member => DelegateCache2.Instance.GetCameraIdOf(member)).ToHashSet();
        var tiles = layoutAnimator.Tiles.Where(tile => filter.IsLiveConfigured(tile)).ToArray();
        if (!ConfirmStopStreams(tiles, StringTable.ResourceText5890() + group.Name + StringTable.lm())) return;
        // Pages are cleared only when the last error message is the one built for this group.
        if (lastErrorMessage == StringTable.BCp() + group.Name + StringTable.lm()) ClearPages();

        await Task.WhenAll(tiles.Select(tile => DelegateCache2.Instance.RunVideoLoad(tile)));
        App.Audit.Record(StringTable.ResourceText5891(), StringTable.dy(), null, null,
            $"{group.Id.ToString(StringTable.StringAt104())}{StringTable.EN()}{tiles.Length}", null);
    }

    /// <summary>
    /// Does nothing outside the timeline section.
    /// </summary>
    private async void RefreshTimelineSection()
    {
        if (CurrentSection != StringTable.ro()) return;
        await RunGuarded(ScanNetworkAsync, StringTable.ResourceText5892());
        isDownloadingClip = false;
        // isStreamStalled is true only while the slider is set back to zero.
        isStreamStalled = true;
        SeekSlider.Value = 0d;
        isStreamStalled = false;
        // A lastRefreshTime still at default shows fallback text instead of a formatted time.
        cursorTimeText.Text = lastRefreshTime == default ? StringTable.atz() : lastRefreshTime.ToString(StringTable.Nx());
        cursorBorder.Visibility = Visibility.Collapsed;
        RedrawTimeline();
    }

    private async Task EditDeviceAsync(CameraConfig config, CameraProfile profile)
    {
        // With no selection the exception is thrown here, before RunGuarded, so it reaches the
        // caller.
        var replacer = new CameraReplacer2
        {
            Target = config,
            Options = profile,
            Window = this,
            Replacement = _selected ?? throw new InvalidOperationException(StringTable.ResourceText5893())
        };
        await RunGuarded(replacer.SwapCameraAsync, StringTable.ResourceText5894());
    }
}
