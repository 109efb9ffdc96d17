/*
 * Routes mouse and keyboard input on the seek slider to MainWindow's zoom and pan methods, and
 * defines small state-holding classes whose fields are set before their methods run as filters,
 * loaders or projections over channels, tiles and markers. For a pan drag, OnDragCaptureStart
 * captures the mouse once BeginPan accepts, OnDragMove follows the pointer, and OnDragEndedAsync
 * or OnDragCanceled finish it. pendingSeekRequest acts as the in-drag flag: the move, end and
 * cancel handlers act only while it holds a value. The other classes read stored detection
 * markers, match device tree items, start or check playback per tile, and reload recordings at a
 * date.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.IO;
using Support;
using Localization;
using d;
using Playback;
using App.Recovery;
using App.Charting;

namespace CaltaRio.App;

public partial class MainWindow : Window, IMainView
{
    private sealed partial class PanelContext
    {
        internal void OnTimelineWheel(object sender, MouseWheelEventArgs e)
        {
            // Marked handled before either branch, so the wheel never scrolls an enclosing
            // control, even on the Shift path's early return.
            e.Handled = true;
            if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
            {
                // Shift plus wheel-up passes -1, the opposite sign from the plain wheel path
                // below, which passes +1 for wheel-up.
                Owner.ZoomStep(e.Delta > 0 ? -1 : 1);
                return;
            }

            // The pointer X is mapped to a 0..1 position on the track, minus a 7 px inset on each
            // side. With width 214 and X 107 this gives (107 - 7) / 200 = 0.5. Max(1, ...)
            // prevents a zero or negative divisor when the slider is narrower than 14 px.
            double fraction = Math.Clamp(
                (e.GetPosition(Owner.SeekSlider).X - 7d) / Math.Max(1d, Owner.SeekSlider.ActualWidth - 14d), 0d, 1d);
            Owner.ZoomAt(e.Delta > 0 ? 1 : -1, fraction);
            // The zoom changed how X maps to time, so the hover preview is refreshed for the same
            // pointer position.
            Owner.UpdateSliderHover(e.GetPosition(Owner.SeekSlider).X);
        }

        internal void OnTimelineDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // When the timeline is not zoomed the double-click is left unhandled.
            if (Owner.TimelineZoomed)
            {
                Owner.ResetZoom();
            }
        }

        internal void OnTimelineKeyDown(object sender, KeyEventArgs e)
        {
            // Main-keyboard and numpad plus give 1, both minus keys give -1, and any other key
            // gives 0.
            int step = e.Key is Key.Add or Key.OemPlus
                ? 1
                : e.Key is Key.Subtract or Key.OemMinus ? -1 : 0;
            // Other keys stay unhandled so the slider's own key handling still sees them.
            if (step == 0)
            {
                return;
            }

            e.Handled = true;
            // The slider's current Value is the anchor here, where the wheel path passes a pointer
            // fraction.
            Owner.ZoomAt(step, Owner.SeekSlider.Value);
        }

        internal void OnDragCaptureStart(object sender, MouseButtonEventArgs e)
        {
            // A pan starts only when the press is over the slider, not on its thumb, and BeginPan
            // accepts the X position. A press on the thumb keeps the slider's normal thumb drag.
            if (!Owner.SeekSlider.IsMouseOver || IsInsideThumb(e.OriginalSource as DependencyObject) ||
                !Owner.BeginPan(e.GetPosition(Owner.SeekSlider).X))
            {
                return;
            }

            // Capturing on DragArea keeps move and button-up events arriving after the pointer
            // leaves the slider.
            DragArea.CaptureMouse();
            e.Handled = true;
        }

        internal void OnDragMove(object sender, MouseEventArgs e)
        {
            // Moves are ignored unless a pan is pending and the left button is still down.
            if (!Owner.pendingSeekRequest.HasValue || e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }

            Owner.UpdatePan(e.GetPosition(Owner.SeekSlider).X);
            e.Handled = true;
        }

        internal async void OnDragEndedAsync(object sender, MouseButtonEventArgs e)
        {
            if (Owner.pendingSeekRequest is not { } request)
            {
                return;
            }

            // The request is cleared before the await, so a second button-up or a cancel during
            // the animation finds nothing to act on.
            Owner.pendingSeekRequest = null;
            DragArea.ReleaseMouseCapture();
            e.Handled = true;
            // The animation uses the X position where the button was released.
            await Owner.AnimatePanAsync(request, e.GetPosition(Owner.SeekSlider).X);
        }

        internal void OnDragCanceled(object sender, MouseEventArgs e)
        {
            if (Owner.pendingSeekRequest.HasValue)
            {
                Owner.pendingSeekRequest = null;
                // Cancelling also clears isExporting and hides the scrub preview. Mouse capture is
                // not released here.
                Owner.isExporting = false;
                Owner.ScrubPreview.Visibility = Visibility.Collapsed;
            }
        }

        internal void OnPointerExit(object sender, MouseEventArgs e)
        {
            Owner.HideHoverPreview();
        }

        internal void OnVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Whichever element raised the event, the hover preview is hidden whenever exportGrid
            // is no longer visible.
            if (!Owner.exportGrid.IsVisible)
            {
                Owner.HideHoverPreview();
            }
        }

        internal async void OnClosingAsync(object sender, EventArgs e)
        {
            // Both timers are stopped before awaiting, so neither fires during or after the final
            // preview refresh.
            Owner.presetTimer.Stop();
            Owner.reconnectTimer.Stop();
            await Owner.RefreshPreviewAsync(true);
        }

        internal async void OnUnloadedAsync(object sender, EventArgs e)
        {
            Owner.reconnectTimer.Stop();
            // WaitAsync(0) takes the lock only if it is free at once. If it is held, or a zoom
            // position is recorded, the refresh is skipped. Release runs in finally and only after
            // a successful acquire.
            if (!Owner.lastZoomPosition.HasValue && await Owner.frameLock.WaitAsync(0))
            {
                try
                {
                    await Owner.RefreshPlaybackAsync();
                }
                finally
                {
                    Owner.frameLock.Release();
                }
            }
        }
    }

    /// <summary>
    /// Pairs of a camera Guid and an int for each range, plus one start and end shared by all of
    /// them.
    /// </summary>
    private sealed class RangeSnapshot
    {
        public IReadOnlyList<(Guid, int)> Ranges;
        public DateTimeOffset Start4;
        public DateTimeOffset End2;

        /// <summary>The detections stored for these channels in the range, as timeline markers with their
        /// pictures.</summary>
        internal IReadOnlyList<TimelineMarker> ReadStoredMarkers()
        {
            // Every range is queried with the local-time bounds and 500 as the last argument.
            // ToArray runs all store queries now rather than on later enumeration.
            var store = global::Core.EventStore.Open2(StoragePaths.Data);
            return Ranges
                .SelectMany(range => store.ListCameraEvents(range.Item1, range.Item2, Start4.LocalDateTime, End2.LocalDateTime, 500))
                .Select(detection => new TimelineMarker(new DateTimeOffset(detection.At), detection.Text, detection.Picture))
                .ToArray();
        }
    }

    /// <summary>
    /// A replaceable holder for one RangeSnapshot reference.
    /// </summary>
    private sealed class RangeSnapshotHolder
    {
        public RangeSnapshot Snapshot;
    }

    private sealed class BookmarkFilter
    {
        public bool Bookmark2;
        public Func<TimelineMarker, bool> Predicate;

        /// <summary>
        /// Compares only the bookmark flag. The Predicate field is not used here.
        /// </summary>
        internal bool MatchesBookmark(TimelineMarker marker)
        {
            return marker.Bookmark == Bookmark2;
        }
    }

    private sealed class PictureLoader
    {
        public TimelineMarker Source5;
        public (DateTimeOffset, double) Anchor;

        internal byte[] ReadPictureBytes()
        {
            // Reads the whole file at the marker's Picture path. File.ReadAllBytes throws if the
            // path is missing or unreadable.
            return File.ReadAllBytes(Source5.Picture);
        }

        internal bool ContainsAnchor(TimeRange range)
        {
            // Both ends are inclusive, and only the anchor's time is checked. Its double is not
            // used here.
            return range.Start <= Anchor.Item1 && range.End >= Anchor.Item1;
        }
    }

    private sealed class PlaybackContext
    {
        public CameraTile Source7;
        public long SyncToken;
        public MainWindow Window;
        public int ConnectionVersion;

        internal async Task CheckPlaybackAsync()
        {
            // The frame status is awaited first, and everything below is rechecked afterwards
            // because state can change during the await.
            var status = await Source7.GetFrameAsync(CancellationToken.None);
            // The result is dropped silently if playback restarted (different start ticks), lost
            // sync, moved its anchor to another tile, or the tile reconnected (ConnectionVersion
            // changed).
            if (SyncToken != Window.playbackStartTicks || !Window.PlaybackSynchronized ||
                !ReferenceEquals(Window.PlaybackAnchor, Source7) || ConnectionVersion != Source7.ConnectionVersion)
            {
                return;
            }

            // An error is thrown only when the check is still current and the tile reports no
            // playback or a Unix time of zero or less.
            if (!status.PlaybackActive || status.PlaybackTimeUnix <= 0L)
            {
                throw new InvalidOperationException(StringTable.ResourceText5997());
            }

            // Recordings reload at the reported Unix time, which has whole-second precision.
            await Window.LoadRecordingsAsync(DateTimeOffset.FromUnixTimeSeconds(status.PlaybackTimeUnix), null, false,
                Source7, null, null);
        }
    }

    private sealed class DateRangeQuery
    {
        public DateTimeOffset Start3;
        public CancellationTokenSource Cancellation;
        public DateTimeOffset Limit;

        internal async Task<(DateTime, DateTime)?> ResolveRangeAsync(IGrouping<Guid, DeviceTreeItem> group)
        {
            try
            {
                // The camera comes from the group's first item, and channel numbers are taken from
                // all items without duplicates.
                return await UsageQueries.GetUsageBounds(group.First().Camera,
                    group.Select(GetChannelNumber).Distinct().ToArray(), Start3, Cancellation.Token);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                App.Audit.LogEvent(StringTable.ResourceText5761(), StringTable.StringAt299(), group.Key,
                    ErrorFormatter.SafeMessage(ex), null, null);
                return null;
            }
        }

        internal bool IsBeforeLimit((DateTime, DateTime) next)
        {
            // A strict comparison: a range starting exactly at Limit's local time is not before
            // it.
            return next.Item1 < Limit.LocalDateTime;
        }
    }

    private sealed class SameDeviceFilter
    {
        public DeviceTreeItem Target;
        public Func<DeviceTreeItem, bool> Predicate;

        internal bool MatchesSameDevice(DeviceTreeItem item)
        {
            // An item matches when its camera Id, its channel-or-device kind and its channel
            // number all equal the target's.
            return item.Camera.Id == Target.Camera.Id && item.IsChannel == Target.IsChannel &&
                   GetChannelNumber(item) == GetChannelNumber(Target);
        }
    }

    private sealed class SameDeviceMatcher
    {
        public DeviceTreeItem Target;
        public Func<DeviceTreeItem, bool> Predicate;

        internal bool MatchesSameTarget(DeviceTreeItem item)
        {
            // Same three-part match as SameDeviceFilter: camera Id, channel kind and channel
            // number.
            return item.Camera.Id == Target.Camera.Id && item.IsChannel == Target.IsChannel &&
                   GetChannelNumber(item) == GetChannelNumber(Target);
        }
    }

    private sealed class PlaybackLoadContext
    {
        public DeviceTreeItem[]? SelectedItems;
        public MainWindow Window;
        public ChannelGroupState Limits;
        public DateTimeOffset Start7;
        public DateTimeOffset End5;
        public ItemRange Options;
        public bool Replace;

        internal bool IsLoadable(DeviceTreeItem item)
        {
            // Loadable only with no explicit selection, and only for a leaf item marked for
            // playback whose camera has no entry in cameraStateById.
            return SelectedItems == null && item.IsPlaybackSelected &&
                   !Window.cameraStateById.ContainsKey(item.Camera.Id) && item.Children.Count == 0;
        }

        internal bool MatchesCameraEntry(DeviceTreeItem item)
        {
            return Limits.FindChannel(item.Camera.Id, GetChannelNumber(item));
        }

        internal Task<bool> LoadItemAsync(DeviceTreeItem item, int index)
        {
            // The index selects the drawer entry, so it must be valid for drawerState.entries.
            return Window.TryStartPlaybackAsync(item, Window.drawerState.entries[index], Start7, End5, Options.ArriveAsync,
                Replace);
        }
    }

    private sealed class BulkPlaybackContext
    {
        public DeviceTreeItem[] Items;
        public MainWindow Window;
        public CameraTile[] Sources;
        public ItemRange Options;
        public bool[] Skips;

        internal Task SelectPlaybackTask(CameraTile tile, int index)
        {
            // Tiles past the item count go back to their stream, and the rest are cleared. With 3
            // items and 4 tiles, tile 3 is refreshed and tiles 0 to 2 are cleared.
            if (index >= Items.Length)
            {
                return tile.RefreshStreamAsync();
            }

            return tile.ClearAsync();
        }

        internal Task<bool> LoadSourceAsync(DeviceTreeItem item, int index)
        {
            // The start and end come from the window's lastRefreshTime and lastSnapshotTime. The
            // final argument is always false.
            return Window.TryStartPlaybackAsync(item, Sources[index], Window.lastRefreshTime, Window.lastSnapshotTime,
                Options.ArriveAsync, false);
        }

        internal bool IsSkipped(CameraTile tile, int index)
        {
            // Only the index matters; the tile is ignored.
            return Skips[index];
        }
    }

    private sealed class ConfigChannelFilter
    {
        public CameraTile.PlaybackQuality ConfigFilter;
        public CameraTile Current;

        internal bool MatchesChannelConfig(DeviceTreeItem item)
        {
            // Placeholders and items of other cameras never match. A channel item matches on its
            // channel number. A device-level item matches only when it has no children.
            if (item.Camera.Id == ConfigFilter.Config.Id && !item.IsPlaceholder)
            {
                if (!item.IsChannel || GetChannelNumber(item) == ConfigFilter.Channel)
                {
                    return item.IsChannel || item.Children.Count == 0;
                }
            }

            return false;
        }

        internal bool IsOtherPlaybackSource(CameraTile tile)
        {
            // Selects tiles other than Current that are in device playback and have video.
            return !ReferenceEquals(tile, Current) && tile.IsDevicePlayback && tile.HasVideo;
        }
    }

    private sealed class SourceSelector
    {
        public MainWindow Window;
        public long Token6;
        public bool[] Excluded;

        internal (CameraTile, PlaybackItem) PairWithOption(CameraTile tile)
        {
            // Pairs the tile with its PlaybackItem from tileStateByCamera, so the tile must
            // already have an entry there.
            return (tile, Window.tileStateByCamera[tile]);
        }

        internal async Task<(CameraTile, PlaybackItem)> LoadOptionAsync((CameraTile, PlaybackItem) item)
        {
            bool started = await Window.TryStartPlaybackAsync(item.Item2.Source, item.Item1, item.Item2.Start,
                item.Item2.End, null, false);
            // A failed start returns the default tuple, with both parts null.
            return started ? item : default;
        }

        internal Task<bool> CheckSourceAsync((CameraTile, PlaybackItem) item)
        {
            // Every source is checked against the same Token6.
            return Window.SeekPlaybackAsync(item.Item1, Token6);
        }

        internal bool IsNotExcluded((CameraTile, PlaybackItem) item, int index)
        {
            return !Excluded[index];
        }
    }

    private sealed class DefaultPlaybackLoader
    {
        public MainWindow Window;
        public CameraTile Source6;

        internal Task LoadDefaultAsync()
        {
            // Shows the overlay with no first argument and 1 as the last.
            return Window.ShowOverlayAsync(null, StringTable.ajr(), 1d);
        }
    }

    private sealed class DatedPlaybackLoader
    {
        public DateTimeOffset Date;
        public DefaultPlaybackLoader Loader;

        internal Task LoadDatedAsync()
        {
            // Reaches the window and source tile through the wrapped DefaultPlaybackLoader.
            return Loader.Window.LoadRecordingsAsync(Date, Loader.Source6, false, null, null, null);
        }
    }

    private sealed partial class PlaybackRefresher
    {
        public MainWindow Window;
        public DateTimeOffset Date;

        internal Task RefreshNow()
        {
            // Reloads recordings at Date with every optional argument null and the flag false.
            return Window.LoadRecordingsAsync(Date, null, false, null, null, null);
        }
    }
}
