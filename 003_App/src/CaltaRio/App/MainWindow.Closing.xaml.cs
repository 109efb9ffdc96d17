/*
 * Handles a set of window actions: capturing the state of the PtzTile tile, building channel
 * entries per camera, a staged window close, routing playback commands, importing devices from a
 * file, and loading one device into the tree. Closing is a two-pass flow. The first Closing event
 * is cancelled, the shutdown work runs, and then Close is queued again with isWindowInitialized
 * set, so the second pass goes through. Playback commands share playbackLock and the
 * playbackStartTicks counter, so only the newest waiting command is sent.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using App.Charting;
using App.Licensing;
using App.Recovery;
using CaltaRio.Core;
using Localization;
using Microsoft.Win32;
using Playback;
using Button = System.Windows.Controls.Button;

namespace CaltaRio.App;

public partial class MainWindow : Window, IMainView
{
    private async void OnProfileImageClickAsync(object sender, RoutedEventArgs e)
    {
        // The button activity scope ends when the using block exits, including on the early
        // return.
        using (ButtonActivity.Begin(sender as Button, true))
        {
            var tile = PtzTile;
            var control = tile?.Control;
            // With no control, a status message is shown and the cancellation is not reset.
            if (control == null)
            {
                ShowInfoStatus(StringTable.ResourceText5728());
                return;
            }
            ResetCancellation();
            await RunGuarded(tile!.CaptureTileState, StringTable.ResourceText5729());
        }
    }

    private IEnumerable<ChannelEntry> EnumerateChannelEntries(CameraGroup? group)
    {
        // A null group gives an empty member list, so FindChannel returns null and substreams fall
        // back to defaults.
        IReadOnlyList<CameraChannel> members = group?.Members ?? Array.Empty<CameraChannel>();

        CameraChannel? FindChannel(Guid cameraId, int channel) =>
            members.FirstOrDefault(member => member.CameraId == cameraId && member.Channel == channel);

        foreach (var camera in cameras)
        {
            var channels = recordingsByCamera.GetValueOrDefault(camera.Id);
            // A camera with no recording list, or with at most one channel, yields exactly one
            // online entry. Its SdkChannel is clamped to at least 1, so 0 becomes 1.
            if (channels == null || channels.Count <= 1)
            {
                var sdkChannel = Math.Max(1, camera.SdkChannel);
                var configured = FindChannel(camera.Id, sdkChannel);
                yield return new ChannelEntry(camera, sdkChannel, configured?.Substream ?? camera.SdkSubstream, camera.Name, true);
                continue;
            }

            // Offline channels are kept only when the group configures them. An unconfigured
            // channel defaults to Substream false.
            foreach (var channel in channels.Where(info => info.Online || FindChannel(camera.Id, info.Number) != null))
            {
                var configured = FindChannel(camera.Id, channel.Number);
                yield return new ChannelEntry(camera, channel.Number, configured?.Substream ?? false, channel.Name, channel.Online);
            }

            // Group members whose channel number is missing from the recording list still get an
            // offline entry, named with the prefix plus the number, for example 4 gives the prefix
            // followed by 4.
            foreach (var member in members.Where(member => member.CameraId == camera.Id && channels.All(info => info.Number != member.Channel)))
            {
                yield return new ChannelEntry(camera, member.Channel, member.Substream, $"{StringTable.ChannelNamePrefix()}{member.Channel}", false);
            }
        }
    }

    private async void OnClosingAsync(object? sender, CancelEventArgs e)
    {
        // True only on the second pass after shutdown has finished, so the window is allowed to
        // close.
        if (isWindowInitialized)
            return;
        // The close is cancelled first; the real close is queued at the end of this handler.
        e.Cancel = true;
        // Close requests that arrive while confirming or shutting down are ignored.
        if (isDragInProgress || isDraggingWindow)
            return;
        if (!ConfirmExit())
            return;

        // Set while the async confirmation is pending, so a re-entrant close returns early. The
        // finally block clears it on decline or exception.
        isDraggingWindow = true;
        try
        {
            if (!await ConfirmCloseAsync())
                return;
        }
        finally
        {
            isDraggingWindow = false;
        }

        // Stays true for the rest of the shutdown, so further Closing events are swallowed.
        isDragInProgress = true;
        IsEnabled = false;
        dragScrollTimer.Stop();
        LicenseGate.StopBackgroundChecks();
        AccessGuard.Changed -= RefreshLayoutAsync;
        global::App.Cameras.UserSettings.Changed -= ReloadLayoutIfVisible;
        recordingMonitor?.Stop();
        HideHoverPreview();
        RefreshPlaybackAsync();
        shutdownSource.Cancel();
        // Placement and session are not saved during a verification run.
        if (!App.VerificationRun)
        {
            SaveWindowPlacement();
            SaveLiveSession();
        }
        statusPollTimer.Stop();
        // Iterates a snapshot of the sessions, then clears the dictionary.
        foreach (var window in videoSessionsByDevice.Values.ToArray())
        {
            window.CloseWindow();
        }
        videoSessionsByDevice.Clear();

        var closeTask = LoadDevicesAsync();
        // Waits at most 8 seconds. On timeout it writes an audit entry and continues without
        // waiting further.
        if (await Task.WhenAny(closeTask, Task.Delay(TimeSpan.FromSeconds(8))) != closeTask)
        {
            App.Audit.Write(StringTable.ResourceText5730(), StringTable.ResourceText5731(), null, null, null, null);
        }

        playerPool.StopAll(TimeSpan.FromSeconds(2));
        var libVlc = VlcInstanceProvider.Current;
        if (libVlc != null)
        {
            libVlc.Dispose();
        }
        else
        {
            // If no instance exists yet, the task's result is disposed once it completes
            // successfully. A faulted or cancelled task is ignored.
            libVlcTask.ContinueWith(task =>
            {
                if (task.IsCompletedSuccessfully)
                    task.Result.Dispose();
            }, TaskScheduler.Default);
        }

        isWindowInitialized = true;
        // Queued so that Close runs after this handler returns.
        Dispatcher.BeginInvoke(new Action(Close));
    }

    private async Task ApplyPlaybackCommandAsync(string command, double value, CameraTile? tile)
    {
        // Value is a fraction of the playback range. For example, start 10:00, end 11:00 and value
        // 0.25 seek to 10:15.
        if (command == StringTable.ResourceText5732() && tile != null)
        {
            await LoadRecordingsAsync(tile.PlaybackStart + (tile.PlaybackEnd - tile.PlaybackStart) * value, tile, false, null, null, null);
            return;
        }
        if (command == StringTable.SkipCommand() && tile != null)
        {
            // Value is a signed offset in seconds from the current playback clock.
            await LoadRecordingsAsync(tile.PlaybackClock.AddSeconds(value), tile, false, null, null, null);
            return;
        }
        if (command == StringTable.DownloadClipCommand())
        {
            // Sets the download flag from the value, then falls through so the command is still
            // sent.
            isDownloadingClip = value > 0d;
        }

        var targets = GetTargetPlaybacks(tile, false);
        // The version is taken before waiting on the lock. If a newer command incremented the
        // counter meanwhile, this one returns without sending.
        var version = ++playbackStartTicks;
        await playbackLock.WaitAsync();
        try
        {
            if (version != playbackStartTicks)
                return;
            // Sends to all targets concurrently while the lock is held.
            await Task.WhenAll(targets.Select(target => SendPlaybackCommandAsync(target, command, value)));
        }
        finally
        {
            playbackLock.Release();
        }
    }

    private async void OnImportDevicesClickAsync(object sender, RoutedEventArgs e)
    {
        if (!CheckPermission(StringTable.ImportPermissionKey()))
            return;

        using (ButtonActivity.Begin(sender as Button, true))
        {
            var openDialog = new OpenFileDialog
            {
                Title = StringTable.ResourceText5733(),
                Filter = StringTable.ResourceText5734()
            };
            // A null dialog result (dismissed) counts as cancel.
            if (!openDialog.ShowDialog(this).GetValueOrDefault())
                return;

            var passwordDialog = new PasswordDialog(StringTable.ResourceText5733(), false, 1, StringTable.PasswordPrompt(), null) { Owner = this };
            if (!(await DialogHost.ShowOwnedDialogAsync(passwordDialog, this)).GetValueOrDefault())
                return;

            await RunOperationAsync(() => AddDevicesAsync(openDialog, passwordDialog), StringTable.ResourceText5735(), null);
        }
    }

    private async Task PinDeviceAsync(DeviceTreeItem item)
    {
        // Devices with no transport are skipped without any status change.
        if (item.Camera.Transport == CameraTransport.None)
            return;

        var stopwatch = Stopwatch.StartNew();
        ShowInfoStatus(StringTable.StringAt2());
        await ConnectDeviceAsync(item, false);
        // The channel count is read after connecting, and is 0 when the camera has no recording
        // entry.
        var channelCount = recordingsByCamera.GetValueOrDefault(item.Camera.Id)?.Count ?? 0;
        App.Audit.Write(StringTable.ResourceText5695(), StringTable.ResourceText5736(), item.Camera.Id,
            $"{StringTable.ResourceText5737()}{stopwatch.ElapsedMilliseconds}{StringTable.ResourceText5738()}{channelCount}", null, null);
        SetStatus($"{StringTable.ResourceText5739()}{channelCount}{StringTable.ResourceText5740()}{item.Name}{StringTable.ChannelsLoadedSuffix()}", StatusTone.Success);
    }

    private async Task LoadDeviceSafelyAsync(DeviceTreeItem item)
    {
        try
        {
            await PinDeviceAsync(item);
        }
        catch (Exception ex)
        {
            // On failure, the item's children are cleared and only the exception type name is
            // audited before the error is shown.
            item.Children.Clear();
            App.Audit.Write(StringTable.ResourceText5695(), StringTable.StringAt299(), item.Camera.Id, ex.GetType().Name, null, null);
            ShowError(ex);
        }
        finally
        {
            // Runs in finally, so the id leaves the pending set on both success and failure.
            pendingDeviceIds.Remove(item.Camera.Id);
        }
    }
}
