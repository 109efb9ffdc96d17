/*
 * Routes the tile's UI clicks, stream errors, timer ticks and media player callbacks back into the
 * tile's own methods. Each player callback class stores the player it was created for and returns
 * early when the tile now holds a different one, so a late event from a replaced player cannot
 * change the tile's text or state. Most async void handlers catch everything except
 * OutOfMemoryException and log it or record an audit entry, because an exception leaving an async
 * void method is rethrown on the synchronization context. A picture loader waits out a deadline
 * and marks a stalled connection failed only if the tile's connection revision has not moved since
 * it was created.
 */
namespace Playback;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using LibVLCSharp.Shared;
using Localization;

public sealed partial class CameraTile : Border
{
    private sealed partial class PlayerSession
    {
        /// <summary>
        /// Starts at the session's creation time, so elapsed-time checks against it begin near zero
        /// instead of measuring from DateTime.MinValue.
        /// </summary>
        private DateTime lastSdkDataTime = DateTime.UtcNow;

        public DateTime LastSdkData
        {
            get => lastSdkDataTime;
            set => lastSdkDataTime = value;
        }

        /// <summary>
        /// Plain read/write wrapper; setting it to true disposes nothing by itself.
        /// </summary>
        public bool Disposed
        {
            get => disposedFlag;
            set => disposedFlag = value;
        }
    }

    /// <summary>
    /// Being a record struct, two values are equal only when config, channel and all three
    /// timestamps are equal.
    /// </summary>
    internal record struct PlaybackQuality(global::CaltaRio.Core.CameraConfig Config, int Channel,
        DateTimeOffset Start, DateTimeOffset End, DateTimeOffset At);

    private sealed class LayoutGrid : Grid
    {
    }

    private sealed class TileException : Exception
    { }

    /// <summary>
    /// When CanEndRecording returns false the click does nothing at all; the close handlers are
    /// raised before the first await, so they run synchronously within the click, and cleanup
    /// failures are logged rather than thrown.
    /// </summary>
    private async void OnCloseClick(object ax, RoutedEventArgs ay)
    {
        if (!this.CanEndRecording(StringTable.aZg()))
        {
            return;
        }
        this.closeRequestedHandlers?.Invoke(this);
        try
        {
            await this.ClearAsync();
        }
        catch (Exception aaa) when (!(aaa is OutOfMemoryException))
        {
            this.LogError(aaa);
        }
    }

    private async void OnStreamError(object ax, EventArgs ay)
    {
        try
        {
            await this.HandleStreamErrorAsync();
        }
        catch (Exception aaa) when (!(aaa is OutOfMemoryException))
        {
            // Only the exception's type name is recorded, not its message or stack.
            CaltaRio.App.App.Audit.Record(StringTable.aZH(), StringTable.StringAt299(), this.Config?.Id,
                aaa.GetType().Name, null, null);
        }
    }

    private async void OnShowRequested(object ax, EventArgs ay)
    {
        try
        {
            await this.ShowAsync();
        }
        catch (Exception aaa) when (!(aaa is OutOfMemoryException))
        {
            CaltaRio.App.App.Audit.Record(StringTable.aZh(), StringTable.StringAt299(), this.Config?.Id,
                aaa.GetType().Name, null, null);
        }
    }

    /// <summary>
    /// The release timer is stopped first so one hold ends only once; toggleLock serializes this
    /// with other talk toggles, and releasing it in finally keeps a failed reconnect from leaving
    /// the semaphore held and blocking every later toggle.
    /// </summary>
    private async void EndTalkHold()
    {
        this.releaseTimer.Stop();
        try
        {
            await this.toggleLock.WaitAsync();
            try
            {
                // Reconnect happens only in walkie mode with hold disabled; in any other mode
                // ending the hold just stops the timer.
                if (this.talkMode == TalkMode.Walkie && !this.holdEnabled)
                {
                    await this.ReconnectAsync2();
                }
            }
            finally
            {
                this.toggleLock.Release();
            }
        }
        catch (Exception ddd) when (!(ddd is OutOfMemoryException))
        {
            this.LogError(ddd);
        }
    }

    private static bool IsGridVisible(LayoutGrid grid)
    {
        // The width test excludes a grid that reports visible but is laid out one pixel wide or
        // less, such as width 0 before its first layout pass.
        return grid.IsVisible && grid.ActualWidth > 1.0;
    }

    private static bool IsHostVisible(HwndHost host)
    {
        return host.IsVisible;
    }

    private static IEnumerable<global::App.Licensing.ViewportSurface> GetTileChildren(LayoutGrid grid)
    {
        return grid.Children.OfType<global::App.Licensing.ViewportSurface>();
    }

    /// <summary>
    /// Reads the cursor once per tick and does nothing if that call fails; a null host window
    /// counts as inactive through the ?? false.
    /// </summary>
    private static void RefreshActiveTiles(object ax, EventArgs ay)
    {
        PositionPair obj;
        if (!GetCursorPos(out obj))
        {
            return;
        }
        // Iterating a ToArray copy lets OnCursorMoved add or remove tiles without breaking the
        // enumeration.
        foreach (CameraTile tile in activeInstances.ToArray())
        {
            if (tile.hostWindow?.IsActive ?? false)
            {
                tile.OnCursorMoved(obj);
            }
        }
    }

    /// <summary>
    /// Each Apply or Activate method checks canApply at call time and only then defers its action
    /// through DispatchWhenVisible, so the check does not run again when the action finally
    /// executes.
    /// </summary>
    private sealed class ActionBinder
    {
        public Func<bool> canApply;
        public CameraTile tileOwner;

        internal void ApplyFirst()
        {
            if (canApply())
            {
                tileOwner.DispatchWhenVisible(RaiseStateChanged);
            }
        }

        internal void RaiseStateChanged()
        {
            tileOwner.onSelected?.Invoke(tileOwner);
        }

        internal void ActivateAllowed()
        {
            if (canApply())
            {
                tileOwner.DispatchWhenVisible(tileOwner.InvokeThrottledCallback);
            }
        }

        internal void ApplySecond()
        {
            if (canApply())
            {
                tileOwner.DispatchWhenVisible(RaiseHandler);
            }
        }

        internal void RaiseHandler()
        {
            tileOwner.contextRequestedHandlers?.Invoke();
        }

        internal void ApplyThird()
        {
            if (canApply())
            {
                tileOwner.DispatchWhenVisible(SetRecording);
            }
        }

        internal void SetRecording()
        {
            tileOwner.UpdateOverlayVisibility(true);
        }
    }

    private sealed class PlayingStateUpdater
    {
        public object expectedPlayer;
        public CameraTile tile;

        internal void UpdatePlayingState()
        {
            // Reference comparison: if the tile switched players after this callback was queued,
            // the stale event is dropped.
            if (expectedPlayer != tile.player)
            {
                return;
            }
            CaltaRio.App.App.Audit.Record(StringTable.aZI(), StringTable.aZi(), tile.Config?.Id, null, null, null);
            // Text priority is device playback first, then recording, then the default playing
            // text.
            tile.infoText.Text = tile.devicePlaybackActive
                ? StringTable.aZj()
                : tile.IsRecording ? StringTable.ajY() : StringTable.aZJ();
            tile.infoText.SetResourceReference(TextBlock.ForegroundProperty, StringTable.aJx());
            MediaPlayer mediaPlayer = tile.player;
            // VoutCount is nonzero only once the player has a video output; the OR means hasShownVideo
            // is set here but never cleared here.
            bool hasOutput = mediaPlayer != null && mediaPlayer.VoutCount != 0u;
            tile.hasShownVideo = tile.hasShownVideo | hasOutput;
            tile.ApplyState(CaltaRio.App.TileState.Playing, null);
        }
    }

    private sealed class SnapshotSaver
    {
        public object expectedPlayer;
        public MediaPlayerSnapshotTakenEventArgs snapshotArgs;
        public CameraTile tile;

        internal void SaveSnapshot()
        {
            if (expectedPlayer != tile.player)
            {
                return;
            }
            // The snapshot file is moved before the audit entry and notice, so an exception from
            // the move skips both and no success notice is shown.
            new DataFolder(CaltaRio.App.App.DataRoot).MoveIntoFolder(snapshotArgs.Filename, null);
            CaltaRio.App.App.Audit.Record(StringTable.aZK(), StringTable.kp(), tile.Config?.Id, null, null, null);
            tile.noticeHandlers?.Invoke(StringTable.aZk());
        }
    }

    private sealed class FailureStateUpdater
    {
        public object expectedPlayer;
        public CameraTile tile;

        internal void UpdateFailedState()
        {
            if (expectedPlayer != tile.player)
            {
                return;
            }
            CaltaRio.App.App.Audit.Record(StringTable.aZI(), StringTable.StringAt299(), tile.Config?.Id,
                StringTable.aZL(), null, null);
            // Failures of an address-based stream go to the retry path instead of the failed
            // state; the address is captured now, so the check can later tell whether the tile
            // still points at this same Uri, and the returned task is not awaited.
            if (!tile.devicePlaybackActive && tile.streamAddress is not null)
            {
                Uri sourceUri = tile.streamAddress;
                tile.RunWithRetryAsync(StringTable.aZL(), new UriMatchCheck { Uri = sourceUri, Owner = tile }.IsCurrentUri);
                return;
            }
            // Reached during device playback or when there is no stream address: the tile is
            // marked failed directly and a log event is written.
            tile.infoText.Text = StringTable.aZl();
            tile.infoText.SetResourceReference(TextBlock.ForegroundProperty, StringTable.aJY());
            tile.ApplyState(CaltaRio.App.TileState.Failed, StringTable.aZl());
            tile.LogEvent(StringTable.aZL(), StringTable.aZM());
        }
    }

    private sealed class EndedStateUpdater
    {
        public object expectedPlayer;
        public CameraTile tile;

        internal void UpdateEndedState()
        {
            if (expectedPlayer != tile.player)
            {
                return;
            }
            CaltaRio.App.App.Audit.Record(StringTable.aZI(), StringTable.aZm(), tile.Config?.Id, null, null, null);
            // An ended address-based stream is retried like a failure, with its own reason text,
            // instead of showing the ended state.
            if (!tile.devicePlaybackActive && tile.streamAddress is not null)
            {
                Uri sourceUri = tile.streamAddress;
                tile.RunWithRetryAsync(StringTable.aZN(), new UriMatchCheck { Uri = sourceUri, Owner = tile }.IsCurrentUri);
                return;
            }
            tile.infoText.Text = StringTable.aJZ();
            tile.infoText.SetResourceReference(TextBlock.ForegroundProperty, StringTable.aJX());
            tile.ApplyState(CaltaRio.App.TileState.Ended, null);
        }
    }

    private sealed class ActionButtonHandler
    {
        public CameraTile tile;
        public Button button;
        public bool skipBusy;
        public Func<Task> asyncAction;
        public string resourceKey;

        /// <summary>
        /// Unlike the tile's other handlers, the catch here takes every exception type,
        /// OutOfMemoryException included.
        /// </summary>
        internal async void OnClick(object ax, RoutedEventArgs ay)
        {
            tile.onSelected?.Invoke(tile);
            // A true second argument means the button gets the busy treatment; skipBusy turns it
            // off.
            IDisposable busyScope = CaltaRio.App.ButtonActivity.Begin(button, !skipBusy);
            try
            {
                try
                {
                    await asyncAction();
                }
                catch (Exception ccc)
                {
                    tile.LogError(ccc);
                }
            }
            finally
            {
                busyScope.Dispose();
                // The gate is reapplied after the busy scope ends, so it is the last thing to set
                // the button; it is skipped while shutting down or when there is no key.
                if (!tile.isShuttingDown && resourceKey != null)
                {
                    global::App.Licensing.AccessGuard.ApplyGate(button, resourceKey);
                }
            }
        }

        internal void ApplyResource()
        {
            global::App.Licensing.AccessGuard.ApplyGate(button, resourceKey);
        }

        /// <summary>
        /// The gate is applied once immediately so the button matches the current state before any
        /// change event; pairing this subscription with the unsubscribe on Unloaded stops the
        /// static Changed event from keeping this handler and its button alive.
        /// </summary>
        internal void OnLoaded(object ax, RoutedEventArgs ay)
        {
            ApplyResource();
            global::App.Licensing.AccessGuard.Changed += ApplyResource;
        }

        internal void OnUnloaded(object ax, RoutedEventArgs ay)
        {
            global::App.Licensing.AccessGuard.Changed -= ApplyResource;
        }
    }

    private sealed class SafeInvoker
    {
        public CameraTile tile;
        public Action action;

        /// <summary>
        /// Nothing runs once shutdown has begun; only IOException is caught and logged, any other
        /// exception reaches the caller.
        /// </summary>
        internal void InvokeSafely()
        {
            if (tile.isShuttingDown)
            {
                return;
            }
            try
            {
                action();
            }
            catch (IOException)
            {
                tile.LogEvent(StringTable.aZn(), StringTable.aZO());
            }
        }
    }

    private sealed class DispatchClosure
    {
        public CameraTile tile;
        public int index;

        internal void DispatchUpdate()
        {
            // BeginInvoke queues the capture on the tile's dispatcher and returns at once; each
            // closure keeps its own index, so queued calls do not share one value.
            tile.Dispatcher.BeginInvoke(new Action(ApplyIndexedUpdate));
        }

        internal void ApplyIndexedUpdate()
        {
            tile.StartPictureCapture(index);
        }
    }

    private sealed class PictureLoader
    {
        public CameraTile tile;
        public int expectedVersion;

        internal async Task LoadPictureAsync()
        {
            try
            {
                // Cancelling stopSource during the delay ends the loader quietly without touching
                // the tile.
                await Task.Delay(PictureDeadline, tile.stopSource.Token);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            if (!ShouldContinue())
            {
                return;
            }
            // pictureCts is cancelled whenever the first check passes, even if the second check
            // after taking the lock then stops the loader.
            tile.pictureCts?.Cancel();
            try
            {
                await tile.captureLock.WaitAsync(tile.stopSource.Token);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            try
            {
                // Checked again because the tile may have connected, stopped or reconnected while
                // this waited for the lock.
                if (!ShouldContinue())
                {
                    return;
                }
                await tile.ResetToOfflineAsync(false);
                tile.infoText.Text = StringTable.StringAt2();
                tile.ApplyState(CaltaRio.App.TileState.Failed, StringTable.StringAt2());
                CaltaRio.App.App.Audit.Record(StringTable.azd(), StringTable.ResourceText5962(), tile.Config?.Id,
                    StringTable.ResourceText5963(), null, null);
                tile.updatedHandlers?.Invoke(tile);
            }
            finally
            {
                tile.captureLock.Release();
            }
        }

        internal bool ShouldContinue()
        {
            // Example: a loader built with expectedVersion 4 stops if a reconnect raised
            // connectionRevision to 5 during the delay, so a newer attempt is never marked failed
            // by an older timer; Volatile.Read gives the latest stored revision.
            bool result = !tile.isShuttingDown && !tile.devicePlaybackActive
                && expectedVersion == Volatile.Read(ref tile.connectionRevision)
                && tile.Config is not null && !tile.HasVideo;
            if (result)
            {
                CaltaRio.App.TileState state = tile.State;
                // Only tiles still connecting, reconnecting or buffering count as stalled; a
                // playing, failed or ended tile is left alone.
                result = state == CaltaRio.App.TileState.Connecting
                    || state == CaltaRio.App.TileState.Reconnecting
                    || state == CaltaRio.App.TileState.Buffering;
            }
            return result;
        }
    }

    private sealed partial class ClickHandlers
    {
        public HwndVideoView ClickedItem;
        public CameraTile Owner;
        public global::App.Licensing.ViewportSurface ClickedSurface;

        internal void OnMouseUp(object ax, MouseButtonEventArgs ay)
        {
            // Selection fires only when the clicked view is still the tile's current video view,
            // by reference.
            if (ReferenceEquals(ClickedItem, Owner.videoView))
            {
                Owner.onSelected?.Invoke(Owner);
            }
        }
    }
}
