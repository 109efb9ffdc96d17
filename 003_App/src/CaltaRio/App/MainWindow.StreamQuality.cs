/*
 * Part of the main window that drives camera tiles: it starts playback on a set of tiles, selects
 * a tile for PTZ control, switches stream quality on every playing tile and reports the result,
 * resizes the video grid to a preset tile count, and removes a camera channel after the user
 * confirms. Several handlers take a number from a shared counter (playbackStartTicks, pollCount,
 * lastFrameTicks) before awaiting. After the await they compare it with the counter again, so a
 * newer call makes an older one stop before it changes shared UI state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using App.Licensing;
using App.Recovery;
using Localization;
using Playback;

namespace CaltaRio.App;

public partial class MainWindow : Window
{
    private async Task LoadRecordingsAsync(DateTimeOffset time, CameraTile source, bool synced, CameraTile target, bool? isPaused, IReadOnlyCollection<CameraTile> entries)
    {
        // One worker is shared by every target, so the time, the paused override and the
        // generation it carries are the same for every tile in this call.
        var worker = new DevicePlaybackWorker
        {
            Camera13 = target,
            PausedOverride = isPaused,
            Owner = this,
            PlaybackTime = time,
        };

        // The fallback to GetTargetPlaybacks applies only when entries is null; an empty
        // collection gives no targets and no fallback.
        var candidates = entries?.Where(DelegateCache2.Instance.IsPlaybackFeed) ?? GetTargetPlaybacks(source, synced);
        var targets = candidates.Where(worker.IsNotTarget).Select(worker.BuildTarget).ToArray();

        // Generation is set before WhenAll enumerates the lazy Select, so it is already stamped
        // when the first ApplyTargetAsync call runs.
        worker.Generation = Interlocked.Increment(ref playbackStartTicks);
        pendingRetryTime = time;
        selectedDate = DateTime.UtcNow.AddSeconds(8.0);
        MarkUserScrolled();

        await Task.WhenAll(targets.Select(worker.ApplyTargetAsync));
    }

    private async Task WaitForTileLockAsync(CameraTile tile)
    {
        // The lock is taken and released at once, which only waits for whoever holds it now. A
        // tile with no registered lock returns immediately.
        if (cameraLocks.TryGetValue(tile, out var tileLock))
        {
            await tileLock.WaitAsync();
            tileLock.Release();
        }
    }

    private async void OnTileStateChanged(CameraTile tile)
    {
        if (!_tiles.Contains(tile))
        {
            return;
        }

        // pollCount acts as a version number. If a second call for tile B increments it to 2 while
        // call A (version 1) is awaiting, A sees 2 != 1 and gives up, so B is the one that gets
        // selected.
        pollCount++;
        var version = pollCount;

        if (!ReferenceEquals(_selected, tile))
        {
            await ReloadTilesAsync();
        }

        // The tile is checked again after the await because the reload may have removed it, or a
        // drag may have started, since the first check.
        if (pollCount != version || isDragInProgress || !_tiles.Contains(tile))
        {
            return;
        }

        _selected = tile;
        // Exactly one tile ends up locked: the selected one gets true and every other tile gets
        // false.
        foreach (var other in _tiles)
        {
            other.SetLocked(ReferenceEquals(other, tile));
        }
        UpdatePtzControls();
    }

    private async void OnStreamQualityClickAsync(object sender, RoutedEventArgs e)
    {
        var context = new ActivityContext();
        using (ButtonActivity.Begin(sender as Button, false))
        {
            // Any Tag other than the one compared string, including a missing Tag, counts as high
            // definition.
            context.HighDefinition = (sender as FrameworkElement)?.Tag?.ToString() != StringTable.ajR();
            var sequence = Interlocked.Increment(ref lastFrameTicks);
            isExportRunning = context.HighDefinition;
            isDialogOpen = false;
            UpdateButtonStyles();

            try
            {
                var recorder = new FailureRecorder { Filter = context };
                // A later click increments lastFrameTicks, so an older click stops here before it
                // writes an audit entry.
                if (sequence != Volatile.Read(ref lastFrameTicks))
                {
                    return;
                }

                recorder.Label = Guid.NewGuid().ToString(StringTable.StringAt104());
                App.Audit.Record(StringTable.ResourceText5851(), StringTable.aLt(), null, null, recorder.Label, null);

                var targets = layoutAnimator.entries.Where(DelegateCache2.Instance.IsActivePlaying).ToArray();
                recorder.FailureCount = 0;
                recorder.Failures = new ConcurrentBag<string>();

                await Task.WhenAll(targets.Select(recorder.RecordFailureAsync));

                // After the concurrent work, a superseded click records a separate audit entry and
                // returns without showing a status line.
                if (sequence != Volatile.Read(ref lastFrameTicks))
                {
                    App.Audit.Record(StringTable.ResourceText5851(), StringTable.azH(), null, null, recorder.Label, null);
                    return;
                }

                isExportRunning = context.HighDefinition;
                UpdateButtonStyles();

                var mode = !context.HighDefinition ? StringTable.ResourceText5852() : StringTable.ResourceText5853();
                var matched = targets.Count(context.Matches);

                string message;
                // With zero targets no failures can be recorded and matched is 0, so 0 == 0 gives
                // the Success tone below together with this "none" message.
                if (targets.Length == 0)
                {
                    message = StringTable.RL() + mode + StringTable.ResourceText5858();
                }
                else if (recorder.FailureCount > 0)
                {
                    var summary = $"{matched}{StringTable.StringAt283()}{targets.Length}{StringTable.ResourceText5854()}{mode}{StringTable.ky()}{recorder.FailureCount}{StringTable.ResourceText5857()}";
                    // The failure strings are grouped and the key of the first group in descending
                    // order is taken. If the bag is empty the key is null and the message ends
                    // without a reason.
                    var reason = recorder.Failures
                        .GroupBy(DelegateCache2.Instance.PassThroughText)
                        .OrderByDescending(DelegateCache2.Instance.BuildCameraChannels)
                        .FirstOrDefault()?.Key;

                    message = summary + (string.IsNullOrEmpty(reason)
                        ? StringTable.dI()
                        : StringTable.StringAt297() + reason.TrimEnd('.') + StringTable.dI());
                }
                else if (matched == targets.Length)
                {
                    message = $"{StringTable.asL()}{matched}{StringTable.StringAt283()}{targets.Length}{StringTable.ResourceText5856()}{mode}{StringTable.dI()}";
                }
                else
                {
                    message = $"{matched}{StringTable.StringAt283()}{targets.Length}{StringTable.ResourceText5854()}{mode}{StringTable.ResourceText5855()}";
                }

                // Any failure gives Warning. Otherwise it is Success when every target matched and
                // Info when only some did.
                var tone = recorder.FailureCount > 0
                    ? StatusTone.Warning
                    : matched == targets.Length ? StatusTone.Success : StatusTone.Info;

                ShowStatusLine(message, tone);
                App.Audit.Record(StringTable.ResourceText5851(), StringTable.dy(), null, null, recorder.Label, null);
            }
            catch (Exception ex)
            {
                App.Audit.Record(StringTable.ResourceText5851(), StringTable.StringAt299(), null, ex.GetType().Name, null, null);
                ShowError(ex);
            }
        }
    }

    private async Task SetLayoutCountAsync(int pageIndex)
    {
        var index = GetLayoutIndex(pageIndex);
        // The index picks the tile count from the presets; for example, index 2 gives 9 tiles.
        layoutAnimator.columns = new[] { 1, 4, 9, 16, 36, 64 }[index];
        SetExpandedTile(layoutAnimator, null);
        EnsureTileCount(layoutAnimator, layoutAnimator.columns);

        // Tiles beyond the new count stay in entries but are left out of the grid.
        var hidden = layoutAnimator.entries.Skip(layoutAnimator.columns).ToArray();

        if (!isDrawerOpen)
        {
            // The flag is held only while the combo box selection is set from code, and finally
            // resets it even if setting the selection throws.
            isFullscreen = true;
            try
            {
                zoomComboBox.SelectedIndex = index;
            }
            finally
            {
                isFullscreen = false;
            }
        }

        videoGrid.Children.Clear();
        var (rows, columns) = GetGridDimensions(layoutAnimator.columns);
        videoGrid.Rows = rows;
        videoGrid.Columns = columns;
        foreach (var tile in layoutAnimator.entries.Take(layoutAnimator.columns))
        {
            videoGrid.Children.Add(tile);
        }
        ResizeTileGrids();

        // If the selected tile is now hidden, selection moves to the first tile. The handler is
        // async void and is not awaited.
        if (!isDrawerOpen && _selected != null && hidden.Contains(_selected))
        {
            OnTileStateChanged(_tiles[0]);
        }

        // StartStreamTaskB runs on every tile that dropped out of the visible grid.
        await Task.WhenAll(hidden.Select(DelegateCache2.Instance.StartStreamTaskB));
    }

    private async void RemoveCamera_Click(object sender, RoutedEventArgs e)
    {
        using var activity = ButtonActivity.Begin(sender as Button, true);
        var context = new ProfileLoadContext { Window = this };
        context.Camera16 = PtzTile;
        context.Control = context.Camera16?.Control;
        if (context.Control == null) return;

        // When the tile does not match the last key, channels are synced instead and nothing is
        // removed.
        if (!IsSameAsLastKey(context.Camera16))
        {
            await RunGuarded(context.SyncChannelsAsync, StringTable.ResourceText5859());
            return;
        }

        context.Channel = timeComboBox.SelectedItem as CameraEntry;
        if (context.Channel == null) return;

        var label = context.Channel.Name;
        // The suffix is removed with an ordinal comparison. Whether it was present decides which
        // of the two warning texts is shown.
        context.Token5 = label.EndsWith(StringTable.BCM(), StringComparison.Ordinal)
            ? label[..^StringTable.BCM().Length]
            : label;
        var warning = context.Token5 != label
            ? $"{StringTable.ResourceText5860()}{context.Camera16.DisplayName}{StringTable.Bce()}{context.Token5}{StringTable.Rm()}"
            : $"{StringTable.ResourceText5860()}{context.Camera16.DisplayName}{StringTable.Bce()}{context.Token5}{StringTable.ResourceText5861()}{context.Token5}{StringTable.ResourceText5862()}";

        // Any answer other than Yes, including closing the dialog, cancels the removal.
        if (MessageDialog.Show(this, warning, StringTable.ResourceText5863(),
                MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.None, null, null, null) != MessageBoxResult.Yes)
            return;

        await RunGuarded(context.ReloadAsync, StringTable.ResourceText5864());
    }
}
