/*
 * Playback controls for a camera tile: seeking by fraction, absolute time or relative offset,
 * pausing, talk, audio muting and shutdown. Most commands go one of two ways: through the device
 * playback session in deviceSource when it is set, otherwise through activeSdk. After an SDK
 * command the code stamps lastSdkData and sets delayTimer to 200 ms. audibleTileRef lets only one
 * tile stay unmuted. CloseAsync tears everything down under captureLock and marks the tile as
 * shutting down so later calls do nothing.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using LibVLCSharp.Shared;
using LibVLCSharp.WPF;
using Localization;

namespace Playback
{
    public sealed partial class CameraTile : Border
    {
        /// <summary>
        /// Starts recording, logs it and sends a qualified notice to noticeHandlers. Any failure
        /// other than OutOfMemoryException is logged and reported instead of thrown.
        /// OutOfMemoryException still propagates.
        /// </summary>
        private async Task NotifyAsync(string name)
        {
            try
            {
                await this.StartRecordingAsync();
                CaltaRio.App.App.Audit.Log(
                    StringTable.EventTypePlayerUi(),
                    StringTable.StringAt355(),
                    Config?.Id);
                this.noticeHandlers?.Invoke(this.Qualify(StringTable.NoticePrefix() + name + StringTable.NoticeSuffix()));
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                CaltaRio.App.App.Audit.Log(
                    StringTable.EventTypePlayerUi(),
                    StringTable.StringAt299(),
                    Config?.Id,
                    global::d.ErrorFormatter.Describe(ex));
                this.LogEvent(StringTable.NoticeFailedTitle(), StringTable.NoticeFailedPrefix() + name + StringTable.NoticeFailedSuffix());
            }
        }

        internal async Task SeekToFractionAsync(double seek)
        {
            this.EnsureConnected();
            global::App.Licensing.PlaybackSession session = this.deviceSource;
            if (session != null)
            {
                // The fraction is clamped to [0, 1 - 1/durationSeconds]. With a 100 s range, a
                // seek of 1.0 becomes 0.99, which is start + 99 s, so the seek stays at least a
                // second before the end. Math.Max(1.0, …) stops a division by zero. For ranges of
                // one second or less, it makes the upper bound 0, so every seek lands on the
                // start.
                await this.SeekClipAsync(session, this.playbackStartTime + (this.playbackEndTime - this.playbackStartTime) * Math.Clamp(seek, 0.0, 1.0 - 1.0 / Math.Max(1.0, (this.playbackEndTime - this.playbackStartTime).TotalSeconds)));
                return;
            }
            // The SDK path gets the same clamped fraction rather than a computed time.
            await this.activeSdk.SeekAsync(Math.Clamp(seek, 0.0, 1.0 - 1.0 / Math.Max(1.0, (this.playbackEndTime - this.playbackStartTime).TotalSeconds)), this.stopSource.Token);
            this.lastSdkData = DateTime.UtcNow;
            this.delayTimer.Interval = TimeSpan.FromMilliseconds(200.0);
            CaltaRio.App.App.Audit.Log(
                StringTable.EventTypeSeek(),
                StringTable.SeekedDetail(),
                Config?.Id);
        }

        internal async Task SeekToTimeAsync(DateTimeOffset time)
        {
            this.EnsureConnected();
            global::App.Licensing.PlaybackSession session = this.deviceSource;
            if (session != null)
            {
                await this.SeekClipAsync(session, time);
                return;
            }
            // Reset so the polling loop below runs until a status confirms this seek.
            LastConfirmedSeekTimeUnix = 0;
            global::D.PlaybackStatus playbackStatus = await this.activeSdk.SeekAsync(time, this.stopSource.Token);
            // Whole Unix seconds. A reported time counts as confirmed when it is within one second
            // either way: a target of 1000 accepts 999 to 1001.
            long millis2 = time.ToUnixTimeSeconds();
            if (playbackStatus.PlaybackTimeUnix > 0 && Math.Abs(playbackStatus.PlaybackTimeUnix - millis2) <= 1)
            {
                LastConfirmedSeekTimeUnix = playbackStatus.PlaybackTimeUnix;
                this.playbackEpochSeconds = playbackStatus.PlaybackTimeUnix;
                this.clockSyncTime = DateTime.UtcNow;
            }
            else
            {
                // The source in use is captured so polling stops if activeSdk is replaced. The
                // loop polls every 100 ms for up to 3 s. If no status matches, the clock fields
                // stay unchanged and the method carries on. Cancelling stopSource makes Task.Delay
                // throw, which ends the method.
                global::Support.ProbeResult cur = this.activeSdk;
                DateTime deadline = DateTime.UtcNow.AddSeconds(3.0);
                while (LastConfirmedSeekTimeUnix == 0 && DateTime.UtcNow < deadline && ReferenceEquals(cur, this.activeSdk))
                {
                    await Task.Delay(100, this.stopSource.Token);
                    if (!ReferenceEquals(cur, this.activeSdk))
                    {
                        break;
                    }
                    global::D.PlaybackStatus playbackStatus2 = await cur.QueryAsync(StringTable.ResolveUrl(), this.stopSource.Token);
                    if (playbackStatus2.PlaybackTimeUnix > 0 && Math.Abs(playbackStatus2.PlaybackTimeUnix - millis2) <= 1)
                    {
                        LastConfirmedSeekTimeUnix = playbackStatus2.PlaybackTimeUnix;
                        this.playbackEpochSeconds = playbackStatus2.PlaybackTimeUnix;
                        this.clockSyncTime = DateTime.UtcNow;
                    }
                }
            }
            this.lastSdkData = DateTime.UtcNow;
            this.delayTimer.Interval = TimeSpan.FromMilliseconds(200.0);
            CaltaRio.App.App.Audit.Log(
                StringTable.EventTypeRefresh(),
                StringTable.SeekedDetail(),
                Config?.Id);
        }

        internal async Task SeekRelativeAsync(double seconds)
        {
            // SeekHandler carries the tile, offset and range length for the SeekByOffset callback
            // that RunInteraction receives.
            SeekHandler handler = new SeekHandler();
            handler.Owner = this;
            handler.Offset = seconds;
            handler.Duration = (this.playbackEndTime - this.playbackStartTime).TotalSeconds;
            // An empty or inverted playback range is rejected before any interaction runs.
            if (handler.Duration <= 0.0)
            {
                throw new InvalidOperationException(StringTable.NoPlaybackRange());
            }
            await this.RunInteraction(StringTable.SeekInteractionName(), handler.Offset, handler.SeekByOffset);
        }

        /// <summary>
        /// With an active SDK and no talkClient, talk is toggled on the device. The timeout is 10 s
        /// to enable and 5 s to disable, linked to stopSource so closing also cancels it. Otherwise
        /// enabling sets up the local audio sink and disabling disposes the audio pipeline. Both
        /// paths then record the state, reapply SDK mute and refresh the UI.
        /// </summary>
        private async Task ToggleTalkAsync(bool enable)
        {
            global::Support.ProbeResult sdk = this.activeSdk;
            if (sdk != null && this.talkClient is null)
            {
                using (CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(this.stopSource.Token))
                {
                    linked.CancelAfter(TimeSpan.FromSeconds(enable ? 10 : 5));
                    this.isSpaceHeld = await sdk.StartTalkAsync(enable, linked.Token);
                }
            }
            else if (enable)
            {
                this.EnsureAudioSink();
            }
            else
            {
                this.audioPipeline?.Dispose();
                this.audioPipeline = null;
            }
            this.isTalkActive = enable;
            await this.ApplySdkMuteAsync();
            this.RefreshTalkUi();
        }

        private async Task SetAudioAsync(bool muted)
        {
            if (!muted)
            {
                // Unmuting first mutes whichever other tile is audible. That nested call passes
                // true, so it does not recurse further.
                CameraTile other = audibleTileRef;
                if (other != null && !ReferenceEquals(other, this))
                {
                    await other.SetAudioAsync(true);
                }
            }
            this.isMuted = muted;
            this.SetMainPlayerMute(this.isMuted);
            if (!this.isMuted)
            {
                audibleTileRef = this;
            }
            else if (ReferenceEquals(audibleTileRef, this))
            {
                audibleTileRef = null;
            }
            this.UpdateButtonIcons();
            CaltaRio.App.App.Audit.Log(
                StringTable.EventTypeAudio(),
                (this.isMuted ? StringTable.AudioMuted() : StringTable.AudioUnmuted()),
                Config?.Id);
            await this.ApplySdkMuteAsync();
        }

        /// <summary>
        /// Both paths require devicePlaybackActive. The session path is used when a session exists,
        /// otherwise activeSdk. With neither available, the method throws. The two paths differ
        /// only in the playing status text.
        /// </summary>
        internal async Task SetPausedAsync(bool paused)
        {
            global::App.Licensing.PlaybackSession session = this.deviceSource;
            if (this.devicePlaybackActive && session != null)
            {
                await session.SetPausedAsync(paused, this.stopSource.Token);
                this.lastSdkData = DateTime.UtcNow;
                this.clockPaused = paused;
                this.playButton.Content = (paused ? StringTable.PausedButtonText() : StringTable.PlayingButtonText());
                this.infoText.Text = (paused ? StringTable.PausedStatus() : StringTable.PlayingStatus());
                CaltaRio.App.App.Audit.Log(
                    StringTable.EventTypePlayerControl(),
                    (paused ? StringTable.PauseRequested() : StringTable.ResumeRequested()),
                    Config?.Id);
                return;
            }
            if (!this.devicePlaybackActive || this.activeSdk == null)
            {
                throw new InvalidOperationException(StringTable.NoActiveSourceError());
            }
            await this.activeSdk.SetPausedAsync(paused, this.stopSource.Token);
            this.lastSdkData = DateTime.UtcNow;
            this.clockPaused = paused;
            this.playButton.Content = (paused ? StringTable.PausedButtonText() : StringTable.PlayingButtonText());
            this.infoText.Text = (paused ? StringTable.PausedStatus() : StringTable.PlayingStatusSdk());
            CaltaRio.App.App.Audit.Log(
                StringTable.EventTypePlayerControl(),
                (paused ? StringTable.PauseRequested() : StringTable.ResumeRequested()),
                Config?.Id);
        }

        internal async Task CloseAsync()
        {
            if (this.isShuttingDown)
            {
                return;
            }
            // Popups close, pending work is cancelled and stopSource is cancelled before waiting
            // on captureLock, so awaits tied to that token end instead of holding things up.
            this.mainPopup.IsOpen = false;
            this.contextPopup.IsOpen = false;
            this.CancelPendingWork();
            this.elapsedTimer.Stop();
            this.stopSource.Cancel();
            await this.captureLock.WaitAsync();
            try
            {
                // Checked again under the lock because another CloseAsync may have finished while
                // this one waited.
                if (this.isShuttingDown)
                {
                    return;
                }
                await this.ResetToOfflineAsync(false);
                // The flag is set only after ResetToOfflineAsync finishes, so that call still runs as a
                // normal stop.
                this.isShuttingDown = true;
                // The player is detached from the view before the view, the native surface and
                // both players are disposed.
                this.videoView.MediaPlayer = null;
                this.videoView.Dispose();
                this.nativeSurface.Dispose();
                this.player?.Dispose();
                this.previewPlayer?.Dispose();
                (this.Control as IDisposable)?.Dispose();
                // Disposed last, after everything that could use its token is gone.
                this.stopSource.Dispose();
            }
            finally
            {
                // Released in finally, so the lock is freed after an early return or an exception.
                this.captureLock.Release();
            }
        }
    }
}
