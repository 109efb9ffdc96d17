/*
 * Handles a camera tile's snapshot capture, live stream playback, device clip playback, recording
 * and disconnect, with audit entries and handler notices after successful operations. captureLock
 * serializes StartPlaybackCoreAsync and DisconnectAsync, and connectionRevision lets a disconnect
 * supersede a playback start: DisconnectAsync increments it before taking the lock, and a start
 * that finds the value changed returns early. stopSource.Token cancels the awaited SDK, session
 * and lock-wait calls, except the lock wait in DisconnectAsync.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using App.Licensing;
using App.Recovery;
using CaltaRio.Core;
using LibVLCSharp.Shared;
using Localization;

namespace Playback;

public sealed partial class CameraTile : Border
{
    /// <summary>
    /// Picks one of three capture paths. With device playback active and no deviceSource, it
    /// downloads a clip through activeSdk. With sdkLiveActive, it saves a still through activeSdk
    /// and converts it to JPEG. Otherwise it takes a LibVLC snapshot.
    /// </summary>
    public async Task CaptureTileState()
    {
        AccessGuard.Demand(StringTable.SnapshotFeature());
        // At least one frame must have been displayed and Config must be set; otherwise no branch
        // runs.
        if (!(HasVideo && DisplayedFrames != 0 && Config != null))
            throw new InvalidOperationException(StringTable.NoVideoMessage());
        // This folder path is used only by the LibVLC snapshot branch.
        string text = new DataFolder(CaltaRio.App.App.DataRoot).Folder;
        if (devicePlaybackActive && deviceSource == null)
        {
            if (activeSdk == null)
                throw new InvalidOperationException(StringTable.NoSdkForClipMessage());

            // The same key goes to the download and to ResolvePath, so the resolved path points at
            // the downloaded file.
            string storageKey = BuildLogFileName() + StringTable.ClipKeySuffix();
            await activeSdk.DownloadAsync(storageKey, stopSource.Token);
            // Path resolution runs on a pool thread rather than the UI thread.
            string fileName = await Task.Run(() => global::D.ChannelParser.ResolvePath(CaltaRio.App.App.DataRoot, storageKey));
            // The import title is built from the extension of the resolved file, so it matches the
            // downloaded format.
            new DataFolder(CaltaRio.App.App.DataRoot).Import(fileName, BuildWindowTitle(Path.GetExtension(fileName), null));
            CaltaRio.App.App.Audit.Log(StringTable.SnapshotAuditCategory(), StringTable.ClipSavedAudit(), Config.Id);
            noticeHandlers?.Invoke(StringTable.ClipSavedNotice());
        }
        else if (sdkLiveActive)
        {
            if (activeSdk == null)
                throw new InvalidOperationException(StringTable.NoSdkForRetryMessage());

            string storageKey2 = BuildLogFileName() + StringTable.ClipKeySuffix();
            await activeSdk.SaveStillAsync(storageKey2, stopSource.Token);
            // The still comes as the worker wrote it; it is stored as a JPEG.
            string fileName2 = await Task.Run(new SnapshotConverter { SourcePath = global::D.ChannelParser.ResolvePath(CaltaRio.App.App.DataRoot, storageKey2) }.ConvertToJpeg);
            new DataFolder(CaltaRio.App.App.DataRoot).Import(fileName2, BuildWindowTitle(Path.GetExtension(fileName2), null));
            CaltaRio.App.App.Audit.Log(StringTable.SnapshotAuditCategory(), StringTable.RetryClipSavedAudit(), Config.Id);
            noticeHandlers?.Invoke(StringTable.ClipSavedNotice());
        }
        else
        {
            MediaPlayer mediaPlayer = player;
            // With no video output there is nothing to snapshot, so this fails before building a
            // path.
            if (mediaPlayer == null || mediaPlayer.VoutCount <= 0)
                throw new InvalidOperationException(StringTable.NoVideoMessage());

            string text2 = ClipNaming.GetUniquePath(text, BuildWindowTitle(StringTable.SnapshotExtension(), null));
            // In LibVLC, output index 0 selects the first video output, and zero width and height
            // keep the source size; a false return means no file was written.
            if (!mediaPlayer.TakeSnapshot(0u, text2, 0u, 0u))
                throw new InvalidOperationException(StringTable.SnapshotFailedMessage());

            CaltaRio.App.App.Audit.Log(StringTable.SnapshotAuditCategory(), StringTable.SnapshotSavedAudit(), Config.Id);
            noticeHandlers?.Invoke(StringTable.SnapshotSavedNotice());
        }
    }

    /// <summary>
    /// Returns silently without a stream address or Config. The credentials from Config are put
    /// into the stream URI before a Media is built for the main player. The Media is disposed when
    /// the method returns.
    /// </summary>
    private async Task PlayStreamAsync()
    {
        if (streamAddress == null || Config == null)
            return;

        Uri uri = EndpointPolicy.AuthenticatedStream(streamAddress, Config.Username, Config.Password);
        MediaPlayer mediaPlayer = GetOrCreateMainPlayer();
        videoView.Visibility = Visibility.Visible;
        emptyHintLabel.Visibility = Visibility.Collapsed;
        // The view is made visible before its initialization is awaited.
        await InitializeVideoViewAsync(videoView, default);
        using Media media = new Media(GetOrCreateLibVlc(), uri, Array.Empty<string>());
        ApplyPlaybackOptions(media, sessionAttempt);
        if (!mediaPlayer.Play(media))
            throw new InvalidOperationException(StringTable.PlayFailedMessage());
        // Mute follows isMuted and is set after Play succeeds.
        mediaPlayer.Mute = isMuted;
    }

    /// <summary>
    /// Holds captureLock for the whole start and checks connectionRevision twice. On any failure
    /// inside, it resets the visuals, stops the player, disposes the session, marks the tile Failed
    /// and rethrows; the outer finally releases the lock on every exit that acquired it.
    /// </summary>
    private async Task StartPlaybackCoreAsync(CameraConfig config, int channel, DateTimeOffset start, DateTimeOffset end, Func<CancellationToken, Task>? postLoad, int revision, string displayName)
    {
        // If this wait is cancelled, it throws before the try, so Release is not called for a lock
        // never taken.
        await captureLock.WaitAsync(stopSource.Token);
        try
        {
            try
            {
                // Example: a DisconnectAsync that runs while this waits for the lock increments
                // the revision, so this start returns without touching the tile.
                if (revision != Volatile.Read(ref connectionRevision))
                    return;

                // The old connection is reset first; the fields below then describe the new
                // playback session.
                await ResetToOfflineAsync(false);
                Config = config;
                canShowOverlay = true;
                sdButton.Visibility = Visibility.Collapsed;
                contextButton.Visibility = Visibility.Collapsed;
                devicePlaybackActive = true;
                ProfileToken = StringTable.PlaybackProfileToken();
                streamAddress = null;
                isAttached = false;
                statusChangedHandlers?.Invoke(StringTable.StringAt2());
                clockPaused = false;
                playButton.Content = StringTable.PlayButtonContent();
                playbackStartTime = start;
                playbackEndTime = end;
                // Progress and the frame counters restart at zero for the new session.
                playbackProgress = 0d;
                playbackEpochSeconds = 0L;
                deviceFrameIndex = 0L;
                deviceFrames = 0;
                devicePlaying = false;
                DisplayName = displayName;
                ApplyState(CaltaRio.App.TileState.Connecting, null);
                infoText.Text = StringTable.StringAt2();
                infoText.SetResourceReference(TextBlock.ForegroundProperty, StringTable.NormalTextBrushKey());
                await ReleaseAsync();

                // deviceSource is assigned before StartAsync, so the catch block can dispose the
                // session if StartAsync throws.
                PlaybackSession session = deviceSource = new PlaybackSession(config, channel, GetOrCreateLibVlc(), end);
                await session.StartAsync(stopSource.Token);
                nativeSurface.Visibility = Visibility.Collapsed;
                videoView.Visibility = Visibility.Visible;
                emptyHintLabel.Visibility = Visibility.Collapsed;
                bottomPanel.Visibility = Visibility.Visible;
                // postLoad runs after the session has started but before the player opens it.
                if (postLoad != null)
                    await postLoad(stopSource.Token);

                // Rechecked after the awaits above, so a disconnect requested meanwhile stops the
                // start before the player is opened.
                if (revision != Volatile.Read(ref connectionRevision))
                    return;

                MediaPlayer mediaPlayer = GetOrCreateMainPlayer();
                await InitializeVideoViewAsync(videoView, stopSource.Token);
                // Playback opens at the requested start time with rate 1.
                await session.OpenAndPlayAsync(mediaPlayer, start, 1d, stopSource.Token);
                SetMainPlayerMute(isMuted);
                delayTimer.Interval = TimeSpan.FromMilliseconds(500);
                // lastSdkData is stamped before the 500 ms timer starts.
                lastSdkData = DateTime.UtcNow;
                delayTimer.Start();
                CaltaRio.App.App.Audit.Log(StringTable.PlaybackAuditCategory(), StringTable.PlaybackStartedAudit(), config.Id);
                CaltaRio.App.App.Audit.Log(StringTable.SessionAuditCategory(), StringTable.SessionOpenedAudit(), config.Id);
                updatedHandlers?.Invoke(this);
            }
            catch
            {
                devicePlaybackActive = false;
                bottomPanel.Visibility = Visibility.Collapsed;
                videoView.Visibility = Visibility.Collapsed;
                emptyHintLabel.Visibility = Visibility.Visible;
                if (deviceSource != null)
                {
                    // player is copied to a local so the pool-thread lambda stops the instance
                    // read here.
                    MediaPlayer? current = player;
                    if (current != null)
                        await Task.Run(() => current.Stop());
                    await deviceSource.DisposeAsync();
                    deviceSource = null;
                }

                infoText.Text = StringTable.PlaybackFailedText();
                infoText.SetResourceReference(TextBlock.ForegroundProperty, StringTable.ErrorTextBrushKey());
                ApplyState(CaltaRio.App.TileState.Failed, StringTable.PlaybackFailedReason());
                updatedHandlers?.Invoke(this);
                // Rethrows the original exception after the tile shows the failure.
                throw;
            }
        }
        finally
        {
            captureLock.Release();
        }
    }

    /// <summary>
    /// Requires a stream address or SDK, Config, both record features, active playback and at least
    /// 1 GiB (1073741824 bytes) free on the recordings drive. It then records through the SDK or
    /// through a LibVLC output option.
    /// </summary>
    private async Task StartRecordingAsync()
    {
        if ((streamAddress == null && activeSdk == null) || Config == null)
            throw new InvalidOperationException(StringTable.NoStreamMessage());

        AccessGuard.Demand(StringTable.RecordFeature());
        AccessGuard.Demand(StringTable.RecordLiveFeature());
        if (!IsPlaying)
            throw new InvalidOperationException(StringTable.NotPlayingMessage());

        string text = Path.Combine(CaltaRio.App.App.DataRoot, StringTable.RecordingsFolderName());
        Directory.CreateDirectory(text);
        DriveInfo driveInfo = new DriveInfo(Path.GetPathRoot(text)!);
        if (driveInfo.AvailableFreeSpace < 1073741824L)
            throw new InvalidOperationException(StringTable.LowDiskSpaceMessage());

        string? obj = activeSdk?.Container;
        // An SDK container equal to the mapped value gets the mapped extension; any other SDK
        // container is used as is. With no SDK the null-coalescing falls back to the default
        // extension.
        string text2 = ((!(obj == StringTable.ContainerToMap())) ? (activeSdk?.Container ?? StringTable.DefaultExtension()) : StringTable.MappedExtension());
        string ext = text2;
        // recordingFile is set before starting and cleared on either failure path, so a failed
        // start leaves no recording file recorded.
        recordingFile = Path.Combine(text, BuildLogFileName() + StringTable.RecordingSuffix() + ext);
        statusMessage = BuildWindowTitle(StringTable.RecordingSuffix() + ext, null);
        if (activeSdk != null)
        {
            try
            {
                // Only the file name, not the full local path, is sent with the start command.
                await activeSdk.RequestAsync(StringTable.StartRecordingCommand(), stopSource.Token, null, 1, true, Path.GetFileName(recordingFile), null, null, 0L, 0, 0, 0d, 0f, 0f, 0f, null, 0, null, null);
            }
            catch
            {
                recordingFile = null;
                throw;
            }
        }
        else
        {
            Uri uri = EndpointPolicy.AuthenticatedStream(streamAddress!, Config.Username, Config.Password);
            // The recording uses the preview player, which is separate from the main player.
            MediaPlayer mediaPlayer = GetOrCreatePreviewPlayer();
            using Media media = new Media(GetOrCreateLibVlc(), uri, Array.Empty<string>());
            ApplyCacheOptions(media, sessionAttempt);
            media.AddOption(StringTable.RecordOption());
            // Backslashes become forward slashes and one character is escaped before the path is
            // embedded in the output option.
            string text3 = recordingFile.Replace('\\', '/').Replace(StringTable.PathCharToEscape(), StringTable.EscapedPathChar());
            media.AddOption(StringTable.OutputOptionPrefix() + text3 + StringTable.OutputOptionSuffix());
            media.AddOption(StringTable.ExtraOutputOption());
            if (!mediaPlayer.Play(media))
            {
                recordingFile = null;
                throw new InvalidOperationException(StringTable.RecordingFailedMessage());
            }
        }

        // stateChangedAt is stamped only after the recording has started.
        stateChangedAt = DateTime.UtcNow;
        UpdateRecordingState();
        fullscreenButton.Content = StringTable.RecordingButtonContent();
        UpdateButtonIcons();
        CaltaRio.App.App.Audit.Log(StringTable.RecordingAuditCategory(), StringTable.RecordingStartedAudit(), Config?.Id);
    }

    /// <summary>
    /// Increments connectionRevision before waiting on captureLock, so a playback start that is
    /// waiting or still running sees the change and returns. The lock wait takes no token, so
    /// disconnect still proceeds after stopSource is cancelled.
    /// </summary>
    internal async Task DisconnectAsync()
    {
        activeSessionHandle.Hide();
        ShowOfflinePlaceholder();
        CancelPendingWork();
        loadCts?.Cancel();
        Interlocked.Increment(ref connectionRevision);
        await captureLock.WaitAsync();
        try
        {
            await ResetToOfflineAsync(false);
            CaltaRio.App.App.Audit.Log(StringTable.StopAuditCategory(), StringTable.StoppedAudit(), Config?.Id);
            infoText.Text = StringTable.StoppedText();
            infoText.SetResourceReference(TextBlock.ForegroundProperty, StringTable.NormalTextBrushKey());
            // The tile becomes Disconnected when a Config remains after the reset, and Empty
            // otherwise.
            ApplyState((Config != null) ? CaltaRio.App.TileState.Disconnected : CaltaRio.App.TileState.Empty, null);
            updatedHandlers?.Invoke(this);
        }
        finally
        {
            captureLock.Release();
        }
    }
}
