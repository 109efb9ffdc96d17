/*
 * Brings a camera tile down to its offline state and starts or stops recording.
 * ResetToOfflineAsync runs a fixed sequence: it shows the placeholder, releases talk, mutes, stops
 * timers and recording, stops the SDK, player and device source, then clears the playback flags
 * and swaps which panels are visible. Most stages catch and audit their own failures so the later
 * stages still run. StopRecordingAsync is shared by teardown and ToggleRecordingAsync, and only
 * the toggle path holds captureLock around it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using App.Licensing;
using Localization;

namespace Playback;

public sealed partial class CameraTile : Border
{
    /// <summary>
    /// When isDisposing is true, activeSdk is neither stopped nor cleared, and Control keeps its
    /// value; every other step runs either way.
    /// </summary>
    private async Task ResetToOfflineAsync(bool isDisposing)
    {
        ShowOfflinePlaceholder();
        StopStream(null, false);
        canShowOverlay = false;
        CloseOverlays();

        // Talk is released if either the Talking flag or a live session exists, and the talk UI is
        // refreshed even when the release failed.
        if (Talking || talkSession != null)
        {
            try
            {
                await ReleaseTalkAsync();
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                CaltaRio.App.App.Audit.Write(StringTable.TalkAudit(), StringTable.TalkStopFailed(), Config?.Id, global::d.ErrorFormatter.Describe(ex), null, null);
            }

            RefreshTalkUi();
        }

        // Only a tile that was unmuted changes state, and audibleTileRef is cleared only when it
        // points at this tile, so another tile's audible claim stays intact.
        if (!isMuted)
        {
            isMuted = true;
            SetMainPlayerMute(true);

            if (ReferenceEquals(audibleTileRef, this))
            {
                audibleTileRef = null;
            }

            UpdateButtonIcons();
        }

        delayTimer.Stop();
        animationTimer.Stop();

        try
        {
            await StopRecordingAsync();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            CaltaRio.App.App.Audit.Write(StringTable.TileAudit(), StringTable.StringAt299(), Config?.Id, global::d.ErrorFormatter.Describe(ex), null, null);
        }

        if (activeSdk != null && !isDisposing)
        {
            try
            {
                await activeSdk.StopAsync();
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException or OperationCanceledException)
            {
                CaltaRio.App.App.Audit.Write(StringTable.SdkStopFailed(), StringTable.StringAt299(), Config?.Id, ex.GetType().Name, null, null);
            }

            activeSdk = null;
            Control = null;
        }

        // The local copy pins the player instance that the background lambda will stop.
        var mediaPlayer = player;

        if (mediaPlayer != null)
        {
            try
            {
                // Task.Run moves the blocking Stop call off the calling thread.
                await Task.Run(() => mediaPlayer.Stop());
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                CaltaRio.App.App.Audit.Write(StringTable.PlayerStopFailed(), StringTable.StringAt299(), Config?.Id, ex.GetType().Name, null, null);
            }
        }

        if (deviceSource != null)
        {
            try
            {
                await deviceSource.DisposeAsync();
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                CaltaRio.App.App.Audit.Write(StringTable.SourceDisposeFailed(), StringTable.StringAt299(), Config?.Id, ex.GetType().Name, null, null);
            }

            deviceSource = null;
            // The player rate is reset to 1 only when a device source existed.
            player?.SetRate(1f);
        }

        streamAddress = null;

        // Nullable struct values are copies, so the pending playback is read, stamped with the
        // current PlaybackClock, and written back before device playback is flagged off.
        if (devicePlaybackActive && pendingPlayback.HasValue)
        {
            var playback = pendingPlayback.GetValueOrDefault();
            playback.At = PlaybackClock;
            pendingPlayback = playback;
        }

        devicePlaybackActive = false;
        sdkLiveActive = false;
        nativeLiveHealthy = false;
        decodedFrames = 0L;
        devicePlaying = false;
        sdkPlaybackActive = false;
        nativeSurface.ShowChild(false, true);
        ((UIElement)nativeSurface).Visibility = Visibility.Collapsed;
        ((UIElement)bottomPanel).Visibility = Visibility.Collapsed;
        ((UIElement)videoView).Visibility = Visibility.Collapsed;
        ((UIElement)emptyHintLabel).Visibility = Visibility.Visible;
    }

    private async Task StopRecordingAsync()
    {
        // The resolver captures the file path and status message now, because recordingFile is set
        // to null further down.
        var resolver = new PathResolver
        {
            Owner = this,
            FilePath = recordingFile,
            Suffix = statusMessage
        };

        bool hadRecording = recordingFile != null;
        bool stopped = true;

        // The stop command is sent only when the SDK is live or its container equals the native
        // container string.
        if (hadRecording && activeSdk != null && (sdkLiveActive || activeSdk.Container == StringTable.NativeContainer()))
        {
            try
            {
                await activeSdk.ExecuteAsync(StringTable.StopRecordCommand(), CancellationToken.None, null, 1, true, null, null, null, 0L, 0, 0, 0d, 0f, 0f, 0f, null, 0, null, null);
            }
            catch (InvalidOperationException)
            {
                // A rejected stop suppresses the "stopped" audit, but the file is still cleared
                // and handed to path resolution.
                stopped = false;
                CaltaRio.App.App.Audit.Write(StringTable.TileAudit(), StringTable.StringAt299(), Config?.Id, StringTable.StopRecordRejected(), null, null);
                LogEvent(StringTable.StopRecordRejected(), StringTable.StopRecordRejectedDetail());
            }
        }

        var preview = previewPlayer;

        if (preview != null)
        {
            await Task.Run(() => preview.Stop());
        }

        recordingFile = null;
        fullscreenButton.Content = StringTable.RecordButtonText();
        UpdateButtonIcons();
        UpdateRecordingState();

        if (hadRecording && resolver.FilePath != null && File.Exists(resolver.FilePath))
        {
            var completion = new SnapshotCompletion
            {
                Resolver = resolver,
                CorrelationId = Config?.Id
            };

            // The task is not awaited, and the continuation runs only when ResolvePath faults, so
            // OnPathResolved handles failures only.
            _ = Task.Run(completion.Resolver.ResolvePath).ContinueWith(completion.OnPathResolved, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
        }

        if (hadRecording)
        {
            if (stopped)
            {
                CaltaRio.App.App.Audit.Write(StringTable.TileAudit(), StringTable.RecordingStopped(), Config?.Id, null, null, null);
            }

            infoText.Text = IsPlaying ? StringTable.PlaybackInfoText() : StringTable.LiveInfoText();
        }
    }

    private async Task ReleaseTalkAsync()
    {
        // toggleLock is released in finally, so a throwing ReconnectAsync2 does not leave it held.
        await toggleLock.WaitAsync();

        try
        {
            await ReconnectAsync2();
        }
        finally
        {
            toggleLock.Release();
        }
    }

    private async Task ToggleRecordingAsync()
    {
        if (devicePlaybackActive)
        {
            // Recording cannot toggle during device playback, and the permission check applies
            // only to starting.
            throw new InvalidOperationException(StringTable.RecordingUnavailableDuringPlayback());
        }

        if (!IsRecording)
        {
            AccessGuard.Demand(StringTable.RecordPermission());
        }

        // If stopSource is cancelled, the wait throws before the try, so no release runs for a
        // lock that was never taken.
        await captureLock.WaitAsync(stopSource.Token);

        try
        {
            // This parses as (streamAddress == null && activeSdk == null) || Config == null, so
            // one stream source plus a config is enough.
            if (streamAddress == null && activeSdk == null || Config == null)
            {
                throw new InvalidOperationException(StringTable.NoStreamToRecord());
            }

            // The snapshot taken before the toggle picks both the action and the notice: a
            // non-null file means a stop followed by the saved notice.
            var file = recordingFile;

            if (file == null)
            {
                await StartRecordingAsync();
            }
            else
            {
                await StopRecordingAsync();
                CaltaRio.App.App.Audit.Write(StringTable.RecordingAudit(), StringTable.RecordingToggledOff(), Config?.Id, null, null, null);
            }

            if (file != null)
            {
                noticeHandlers?.Invoke(StringTable.RecordingSavedNotice());
            }
            else
            {
                noticeHandlers?.Invoke(activeSdk == null ? StringTable.RecordingStartedNotice() : StringTable.SdkRecordingStartedNotice());
            }

            updatedHandlers?.Invoke(this);
        }
        finally
        {
            captureLock.Release();
        }
    }

    private async Task SelectAsync()
    {
        // Listeners are told first, then isAudioReady is reset before talk monitoring, and
        // monitoring errors are logged rather than thrown.
        onSelected?.Invoke(this);

        try
        {
            isAudioReady = false;
            await MonitorTalkStateAsync();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            LogError(ex);
        }
    }

    private async Task ConnectIfAllowedAsync()
    {
        // The tile is cleared only when CanEndRecording allows the connect action.
        if (CanEndRecording(StringTable.ConnectAction()))
        {
            await ClearAsync();
        }
    }

    /// <summary>
    /// Yields depth-first in pre-order through nested iterators: for A with children B (child C)
    /// and D, it yields B, C, D.
    /// </summary>
    private static IEnumerable<DependencyObject> EnumerateVisualDescendants(DependencyObject parent)
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);

            yield return child;

            foreach (var descendant in EnumerateVisualDescendants(child))
            {
                yield return descendant;
            }
        }
    }
}
