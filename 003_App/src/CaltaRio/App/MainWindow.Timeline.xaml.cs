/*
 * Draws the playback timeline for the main window and handles zooming, panning and picking times
 * on it. Recording segments, event and bookmark ticks and six time labels are laid out over a
 * visible range. GetVisibleRange resolves that range from the selected playback range and the zoom
 * state held in playbackOffset, selectedStartTime and selectedTimeRange. Zoom, pan and follow
 * methods change that state and then call RefreshPlayhead or RedrawTimeline, which rebuild the
 * canvases and move SeekSlider to match. The same code parses the typed range, flashing any
 * invalid field, opens a wheel-based time picker popup and shows status toasts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using App.Charting;
using App.Licensing;
using App.Recovery;
using CaltaRio.Core;
using Localization;
using Playback;
using Support;

namespace CaltaRio.App;

public partial class MainWindow : Window, IMainView
{
    /// <summary>
    /// Builds the clip title from the camera name and the local start and end times. A slot name is
    /// added only when the item is a channel; otherwise null is passed in its place.
    /// </summary>
    private string BuildClipTitle(
        DeviceTreeItem item,
        DateTimeOffset from,
        DateTimeOffset to)
    {
        return ClipNaming.BuildRecordingFileName(
            item.Camera.Name,
            item.IsChannel ? ClipNaming.BuildSlotName(GetChannelNumber(item), item.Name) : null,
            from.LocalDateTime,
            StringTable.aDe(),
            to.LocalDateTime);
    }

    /// <summary>
    /// Refreshes the whole download status list and ignores which item asked for it.
    /// </summary>
    private void OnRefreshRequested(DownloadItem item)
    {
        RefreshDownloadStatus();
    }

    private Task ShowInfoAsync(string message)
    {
        // Prefixes the message with a fixed table string and shows it as a non-error toast.
        return ShowStatusAsync(StringTable.auN() + message, false);
    }

    private Task ShowStatusAsync(string message, bool isError)
    {
        // Shows the toast at once and returns a completed task, so awaiting callers never wait on
        // it.
        StatusToast.Show(this, message, isError ? StatusTone.Error : StatusTone.Info);
        return Task.CompletedTask;
    }

    internal static FrameworkElement CreateStatusBadge(string message, bool isError)
    {
        return StatusToast.BuildContent(message, isError ? StatusTone.Error : StatusTone.Info, null);
    }

    private void OnCalendarDayClicked(object sender, MouseButtonEventArgs e)
    {
        // Walks up from the clicked element through visual parents, or logical parents for
        // non-visual nodes, to find out whether the click landed inside a day button.
        for (var node = e.OriginalSource as DependencyObject;
             node != null;
             node = node is Visual ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node))
        {
            if (node is CalendarDayButton { IsEnabled: true, IsBlackedOut: false })
            {
                // Only enabled, non-blacked-out days start a session. The call is queued at Input
                // priority instead of run inline, so it runs after the current mouse event has
                // finished.
                Dispatcher.BeginInvoke(new Func<Task>(RunSessionAsync), DispatcherPriority.Input);
                return;
            }
        }
    }

    private void OnTimeTextChanged(object sender, TextChangedEventArgs e)
    {
        RedrawTimeline();
    }

    private void OnTimelineSizeChanged(object sender, SizeChangedEventArgs e)
    {
        RedrawTimeline();
    }

    internal IReadOnlyList<TimeRange> RecordingSegments => timelineSegments;

    private void OnTimelineLoaded(object sender, RoutedEventArgs e)
    {
        RedrawTimeline();
    }

    /// <summary>
    /// True only when motion is checked, the grid box is explicitly unchecked (an unset or missing
    /// box does not count) and there is at least one segment.
    /// </summary>
    private bool MotionOnly =>
        showMotionCheckBox?.IsChecked == true
        && showGridCheckBox?.IsChecked == false
        && timelineSegments.Count > 0;

    /// <summary>
    /// Returns the earliest time at or after at that lies inside an event segment, or null if none
    /// remains. With events 10:00–10:05 and 10:20–10:30, at 10:07 gives 10:20 and at 10:22 gives
    /// 10:22 itself.
    /// </summary>
    private DateTimeOffset? FindNextSegmentStart(DateTimeOffset at)
    {
        foreach (var segment in timelineSegments.Where(segment => segment.Event).OrderBy(segment => segment.Start))
        {
            if (!(segment.End <= at))
                return segment.Start <= at ? at : segment.Start;
        }
        return null;
    }

    internal bool RecordingSegmentsLoading
    {
        get => isPopupPinned;
        private set => isPopupPinned = value;
    }

    /// <summary>
    /// Rebuilds the segment bars, marker ticks and time labels from scratch. Until the canvas and
    /// both time boxes exist, nothing is drawn.
    /// </summary>
    private void RedrawTimeline()
    {
        if (timelineCanvas == null || startTimeTextBox == null || endTimeTextBox == null)
            return;

        var (start, end) = GetVisibleRange();
        timelineCanvas.Children.Clear();
        markerCanvas.Children.Clear();
        // The canvases are cleared before this check, so an empty or inverted range leaves a blank
        // timeline rather than stale bars.
        if (end <= start)
            return;

        var width = timelineCanvas.ActualWidth;
        // Bars use a 6 px left inset and lose 14 px of width in total. Labels use 7 px, matching
        // the slider's thumb inset, so bars, ticks and slider line up.
        var usable = Math.Max(0d, width - 14d);
        // A missing checkbox counts as checked. Sorting by Event draws ordinary segments first, so
        // event bars sit on top of them.
        var showOtherSegments = showGridCheckBox?.IsChecked != false;
        var showEvents = showMotionCheckBox?.IsChecked != false;
        foreach (var segment in timelineSegments
                     .Where(segment => segment.Event ? showEvents : showOtherSegments)
                     .OrderBy(segment => segment.Event))
        {
            // Fractions of the visible span are clamped to 0–1. For example, with 10:00–11:00
            // visible and width 614 (usable 600), a 10:15–10:30 segment gives 0.25–0.5, so the bar
            // is 150 px wide at left 156. A segment wholly outside the range clamps to equal
            // fractions and is skipped.
            var startFraction = Math.Clamp((segment.Start - start) / (end - start), 0d, 1d);
            var endFraction = Math.Clamp((segment.End - start) / (end - start), 0d, 1d);
            if (endFraction <= startFraction)
                continue;

            var bar = new Rectangle
            {
                Width = Math.Max(2d, (endFraction - startFraction) * usable),
                Height = 24d,
                ToolTip = (segment.Event ? StringTable.gV() : StringTable.aun())
                    + StringTable.StringAt11()
                    + segment.Start.ToString(StringTable.Nx())
                    + StringTable.px()
                    + segment.End.ToString(StringTable.Nx()),
            };
            bar.SetResourceReference(Shape.FillProperty, segment.Event ? StringTable.aha() : StringTable.aHY());
            Canvas.SetLeft(bar, 6d + startFraction * usable);
            Canvas.SetTop(bar, 0d);
            markerCanvas.Children.Add(bar);
        }

        DrawEventMarkers(start, end, width);

        // Spans of ten minutes or less use the finer time format for labels.
        var format = end - start <= TimeSpan.FromMinutes(10) ? StringTable.Nx() : StringTable.lK();
        SeekSlider.TickFrequency = 1d / 30d;
        // Six labels at fifths of the span. Each is measured so it can be centred on its position
        // and then clamped to stay inside the canvas.
        for (var i = 0; i <= 5; i++)
        {
            var label = new TextBlock
            {
                Text = (start + (end - start) * (i / 5d)).ToString(format),
                FontSize = 10d,
            };
            label.SetResourceReference(TextBlock.ForegroundProperty, StringTable.StringAt17());
            label.Measure(new Size(double.PositiveInfinity, 18d));
            Canvas.SetLeft(label, Math.Clamp(
                7d + usable * i / 5d - label.DesiredSize.Width / 2d,
                0d,
                Math.Max(0d, width - label.DesiredSize.Width)));
            timelineCanvas.Children.Add(label);
        }
    }

    /// <summary>
    /// Parses the calendar date and both time boxes against the current time. Start and end are
    /// always assigned, but the method returns true only when no error flag is set.
    /// </summary>
    private bool TryParseRange(out DateTimeOffset start, out DateTimeOffset end)
    {
        PlaybackRange range = PlaybackRangeParser.Parse(
            dateCalendar.SelectedDate, startTimeTextBox.Text, endTimeTextBox.Text, DateTimeOffset.Now);
        start = range.Start;
        end = range.End;
        // Each error flag flashes its own control. A date error flashes the export button because
        // the calendar has no border to mark.
        foreach (var (error, field) in new (PlaybackRangeError, Control)[]
                 {
                     (PlaybackRangeError.Date, exportClipButton),
                     (PlaybackRangeError.Start, startTimeTextBox),
                     (PlaybackRangeError.End, endTimeTextBox),
                 })
        {
            if (range.Errors.HasFlag(error))
                FlashInvalidField(field);
        }
        return range.Errors == PlaybackRangeError.None;
    }

    /// <summary>
    /// Marks the field with the error brush for two seconds. SetCurrentValue changes the value
    /// without replacing any binding on BorderBrush.
    /// </summary>
    private static void FlashInvalidField(Control field)
    {
        var brush = (Brush)field.FindResource(StringTable.StringAt278());
        field.SetCurrentValue(Control.BorderBrushProperty, brush);
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            // Clears the brush only if it is still the error brush, so a brush set elsewhere in
            // the meantime is kept.
            if (ReferenceEquals(field.BorderBrush, brush))
                field.ClearValue(Control.BorderBrushProperty);
        };
        timer.Start();
    }

    private void OnTimelineMouseDown(object sender, MouseButtonEventArgs e)
    {
        OpenTimePicker(sender, e);
        e.Handled = true;
    }

    private void OpenTimePicker(object sender, RoutedEventArgs e)
    {
        var anchor = (FrameworkElement)sender;
        // The anchor's Tag selects whether the end box or the start box is edited. If the text
        // fails to parse, current stays zero and all wheels start at 0.
        var textBox = anchor.Tag?.ToString() == StringTable.auO() ? endTimeTextBox : startTimeTextBox;
        TimeSpan.TryParseExact(textBox.Text, StringTable.auo(), CultureInfo.InvariantCulture, out var current);
        // Any earlier picker is closed first, so only one is open at a time.
        if (timePickerPopup != null)
            timePickerPopup.IsOpen = false;

        var popup = timePickerPopup = new Popup
        {
            PlacementTarget = anchor,
            Placement = PlacementMode.Top,
            VerticalOffset = -4d,
            AllowsTransparency = true,
        };
        NumberWheel? hours = null, minutes = null, seconds = null;
        // The wheels are created after this callback is attached, so it checks them for null. It
        // writes the wheel values back into the text box in the same fixed format it was parsed
        // from.
        PopupHelper.Attach(popup, this, textBox, () =>
        {
            if (hours == null || minutes == null || seconds == null)
                return;
            textBox.Text = new TimeSpan(hours.Value, minutes.Value, seconds.Value)
                .ToString(StringTable.auo(), CultureInfo.InvariantCulture);
        });

        var panel = new StackPanel { Margin = new Thickness(10d, 8d, 10d, 12d) };
        var wheels = new StackPanel { Orientation = Orientation.Horizontal };
        // Wheel ranges are 24 hours, 60 minutes and 60 seconds.
        hours = new NumberWheel(24, current.Hours, StringTable.Jm());
        minutes = new NumberWheel(60, current.Minutes, StringTable.auP());
        seconds = new NumberWheel(60, current.Seconds, StringTable.aup());
        wheels.Children.Add(hours);
        wheels.Children.Add(minutes);
        wheels.Children.Add(seconds);
        var wheelHost = new Grid();
        wheelHost.Children.Add(NumberWheel.CreateHighlightFrame());
        wheelHost.Children.Add(wheels);
        panel.Children.Add(wheelHost);

        var okButton = new Button
        {
            Content = StringTable.auQ(),
            Style = (Style)FindResource(StringTable.et()),
            Height = 36d,
            FontSize = 14d,
            Margin = new Thickness(3d, 8d, 3d, 0d),
        };
        // OK only closes the popup; writing the time back is left to the callback passed to
        // PopupHelper.Attach.
        okButton.Click += (_, _) => popup.IsOpen = false;
        panel.Children.Add(okButton);

        var border = CornerRadiusThemes.SetCornerResource(
            new Border { Child = panel, BorderThickness = new Thickness(1d) },
            StringTable.aiD());
        border.SetResourceReference(Border.BackgroundProperty, StringTable.LV());
        border.SetResourceReference(Border.BorderBrushProperty, StringTable.oc());
        popup.Child = border;
        ElementMotion.PrepareEnter(border, ElementMotion.Anchor.Bottom);
        popup.IsOpen = true;
        okButton.Focus();
    }

    /// <summary>
    /// Falls back to lastRefreshTime–lastSnapshotTime. The typed range is used only while no drawer
    /// tile is in playback and it parses. Parsing can flash invalid fields, even when called from a
    /// redraw.
    /// </summary>
    private (DateTimeOffset Start, DateTimeOffset End) GetSelectedRange()
    {
        var start = lastRefreshTime;
        var end = lastSnapshotTime;
        if (!drawerState.entries.Any(tile => tile.IsPlayback) && TryParseRange(out var from, out var to))
        {
            start = from;
            end = to;
        }
        return (start, end);
    }

    private (DateTimeOffset Start, DateTimeOffset End) GetVisibleRange()
    {
        var (start, end) = GetSelectedRange();
        // The zoom applies only when a span is set, it was recorded for this exact selection, and
        // it is shorter than the selection. Otherwise the whole selection is visible.
        if (playbackOffset is not { } span
            || selectedTimeRange != (start, end)
            || span >= end - start)
            return (start, end);

        // The window start is clamped into the selection. For 10:00–11:00 with a 10-minute span, a
        // start of 10:55 becomes 10:50 and one of 09:50 becomes 10:00.
        var from = selectedStartTime < start ? start : selectedStartTime;
        if (from + span > end)
            from = end - span;
        return (from, from + span);
    }

    internal bool TimelineZoomed
    {
        get
        {
            var visible = GetVisibleRange();
            var selected = GetSelectedRange();
            return visible.Start != selected.Start || visible.End != selected.End;
        }
    }

    /// <summary>
    /// Zooms while keeping the time under anchorFraction at the same place. For 10:00–10:20 visible
    /// and anchor 0.5, the pivot is 10:10; a 10-minute step gives a start of 10:05, so 10:05–10:15
    /// is shown.
    /// </summary>
    private void ZoomAt(int direction, double anchorFraction)
    {
        var (fullStart, fullEnd) = GetSelectedRange();
        if (fullEnd <= fullStart)
            return;

        var (start, end) = GetVisibleRange();
        var span = end - start;
        var pivot = start + span * anchorFraction;
        TimeSpan? zoom;
        if (direction > 0)
        {
            var smaller = TimelineZoomSteps.FirstOrDefault(option => option < span);
            // Zooming in with no smaller step keeps the current span.
            zoom = smaller > TimeSpan.Zero ? smaller : span;
        }
        else
        {
            var larger = TimelineZoomSteps.LastOrDefault(option => option > span);
            // Zooming out with no larger step, or a step at least as long as the whole selection,
            // clears the zoom.
            zoom = larger > TimeSpan.Zero && larger < fullEnd - fullStart ? larger : null;
        }

        playbackOffset = zoom;
        // Records the selection this zoom belongs to, so GetVisibleRange drops it once the
        // selection changes.
        selectedTimeRange = (fullStart, fullEnd);
        if (zoom is { } zoomSpan)
            selectedStartTime = pivot - zoomSpan * anchorFraction;
        RefreshPlayhead();
    }

    private void ZoomStep(int steps)
    {
        if (!TimelineZoomed)
            return;

        var (start, end) = GetVisibleRange();
        // Shifts the zoomed window by a quarter of its span per step, with negative steps moving
        // earlier. GetVisibleRange clamps the result at the selection's edges.
        selectedStartTime = start + (end - start) * (0.25 * steps);
        RefreshPlayhead();
    }

    private void ResetZoom()
    {
        playbackOffset = null;
        RefreshPlayhead();
    }

    private bool BeginPan(double x)
    {
        var (start, end) = GetVisibleRange();
        if (end <= start)
            return false;

        // Stores the press position, the visible start, a not-yet-dragged flag and whether the
        // press began zoomed. UpdatePan reads all four.
        pendingSeekRequest = (x, start, false, TimelineZoomed);
        defaultPreset = activePreset;
        HideHoverPreview();
        // When not zoomed, a press jumps the slider straight to the pointer. The x-to-value
        // mapping uses the slider's 7 px inset on each side, and the width has a minimum of 1 to
        // avoid dividing by zero.
        if (!TimelineZoomed)
        {
            isStreamStalled = true;
            SeekSlider.Value = Math.Clamp((x - 7d) / Math.Max(1d, SeekSlider.ActualWidth - 14d), 0d, 1d);
            isStreamStalled = false;
        }
        return true;
    }

    private void UpdatePan(double x)
    {
        if (pendingSeekRequest is not { } press)
            return;

        var delta = x - press.Item1;
        // Movement is ignored until it passes the system drag threshold. After that, every move is
        // applied.
        if (!press.Item3 && Math.Abs(delta) < SystemParameters.MinimumHorizontalDragDistance)
            return;

        press.Item3 = true;
        // The pattern match gives a copy of the value tuple, so the changed flag has to be stored
        // back.
        pendingSeekRequest = press;
        defaultPreset = null;
        var (start, end) = GetVisibleRange();
        var width = Math.Max(1d, SeekSlider.ActualWidth - 14d);
        isExporting = true;
        if (press.Item4)
        {
            // Dragging pans the window against the pointer. With a 10-minute span and 600 px
            // width, moving 60 px right shifts the start one minute earlier.
            selectedStartTime = press.Item2 - (end - start) * (delta / width);
            RefreshPlayhead();
            return;
        }

        isStreamStalled = true;
        SeekSlider.Value = Math.Clamp((x - 7d) / width, 0d, 1d);
        isStreamStalled = false;
        PositionTimeLabel(start + (end - start) * SeekSlider.Value, null);
    }

    /// <summary>
    /// True if the source or any visual or logical ancestor is a slider thumb.
    /// </summary>
    private static bool IsInsideThumb(DependencyObject source)
    {
        for (var node = source;
             node != null;
             node = node is Visual ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node))
        {
            if (node is Thumb)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Pans a zoomed window so the playhead at is 10% in from the left, then returns true. For
    /// window 10:00–10:10 and at 10:12, the new start is 10:11.
    /// </summary>
    private bool KeepPlayheadVisible(DateTimeOffset at)
    {
        if (!TimelineZoomed)
        {
            isSeekPending = true;
            isRangeConfirmed = false;
            return false;
        }

        var (start, end) = GetVisibleRange();
        if (at >= start && at <= end)
        {
            isSeekPending = true;
            isRangeConfirmed = false;
            return false;
        }

        // When the playhead left the window and neither flag is set, the window stays where it is,
        // for example after RefreshPlayhead found the clock outside. MarkUserScrolled sets the
        // flag that re-enables following.
        if (!isSeekPending && !isRangeConfirmed)
            return false;

        selectedStartTime = at - (end - start) * 0.1;
        isSeekPending = true;
        isRangeConfirmed = false;
        RedrawTimeline();
        return true;
    }

    private void MarkUserScrolled()
    {
        isRangeConfirmed = true;
    }

    /// <summary>
    /// Redraws the timeline and puts the slider at the playback clock's position. The clock comes
    /// from PlaybackAnchor or the first playback tile, or the window start when neither exists.
    /// </summary>
    private void RefreshPlayhead()
    {
        RedrawTimeline();
        var (start, end) = GetVisibleRange();
        var anchor = PlaybackAnchor ?? drawerState.entries.FirstOrDefault(tile => tile.IsPlayback);
        var clock = anchor == null ? start : anchor.PlaybackClock;
        // Following stays enabled only if the clock is inside the window.
        isSeekPending = clock >= start && clock <= end;
        isRangeConfirmed = false;
        isStreamStalled = true;
        // An empty range puts the slider at 0 instead of dividing by zero.
        SeekSlider.Value = end <= start ? 0d : Math.Clamp((clock - start) / (end - start), 0d, 1d);
        isStreamStalled = false;
        Bj();
    }

    private void DrawEventMarkers(DateTimeOffset start, DateTimeOffset end, double width)
    {
        if (exportPresets.Count == 0 || end <= start)
            return;

        // Draws plain markers first, then bookmarks, so bookmark ticks are drawn over plain ones.
        foreach (var bookmark in new[] { false, true })
        {
            var lastX = double.NegativeInfinity;
            foreach (var marker in exportPresets.Where(marker => marker.Bookmark == bookmark))
            {
                if (marker.At < start || marker.At > end)
                    continue;

                var x = 6d + (marker.At - start) / (end - start) * Math.Max(0d, width - 14d);
                // Within a pass, a tick less than 3 px right of the last drawn one is skipped,
                // which thins out crowded markers.
                if (x - lastX < 3d)
                    continue;

                lastX = x;
                var tick = new Rectangle
                {
                    Width = bookmark ? 3 : 2,
                    Height = 10d,
                    IsHitTestVisible = false,
                };
                tick.SetResourceReference(Shape.FillProperty, bookmark ? StringTable.Ll() : StringTable.oc());
                Canvas.SetLeft(tick, x - tick.Width / 2d);
                // Bookmarks are 3 px wide and sit 14 px down; plain markers are 2 px wide at the
                // top. Both are centred on their x.
                Canvas.SetTop(tick, bookmark ? 14 : 0);
                markerCanvas.Children.Add(tick);
            }
        }
    }
}
