/*
 * Handles pointer, wheel and talk-button input for a camera tile, and turns wheel and drag
 * gestures into a zoom factor and pan offset. ZoomAt, PanBy and ResetZoom change opacityLevel (the
 * zoom, 1 to 8) and dragStartX/dragStartY (the top-left of the visible window as a fraction of the
 * frame). They then call ApplyZoomState, which updates the VLC crop and either probes the SDK
 * connection or pushes the zoom to each viewport surface. Talk input uses a press-and-hold timer
 * with the isAudioOpen and isAudioReady flags, so a short tap never starts talking. Most other
 * handlers forward to selection, drag, overlay or playback callbacks.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using App.Cameras;
using App.Licensing;
using Localization;
using Support;

namespace Playback;

public sealed partial class CameraTile : Border
{
    /// <summary>
    /// Static, so every tile in the process shares this set.
    /// </summary>
    private static readonly HashSet<CameraTile> activeInstances = [];
    /// <summary>
    /// One hide timer, built by CreateHideTimer, shared by all tiles rather than one per tile.
    /// </summary>
    private static readonly DispatcherTimer focusTimer = CreateHideTimer();
    /// <summary>
    /// Starts with four free slots and a cap of four, so at most four holders can be inside at
    /// once.
    /// </summary>
    private static readonly SemaphoreSlim decodeLimiter = new(4, 4);
    /// <summary>
    /// Size is read from UserSettings.OpenCap once, when the type is initialized; later setting
    /// changes do not resize it.
    /// </summary>
    private static readonly SemaphoreSlim openLimiter = new(UserSettings.OpenCap, UserSettings.OpenCap);
    private static TimeSpan pictureDeadline = TimeSpan.FromSeconds(10.0);
    private static TimeSpan releaseTimeout = TimeSpan.FromSeconds(6.0);
    /// <summary>
    /// Ascending delays, kept in order from shortest to longest.
    /// </summary>
    private static readonly int[] reconnectDelays = [2, 5, 10, 20];
    private static readonly TimeSpan pressHoldDelay = TimeSpan.FromMilliseconds(350.0);
    private static readonly TimeSpan idleTimeout = TimeSpan.FromSeconds(30.0);

    /// <summary>
    /// Win32 call that returns the double-click interval in milliseconds; OnTileMouseDown compares
    /// tick deltas against it.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetDoubleClickTime")]
    private static extern uint GetDoubleClickTime();

    [DllImport("user32.dll", EntryPoint = "GetSystemMetrics")]
    private static extern int GetSystemMetrics(int index);

    /// <summary>
    /// Win32 call that fills point with the cursor position in screen coordinates.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetCursorPos")]
    private static extern bool GetCursorPos(out PositionPair point);

    [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
    private static extern bool SetWindowPos(nint hWnd, nint insertAfter, int x, int y, int width, int height, uint flags);

    [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
    private static extern int GetWindowLong(nint hWnd, int index);

    internal double Zoom => opacityLevel;

    /// <summary>
    /// Idempotent: once audioPipeline exists, later calls do nothing. With no audioChannel nothing
    /// is built, and a later call can still succeed.
    /// </summary>
    private void EnsureAudioSink()
    {
        if (audioPipeline != null)
        {
            return;
        }
        var frames = audioChannel;
        if (frames == null)
        {
            return;
        }
        var capture = new AudioCapture();
        // The writer holds the channel reference read above, so replacing audioChannel later does
        // not redirect this sink.
        capture.Captured += new FrameWriter { Frames = frames }.WriteFrame;
        audioPipeline = capture;
    }

    /// <summary>
    /// Returns an already completed task when not talking, so callers can always await it.
    /// </summary>
    internal Task EndTalkAsync()
    {
        if (!Talking)
        {
            return Task.CompletedTask;
        }
        return ReleaseTalkAsync();
    }

    private void RefreshTalkUi()
    {
        // Talking counts as active only with a non-None mode and an active talk state. The badge,
        // brush and tooltip all key off this pair.
        bool talking = talkMode != TalkMode.None && isTalkActive;
        errorLabel.Text = StringTable.TalkStatusText();
        errorBadge.ToolTip = StringTable.TalkBadgeToolTip();
        errorBadge.Visibility = talking ? Visibility.Visible : Visibility.Collapsed;
        talkButton.Content = StringTable.TalkButtonText();
        if (talkMode != TalkMode.None && isTalkActive)
        {
            // A resource reference rather than a fixed brush, so the active colour follows
            // resource changes.
            talkButton.SetResourceReference(Border.BackgroundProperty, StringTable.TalkActiveBrushKey());
        }
        else if (talkMode == TalkMode.Walkie)
        {
            talkButton.Background = new SolidColorBrush(Color.FromRgb(110, 18, 36));
        }
        else
        {
            talkButton.Background = new SolidColorBrush(Color.FromRgb(24, 37, 54));
        }
        // Hands-free shows one tooltip whether or not it is active; only Walkie separates talking
        // from idle.
        talkButton.ToolTip = talkMode switch
        {
            TalkMode.HandsFree => StringTable.HandsFreeToolTip(),
            TalkMode.Walkie => isTalkActive ? StringTable.WalkieTalkingToolTip() : StringTable.WalkieIdleToolTip(),
            _ => StringTable.TalkOffToolTip(),
        };
    }

    /// <summary>
    /// x and y are the pointer position as fractions of the view. delta uses the wheel convention
    /// of 120 per notch, so one notch multiplies the zoom by 1.25.
    /// </summary>
    private void ZoomAt(int delta, double x, double y)
    {
        if (Config is null || State == default)
        {
            return;
        }
        x = Math.Clamp(x, 0.0, 1.0);
        y = Math.Clamp(y, 0.0, 1.0);
        double steps = delta / 120.0;
        double zoom = Math.Clamp(opacityLevel * Math.Pow(1.25, steps), 1.0, 8.0);
        // At the 1 or 8 limit the clamped zoom equals the current one, and the method returns
        // before any state changes or redraws.
        if (Math.Abs(zoom - opacityLevel) < 0.001)
        {
            return;
        }
        // Frame-space point under the pointer, found before the zoom changes so it can be held
        // fixed. Example: zoom 1, x 0.5, offset 0 gives focus 0.5; after one notch (zoom 1.25) the
        // offset becomes 0.5 - 0.4 = 0.1, within the 0 to 0.2 clamp.
        double focusX = dragStartX + x / opacityLevel;
        double focusY = dragStartY + y / opacityLevel;
        // Values just above 1 snap to exactly 1.0, so the unzoomed checks elsewhere (> 1.0, <=
        // 1.0, == 1.0) match.
        opacityLevel = zoom < 1.01 ? 1.0 : zoom;
        // The upper bound 1 - 1/zoom keeps the visible window inside the frame; at zoom 1 it is 0,
        // which pins the offset.
        dragStartX = Math.Clamp(focusX - x / opacityLevel, 0.0, 1.0 - 1.0 / opacityLevel);
        dragStartY = Math.Clamp(focusY - y / opacityLevel, 0.0, 1.0 - 1.0 / opacityLevel);
        ApplyZoomState();
    }

    /// <summary>
    /// dx and dy are in view fractions; dividing by the zoom turns them into frame fractions.
    /// Subtracting moves the content with the pointer. At zoom 1 panning does nothing.
    /// </summary>
    private void PanBy(double dx, double dy)
    {
        if (opacityLevel <= 1.0)
        {
            return;
        }
        dragStartX = Math.Clamp(dragStartX - dx / opacityLevel, 0.0, 1.0 - 1.0 / opacityLevel);
        dragStartY = Math.Clamp(dragStartY - dy / opacityLevel, 0.0, 1.0 - 1.0 / opacityLevel);
        ApplyZoomState();
    }

    internal void ResetZoom()
    {
        // Already reset: returns early so no redundant surface update or hide-timer restart.
        if (opacityLevel == 1.0 && dragStartX == 0.0 && dragStartY == 0.0)
        {
            return;
        }
        opacityLevel = 1.0;
        dragStartX = 0.0;
        dragStartY = 0.0;
        ApplyZoomState();
    }

    private void ApplyZoomState()
    {
        nativeSurface.Zoomed = opacityLevel > 1.0;
        ApplyCropGeometry();
        var sdk = activeSdk;
        // With an SDK session showing on the native surface, the connection probe runs unawaited
        // instead of applying zoom to the surfaces here.
        if (sdk != null && nativeSurface.Visibility == Visibility.Visible)
        {
            ProbeConnectionAsync(sdk);
            return;
        }
        ApplyZoomToSurfaces(true);
    }

    /// <summary>
    /// Only the native surface gets the real zoom, and only when enabled. Every other surface is
    /// set to 1.0 while still getting the shared offsets.
    /// </summary>
    private void ApplyZoomToSurfaces(bool enabled)
    {
        bool changed = false;
        foreach (ViewportSurface surface in EnumerateSources())
        {
            // Non-short-circuit |= so every surface is updated even after one reports a change.
            changed |= surface.ApplyZoomPan(enabled && surface == nativeSurface ? opacityLevel : 1.0, dragStartX, dragStartY);
        }
        if (changed)
        {
            StartHideTimer();
        }
    }

    /// <summary>
    /// Crops the VLC player to the zoomed window. An InvalidOperationException from the player is
    /// swallowed and the crop stays as it was.
    /// </summary>
    private void ApplyCropGeometry()
    {
        var mediaPlayer = player;
        if (mediaPlayer is null)
        {
            return;
        }
        try
        {
            if (opacityLevel <= 1.0)
            {
                mediaPlayer.CropGeometry = null;
                mediaPlayer.AspectRatio = null;
                return;
            }
            uint width = 0;
            uint height = 0;
            // Uses the size of video 0; without a known non-zero size the crop is left unchanged.
            if (!mediaPlayer.Size(0, ref width, ref height) || width == 0 || height == 0)
            {
                return;
            }
            // Visible size in pixels, never below 16. Example: 1920 wide at zoom 2 gives 960.
            int cropWidth = Math.Max(16, (int)Math.Round(width / opacityLevel));
            int cropHeight = Math.Max(16, (int)Math.Round(height / opacityLevel));
            int left = (int)Math.Round(dragStartX * width);
            int top = (int)Math.Round(dragStartY * height);
            // Keeps the crop inside the frame when rounding or the 16-pixel floor would push it
            // past the edge.
            left = Math.Min(left, (int)width - cropWidth);
            top = Math.Min(top, (int)height - cropHeight);
            mediaPlayer.AspectRatio = null;
            // Left offset, top offset, right margin and bottom margin, joined by the StringAt110
            // separator. Example: width 1920, crop 960, left 480 gives a right margin of 480.
            mediaPlayer.CropGeometry = $"{left}{StringTable.StringAt110()}{top}{StringTable.StringAt110()}{(int)width - left - cropWidth}{StringTable.StringAt110()}{(int)height - top - cropHeight}";
        }
        catch (InvalidOperationException)
        {
        }
    }

    private void HookMouseWheel(UIElement element)
    {
        element.PreviewMouseWheel += OnPreviewWheel;
    }

    private void HandleRefreshClick(object sender, RoutedEventArgs e) => DetachAdorner();

    private void HandleCloseRequest(object sender, EventArgs e)
    {
        UpdateRecordingState();
    }

    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdatePreviewText(e.NewSize);
    }

    private void OnSelectClick(object sender, MouseButtonEventArgs e)
    {
        onSelected?.Invoke(this);
    }

    private void OnDetailsRequested(object sender, MouseButtonEventArgs e)
    {
        InvokeThrottledCallback();
    }

    private void OnHostSizeChanged(object sender, SizeChangedEventArgs e) => ResizeMediaTiles();
    private void RaiseSelected() => onSelected?.Invoke(this);
    private void RaiseStop() => contextRequestedHandlers?.Invoke();
    private void ShowOverlay() => UpdateOverlayVisibility(true);
    private void OnPointerEnter(object sender, MouseEventArgs e) => HideOverlay();
    private void OnPointerLeave(object sender, MouseEventArgs e) => ScheduleRelayout();
    private void RaiseDragStarted()
    {
        if (Config is not null)
        {
            dragRequestedHandlers?.Invoke(this);
        }
    }

    /// <summary>
    /// The reported coordinates are ignored; the hide timer restarts only while device or SDK live
    /// playback runs and the tile is not shutting down.
    /// </summary>
    private void OnPanCompleted(int x, int y)
    {
        if ((!devicePlaybackActive && !sdkLiveActive) || isShuttingDown)
        {
            return;
        }
        StartHideTimer();
    }

    private Task HideOverlayAsync()
    {
        return ApplyManualQualityAsync(false);
    }

    private Task ShowOverlayAsync()
    {
        return ApplyManualQualityAsync(true);
    }

    private Task StopAsync()
    {
        contextRequestedHandlers?.Invoke();
        return Task.CompletedTask;
    }

    private Task RequestSlowerAsync()
    {
        return RunInteraction(StringTable.LiveActionName(), 0.0, SlowerAsync);
    }

    private Task RequestNormalSpeedAsync()
    {
        return RunInteraction(StringTable.StopActionName(), 0.0, NormalSpeedAsync);
    }

    private Task RequestFasterAsync()
    {
        return RunInteraction(StringTable.PauseActionName(), 0.0, FasterAsync);
    }

    /// <summary>
    /// Passes -10 to SeekRelativeAsync; ZoomInAsync passes +10.
    /// </summary>
    private Task ZoomOutAsync()
    {
        return SeekRelativeAsync(-10.0);
    }

    private Task ZoomInAsync()
    {
        return SeekRelativeAsync(10.0);
    }

    private Task StopAndRaiseAsync()
    {
        contextRequestedHandlers?.Invoke();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Presses that start on a button or slider do not set the drag origin, so those controls keep
    /// their own drag handling.
    /// </summary>
    private void OnPreviewPress(object sender, MouseButtonEventArgs e)
    {
        if (!IsInsideButtonOrSlider(e.OriginalSource as DependencyObject))
        {
            pointerStart = e.GetPosition(detailBorder);
        }
    }

    private void OnPreviewDrag(object sender, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed || Config is null || IsInsideButtonOrSlider(e.OriginalSource as DependencyObject))
        {
            return;
        }
        var position = e.GetPosition(detailBorder);
        // A drag starts only once movement passes the system drag distance on either axis; smaller
        // jitter is treated as a click.
        if (Math.Abs(position.X - pointerStart.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(position.Y - pointerStart.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }
        dragRequestedHandlers?.Invoke(this);
    }

    private void OnPopupOpened(object sender, EventArgs e)
    {
        SetPopupNoActivate(mainPopup);
    }

    private void OnMenuOpened(object sender, EventArgs e)
    {
        SetPopupNoActivate(contextPopup);
    }

    private void OnPreviewMove(object sender, MouseEventArgs e)
    {
        ScheduleRelayout();
    }

    private void OnPreviewLeave(object sender, MouseEventArgs e)
    {
        ScheduleRelayout();
    }

    private void OnSurfaceLeave(object sender, MouseEventArgs e)
    {
        ScheduleRelayout();
    }

    /// <summary>
    /// Reacts only when the tile becomes hidden; becoming visible does nothing here.
    /// </summary>
    private void OnVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (base.IsVisible)
        {
            return;
        }
        activeSessionHandle?.Hide();
    }

    private void OnPopupResize(object sender, SizeChangedEventArgs e)
    {
        if (mainPopup.IsOpen)
        {
            LayoutOverlays();
        }
    }

    private void OnInfoPressed(object sender, MouseButtonEventArgs e)
    {
        pointerStart = e.GetPosition(infoText);
    }

    private void OnInfoDrag(object sender, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed || Config is null)
        {
            return;
        }
        var position = e.GetPosition(infoText);
        // Same threshold rule as OnPreviewDrag, written in negated form: a drag is raised when
        // either axis reaches its minimum distance.
        if (!(Math.Abs(position.X - pointerStart.X) < SystemParameters.MinimumHorizontalDragDistance) || !(Math.Abs(position.Y - pointerStart.Y) < SystemParameters.MinimumVerticalDragDistance))
        {
            dragRequestedHandlers?.Invoke(this);
        }
    }

    /// <summary>
    /// Left button only. Selection is raised on every press, before the double-click test.
    /// </summary>
    private void OnTileMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left)
        {
            return;
        }
        onSelected?.Invoke(this);
        var position = e.GetPosition(this);
        long now = Environment.TickCount64;
        // A double click needs a click count of at least 2, a gap within the Win32 double-click
        // time, and movement within the two system-metric tolerances.
        bool isDoubleClick = e.ClickCount >= 2 && now - unsetTicks <= GetDoubleClickTime() && Math.Abs(position.X - dragOrigin.X) <= GetSystemMetrics(36) && Math.Abs(position.Y - dragOrigin.Y) <= GetSystemMetrics(37);
        // After a double click the stored time is set far in the past (MinValue/2, so now minus it
        // cannot overflow), which stops a third click from pairing with the second.
        unsetTicks = isDoubleClick ? long.MinValue / 2 : now;
        dragOrigin = position;
        if (isDoubleClick)
        {
            e.Handled = true;
            InvokeThrottledCallback();
        }
    }

    private void OnTileMouseMove(object sender, MouseEventArgs e) => HideOverlay();

    private void OnTalkMouseLeave(object sender, MouseEventArgs e) => HideOverlay();

    private void OnContextMenu(object sender, ContextMenuEventArgs e)
    {
        onSelected?.Invoke(this);
    }

    /// <summary>
    /// Recording is routed through DispatchWhenVisible rather than run inline.
    /// </summary>
    private void OnAuditRequested(object sender, EventArgs e) => DispatchWhenVisible(WriteAuditEntry);

    private void WriteAuditEntry()
    {
        // A tile with no Config records a null id.
        global::CaltaRio.App.App.Audit.Record(StringTable.AuditCategory(), StringTable.AuditMessage(), Config?.Id, null, null, null);
        infoText.Text = StringTable.AuditSavedText();
    }

    private void OnRetryRequested(object sender, EventArgs e) => DispatchWhenVisible(ResetStream);

    private void ResetStream()
    {
        ReconnectAsync();
    }

    /// <summary>
    /// Overlays stay open while the cursor is inside the tile; if the cursor position cannot be
    /// read, they are closed.
    /// </summary>
    private void TryHandleNative()
    {
        if (GetCursorPos(out PositionPair point) && IsPointerInside(point))
        {
            return;
        }
        CloseOverlays();
    }

    private Task TogglePauseAsync()
    {
        return SetPausedAsync(!clockPaused);
    }

    /// <summary>
    /// Fires once per press. Talking starts only if the button is still held when the hold delay
    /// ends.
    /// </summary>
    private void OnHoldTimerTick(object sender, EventArgs e)
    {
        holdTimer.Stop();
        if (!isAudioOpen)
        {
            return;
        }
        isAudioReady = true;
        SetTalkAsync(true, false);
    }

    private void OnTalkPressed(object sender, MouseButtonEventArgs e)
    {
        // Clears readiness so a tap released before the timer fires never calls SetTalkAsync.
        isAudioOpen = true;
        isAudioReady = false;
        holdTimer.Start();
    }

    /// <summary>
    /// Shared by mouse-up and mouse-leave. The isAudioOpen guard makes the second of these calls do
    /// nothing.
    /// </summary>
    private void ReleaseTalk()
    {
        if (!isAudioOpen)
        {
            return;
        }
        isAudioOpen = false;
        holdTimer.Stop();
        // Talk stops on release only if the hold had started it, hold mode is enabled and
        // isLocked2 is not set; otherwise talking continues.
        if (isAudioReady && holdEnabled && !isLocked2)
        {
            SetTalkAsync(false, false);
        }
    }

    private void OnTalkReleased(object sender, MouseButtonEventArgs e)
    {
        ReleaseTalk();
    }

    private void OnTalkLeave(object sender, MouseEventArgs e)
    {
        ReleaseTalk();
    }

    private void RaiseProfileChanged()
    {
        // Not awaited, so the notice is raised before the talk release finishes.
        ReleaseTalkAsync();
        noticeHandlers?.Invoke(Qualify(StringTable.ProfileChangedText()));
    }

    private void OnPreviewWheel(object sender, MouseWheelEventArgs e)
    {
        // Zooms whichever view is showing: the native surface when visible, otherwise the VLC
        // view.
        FrameworkElement target = nativeSurface.Visibility != Visibility.Visible ? videoView : nativeSurface;
        // Zero-size targets are skipped to avoid dividing by zero below.
        if (target.ActualWidth < 1.0 || target.ActualHeight < 1.0)
        {
            return;
        }
        var position = e.GetPosition(target);
        if (position.Y < 0.0 || position.Y > target.ActualHeight || position.X < 0.0 || position.X > target.ActualWidth)
        {
            return;
        }
        ZoomAt(e.Delta, position.X / target.ActualWidth, position.Y / target.ActualHeight);
        // Marked handled so parent scroll viewers do not also scroll on the same wheel event.
        e.Handled = true;
    }

    private sealed partial class PlayerSession
    {
        private bool disposedFlag;

        public required Guid CameraId { get; init; }
        public required string ProfileToken { get; set; }
        public LibVLCSharp.Shared.MediaPlayer? Player { get; init; }
        public required LibVLCSharp.WPF.VideoView View { get; init; }
        public required ViewportSurface NativeSurface { get; init; }
        public required Grid Frame { get; init; }
        public ProbeResult? Sdk { get; set; }
        public global::Core.ICameraControl? Control { get; set; }
        public Uri? Stream { get; set; }
        public int TunnelPort { get; set; }
        public bool NativeLive { get; set; }
        public bool NativeLiveHealthy { get; set; }
        public long NativeCallbacks { get; set; }
        public long DecodedFrames { get; set; }
        public long SdkBytes { get; set; }
    }
}
