/*
 * Handles the tile's playback speed buttons, preview capture, video view readiness, teardown and
 * native surface resizing. Each speed command first calls EnsureConnected; when a device playback
 * session exists it passes a speed to SetClipPositionAsync and skips the audit, otherwise it calls
 * the SDK and records an audit entry. Preview capture uses an SDK snapshot when there is no device
 * session and a LibVLC snapshot otherwise, deleting the temporary file in both cases. Resizing is
 * guarded by the isStopping flag so overlapping calls return early, and it remembers the last
 * session and size it applied.
 */
namespace Playback;

using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using App.Licensing;
using LibVLCSharp.Shared;
using LibVLCSharp.WPF;
using Localization;
using Support;

public sealed partial class CameraTile : Border
{
    /// <summary>
    /// Polls HasVideo every 250 ms until PictureDeadline plus one second has passed; with a 5
    /// second PictureDeadline that is about 24 checks. Cancelling the token makes Task.Delay throw
    /// rather than return false.
    /// </summary>
    private async Task<bool> TryStartStreamAsync(CancellationToken token)
    {
        DateTime deadline = DateTime.UtcNow + PictureDeadline + TimeSpan.FromSeconds(1);
        while (DateTime.UtcNow < deadline)
        {
            if (this.HasVideo)
            {
                this.hasShownVideo = true;
                return true;
            }
            await Task.Delay(250, token);
        }
        // The last check after the deadline does not set hasShownVideo.
        return this.HasVideo;
    }

    /// <summary>
    /// Steps playback to the next speed above the current one on a device session, or asks the SDK
    /// to speed up.
    /// </summary>
    public async Task FasterAsync()
    {
        this.EnsureConnected();
        PlaybackSession? session = this.deviceSource;
        if (session != null)
        {
            await this.SetClipPositionAsync(session, PlaybackSession.NextSpeedAbove(session.Speed));
            return;
        }
        await this.activeSdk.SpeedUpAsync(this.stopSource.Token);
        CaltaRio.App.App.Audit.Record(StringTable.StringAt5384(), StringTable.StringAt5388(), this.Config?.Id, null, null, null);
    }

    internal async Task<byte[]?> CapturePreviewAsync(CancellationToken token)
    {
        // Returns no image unless device playback is active, video is present and at least one
        // frame has been displayed.
        if (!this.devicePlaybackActive || !this.HasVideo || this.DisplayedFrames == 0)
        {
            return null;
        }

        string folder = Path.Combine(CaltaRio.App.App.DataRoot, StringTable.StringAt5086());
        Directory.CreateDirectory(folder);

        if (this.deviceSource == null)
        {
            if (this.activeSdk == null)
            {
                return null;
            }

            // The SDK is given only the file name, and the bytes are read back from that name
            // combined with DataRoot, not from the preview folder.
            string fileName = StringTable.StringAt5389() + Guid.NewGuid().ToString(StringTable.StringAt104()) + StringTable.StringAt5390();
            string recordingPath = D.ChannelParser.CombinePath(CaltaRio.App.App.DataRoot, fileName);
            try
            {
                await this.activeSdk.SaveSnapshotAsync(fileName, token);
                return File.Exists(recordingPath) ? await File.ReadAllBytesAsync(recordingPath, token) : null;
            }
            finally
            {
                // Delete errors are swallowed so cleanup never replaces the returned bytes or the
                // exception already in flight.
                try
                {
                    File.Delete(recordingPath);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }

        MediaPlayer? mediaPlayer = this.player;
        // A VoutCount of zero means there is no video output to take a snapshot from.
        if (mediaPlayer == null || mediaPlayer.VoutCount == 0)
        {
            return null;
        }

        string snapshotPath = Path.Combine(folder, Guid.NewGuid().ToString(StringTable.StringAt104()) + StringTable.StringAt5338());
        try
        {
            // Takes the snapshot from output 0, and a width and height of 0 keep the source size.
            if (!mediaPlayer.TakeSnapshot(0, snapshotPath, 0, 0))
            {
                return null;
            }

            // The snapshot file can appear after the call returns, so this waits up to 1500 ms,
            // checking every 50 ms, for 30 checks at most.
            for (int elapsedMs = 0; elapsedMs < 1500 && !File.Exists(snapshotPath); elapsedMs += 50)
            {
                await Task.Delay(50, token);
            }

            // Up to 10 reads 50 ms apart; an IOException, such as the file still being written,
            // triggers another try.
            for (int attempt = 0; attempt < 10; attempt++)
            {
                try
                {
                    return File.Exists(snapshotPath) ? await File.ReadAllBytesAsync(snapshotPath, token) : null;
                }
                catch (IOException)
                {
                }
                await Task.Delay(50, token);
            }
            return null;
        }
        finally
        {
            try
            {
                File.Delete(snapshotPath);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// Passes 1.0 as normal speed on a device session, otherwise asks the SDK for normal speed.
    /// </summary>
    public async Task NormalSpeedAsync()
    {
        this.EnsureConnected();
        PlaybackSession? session = this.deviceSource;
        if (session != null)
        {
            await this.SetClipPositionAsync(session, 1d);
            return;
        }
        await this.activeSdk.PlayNormalSpeedAsync(this.stopSource.Token);
        CaltaRio.App.App.Audit.Record(StringTable.StringAt5384(), StringTable.StringAt3736(), this.Config?.Id, null, null, null);
    }

    /// <summary>
    /// Mirror of FasterAsync, stepping to the next speed below the current one.
    /// </summary>
    public async Task SlowerAsync()
    {
        this.EnsureConnected();
        PlaybackSession? session = this.deviceSource;
        if (session != null)
        {
            await this.SetClipPositionAsync(session, PlaybackSession.PreviousSpeedBelow(session.Speed));
            return;
        }
        await this.activeSdk.SlowDownAsync(this.stopSource.Token);
        CaltaRio.App.App.Audit.Record(StringTable.StringAt5384(), StringTable.StringAt5391(), this.Config?.Id, null, null, null);
    }

    private static async Task InitializeVideoViewAsync(VideoView view, CancellationToken token)
    {
        // Only an HwndVideoView needs its window handle ready; other views pass straight through.
        if (view is HwndVideoView hwndView && !await hwndView.EnsureHandleReadyAsync(token))
        {
            throw new InvalidOperationException(StringTable.StringAt5400());
        }
    }

    /// <summary>
    /// Stops and clears the SDK, control and player in turn, then hides the native surface. Nulling
    /// each reference makes a repeated call skip the parts already released.
    /// </summary>
    private static async Task DisposeTileAsync(PlayerSession session)
    {
        if (session.Sdk != null)
        {
            try
            {
                await session.Sdk.StopAsync();
            }
            catch (InvalidOperationException)
            {
            }
            session.Sdk = null;
        }

        if (session.Control != null)
        {
            ((IDisposable)session.Control).Dispose();
            session.Control = null;
        }

        MediaPlayer? mediaPlayer = session.Player;
        if (mediaPlayer != null)
        {
            // MediaPlayer.Stop blocks, so it runs on the thread pool rather than the calling
            // thread.
            await Task.Run(mediaPlayer.Stop);
        }

        session.NativeLive = false;
        session.NativeLiveHealthy = false;
        session.NativeSurface.ShowChild(false, true);
        session.NativeSurface.Visibility = Visibility.Collapsed;
    }

    private async Task UpdateSurfaceSizeAsync()
    {
        if (this.isStopping)
        {
            return;
        }

        // The timer is stopped on every call that gets past the isStopping check, including calls
        // that then return early.
        this.animationTimer.Stop();
        ProbeResult? session = this.activeSdk;
        if (this.isShuttingDown || this.hasStarted || !this.IsVisible
            || (!this.devicePlaybackActive && !this.sdkLiveActive)
            || (this.devicePlaybackActive && !this.sdkPlaybackActive)
            || session == null || this.nativeSurface.SurfaceHandle == IntPtr.Zero)
        {
            return;
        }

        if (this.nativeSurface.HoldingChildSize)
        {
            return;
        }

        (int, int) surfaceSize = this.nativeSurface.GetContentSize();
        // Skips the resize when the same session was already resized to this exact size.
        if (session == this.pendingSession && surfaceSize == this.cellPosition)
        {
            return;
        }

        // Set before the first await so a call that arrives during the resize returns at the top.
        this.isStopping = true;
        try
        {
            if (this.devicePlaybackActive)
            {
                await session.ResizePlaybackAsync(surfaceSize.Item1, surfaceSize.Item2, this.stopSource.Token);
            }
            else
            {
                await session.ResizeLiveAsync(surfaceSize.Item1, surfaceSize.Item2, this.stopSource.Token);
            }

            // activeSdk may change during the await, so the size is only remembered for the
            // session that is still active.
            if (session == this.activeSdk)
            {
                this.pendingSession = session;
                this.cellPosition = surfaceSize;
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or OperationCanceledException or IOException)
        {
            // Failures during shutdown are expected and are not audited.
            if (!this.isShuttingDown)
            {
                CaltaRio.App.App.Audit.Record(StringTable.StringAt5319(), StringTable.StringAt299(), this.Config?.Id, ex.GetType().Name, null, null);
            }
        }
        finally
        {
            this.isStopping = false;
        }
    }
}
