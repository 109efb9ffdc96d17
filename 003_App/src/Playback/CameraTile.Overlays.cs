/*
 * Drives each camera tile's hover chrome and the video plumbing around it. A pointer position
 * checked against the tile's bounds decides whether the tile is active, and that drives its
 * border, shadow adorner, z-order and the two popups, mainPopup and contextPopup. Only one tile
 * keeps its popups open at a time: lastOverlayOwner weakly names the owner, and
 * UpdateOverlayVisibility and CloseOverlays keep it in step. Loading registers the tile in
 * activeInstances, runs focusTimer while any tile is registered, and hooks the host window, whose
 * deactivation, moves and non-normal states close the chrome. Native video windows can be swapped
 * for a captured still and restored, libVLC players are built lazily with their handlers attached
 * once, and the remaining helpers build names and channel numbers, track picture cancellation and
 * fit inner grids to 16:9.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using App.Licensing;
using App.Recovery;
using CaltaRio.Core;
using Localization;
using Support;
using LibVLCSharp.Shared;
using LibVLCSharp.WPF;

namespace Playback;

/// <summary>One camera tile: video plus a hover chrome that a shared timer keeps in step with the pointer.</summary>
public sealed partial class CameraTile : Border
{
    /// <summary>Pauses or resumes the hover chrome around a resize of the video surfaces.</summary>
    internal void SetOverlaysEnabled(bool enabled) { hasStarted = enabled; foreach (ViewportSurface surface in EnumerateSources()) if (enabled) surface.BeginWindowResize(); else surface.EndWindowResize(); if (enabled) CloseOverlays(); else StartHideTimer(); }

    /// <summary>Hides the native video windows and shows the captured picture in their place.</summary>
    internal void ShowPictureBehindHosts(byte[]? pixels, ScreenProbe.CaptureArea2? area)
    {
        // RestoreHostVisibility runs first so a repeated call never stacks a second picture or
        // records hosts twice; only hosts still visible afterwards are hidden and remembered.
        activeSessionHandle?.Hide();
        RestoreHostVisibility();
        List<HwndHost> hosts = EnumerateVisualDescendants(seq).OfType<HwndHost>().Where(host => IsHostVisible(host)).ToList();
        // With no visible native host there is nothing to cover, so no picture layer is added at
        // all.
        if (hosts.Count == 0)
        {
            return;
        }
        System.Windows.Media.ImageSource? picture = null;
        // The picture is cropped to the overlap of the captured area and the tile's own screen
        // area; if either is missing or the overlap is too small, a plain black layer is used
        // instead.
        if (pixels is not null && area is { } captured && ScreenProbe.GetElementArea(seq) is { } tile)
        {
            int left = Math.Max(tile.X, captured.X);
            int top = Math.Max(tile.Y, captured.Y);
            int right = Math.Min(tile.X + tile.Width, captured.X + captured.Width);
            int bottom = Math.Min(tile.Y + tile.Height, captured.Y + captured.Height);
            // Overlaps under 8 pixels in either direction are treated as empty. Example: capture
            // at (100,50) 800 wide, tile at (150,60) 200x100 inside it, so left 150, top 60, right
            // 350, bottom 160, giving a 200x100 crop.
            if (right - left >= 8 && bottom - top >= 8)
            {
                int width = right - left;
                int height = bottom - top;
                byte[] cropped = new byte[width * height * 4];
                for (int row = 0; row < height; row++)
                {
                    // pixels must be tightly packed 4-byte rows of captured.Width pixels. For the
                    // example above, row 0 starts at ((60-50+0)*800 + (150-100))*4 = 32200 and
                    // copies 200*4 bytes.
                    Buffer.BlockCopy(pixels, ((top - captured.Y + row) * captured.Width + (left - captured.X)) * 4, cropped, row * width * 4, width * 4);
                }
                BitmapSource bitmap = BitmapSource.Create(width, height, 96, 96, System.Windows.Media.PixelFormats.Bgr32, null, cropped, width * 4);
                // Freezing makes the bitmap read-only and lets it be used from any thread.
                bitmap.Freeze();
                picture = bitmap;
            }
        }
        contentElement = new Border
        {
            Background = System.Windows.Media.Brushes.Black,
            IsHitTestVisible = false,
            Child = picture is null ? null : new Image { Source = picture, Stretch = System.Windows.Media.Stretch.Fill },
        };
        // Spans of 99 make the layer cover every row and column of seq whatever its grid layout.
        Grid.SetRowSpan(contentElement, 99);
        Grid.SetColumnSpan(contentElement, 99);
        seq.Children.Add(contentElement);
        foreach (HwndHost host in hosts)
        {
            // Hidden keeps each host's layout space, so the surrounding layout does not shift
            // while the picture stands in.
            host.Visibility = Visibility.Hidden;
            childElements.Add(host);
        }
    }

    /// <summary>Brings the hidden native video windows back and removes the picture.</summary>
    internal void RestoreHostVisibility()
    {
        foreach (UIElement element in childElements)
        {
            // Only hosts still Hidden are shown again; one that was collapsed elsewhere in the
            // meantime keeps that state.
            if (element.Visibility == Visibility.Hidden)
            {
                element.Visibility = Visibility.Visible;
            }
        }
        childElements.Clear();
        if (contentElement is not null)
        {
            seq.Children.Remove(contentElement);
            contentElement = null;
        }
    }

    private IEnumerable<ViewportSurface> EnumerateSources() =>
        seq.Children.OfType<LayoutGrid>().SelectMany(grid => GetTileChildren(grid)).Append(nativeSurface).Distinct();

    private void OnPlayerPlaying()
    {
        nativeSurface.EndHoldingChildSize();
        StartHideTimer();
    }

    private void StartHideTimer()
    {
        if (!isShuttingDown && !animationTimer.IsEnabled)
        {
            animationTimer.Start();
        }
    }

    /// <summary>
    /// The libVLC instance is cached on first success; when the provider has none, an
    /// InvalidOperationException is thrown and nothing is cached, so a later call tries again.
    /// </summary>
    private LibVLC GetOrCreateLibVlc() => libVlc ??= VlcInstanceProvider.Current ?? throw new InvalidOperationException(StringTable.ajd());

    private MediaPlayer GetOrCreateMainPlayer()
    {
        if (player is null)
        {
            // Mute is seeded from isMuted, the same flag that ToggleAudioAsync flips and
            // that picks the toolbar button icon.
            player = new MediaPlayer(GetOrCreateLibVlc()) { Mute = isMuted };
            SubscribePlayerEvents(player);
        }
        // The view is rebound on every call, so a main player that was detached from videoView is
        // attached again.
        if (videoView.MediaPlayer != player)
        {
            videoView.MediaPlayer = player;
        }
        return player;
    }

    private MediaPlayer GetOrCreatePreviewPlayer()
    {
        if (previewPlayer is not null)
        {
            return previewPlayer;
        }
        // The preview player is always muted, is not bound to videoView here, and reports to its
        // own Playing and error handlers rather than the main player's.
        previewPlayer = new MediaPlayer(GetOrCreateLibVlc()) { Mute = true };
        previewPlayer.Playing += OnAuditRequested;
        previewPlayer.EncounteredError += OnRetryRequested;
        return previewPlayer;
    }

    private void SetMainPlayerMute(bool muted)
    {
        // Before the main player exists this does nothing; the new player later takes its Mute
        // from isMuted instead.
        if (player is not null)
        {
            player.Mute = muted;
        }
    }

    private void SubscribePlayerEvents(MediaPlayer mediaPlayer)
    {
        // Turns off libVLC's own mouse and key handling on the video output. This runs only when a
        // player is created, so each handler is attached once per player.
        mediaPlayer.EnableMouseInput = false;
        mediaPlayer.EnableKeyInput = false;
        mediaPlayer.Playing += OnSnapshotRequested;
        mediaPlayer.SnapshotTaken += OnSnapshotTaken;
        mediaPlayer.EncounteredError += OnStreamError;
        mediaPlayer.EndReached += OnStreamEnded;
    }

    private void HideOverlay()
    {
        UpdateOverlayVisibility(false);
    }

    /// <summary>Opens the hover chrome when the pointer is over a usable tile, otherwise closes it.</summary>
    private void UpdateOverlayVisibility(bool force)
    {
        Point position = Mouse.GetPosition(this);
        bool inside = position.X >= 0 && position.Y >= 0 && position.X <= ActualWidth && position.Y <= ActualHeight;
        // force skips only this bounds check; every condition below still applies.
        if (!force && !inside)
        {
            CloseOverlays();
            return;
        }
        // hasStarted is set by SetOverlaysEnabled(true), so the chrome stays shut while surfaces
        // are being resized. Tiles under 40x40 and tiles in an inactive window never show it.
        if (SuppressPointerOverlays || hasStarted || isShuttingDown || !canShowOverlay || Config is null || ActualWidth < 40 || ActualHeight < 40 || hostWindow?.IsActive == false)
        {
            CloseOverlays();
            return;
        }
        CameraTile? previous = null;
        // Another tile that still owns open chrome is closed first, so at most one tile's popups
        // are open.
        if ((lastOverlayOwner?.TryGetTarget(out previous) ?? false) && !ReferenceEquals(previous, this))
        {
            previous!.CloseOverlays();
        }
        lastOverlayOwner = new WeakReference<CameraTile>(this);
        // Offsets are computed before the popups open so they appear in place rather than jumping
        // after opening.
        LayoutOverlays();
        mainPopup.IsOpen = true;
        contextPopup.IsOpen = true;
    }

    private void InvokeThrottledCallback()
    {
        DateTime now = DateTime.UtcNow;
        // Calls arriving within 80 ms of the last forwarded one are dropped, not delayed; the time
        // stamp moves only when the handlers actually run.
        if (now - lastPointerTime < TimeSpan.FromMilliseconds(80))
        {
            return;
        }
        lastPointerTime = now;
        expandRequestedHandlers?.Invoke(this);
    }

    private void CloseOverlays()
    {
        mainPopup.IsOpen = false;
        contextPopup.IsOpen = false;
        CameraTile? owner = null;
        // Ownership is cleared only if this tile holds it, so closing a non-owner never erases
        // another tile's claim.
        if ((lastOverlayOwner?.TryGetTarget(out owner) ?? false) && ReferenceEquals(owner, this))
        {
            lastOverlayOwner = null;
        }
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        Window? window = Window.GetWindow(this);
        // Moving to another window first runs the full unload path to unhook the old window, then
        // the tile registers again below.
        if (window != hostWindow)
        {
            OnUnloaded(sender, e);
        }
        activeInstances.Add(this);
        // focusTimer runs while at least one tile is loaded; OnUnloaded stops it when the last one
        // leaves.
        if (!focusTimer.IsEnabled)
        {
            focusTimer.Start();
        }
        if (window == hostWindow)
        {
            // Same window as before: its handlers are already attached, so they are not added
            // again.
            return;
        }
        hostWindow = window;
        if (window is null)
        {
            return;
        }
        window.Deactivated += OnWindowDeactivated;
        window.Activated += OnShowRequested;
        window.StateChanged += OnWindowStateChanged;
        window.LocationChanged += OnWindowLocationChanged;
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        activeInstances.Remove(this);
        if (activeInstances.Count == 0)
        {
            focusTimer.Stop();
        }
        CloseOverlays();
        if (hostWindow is null)
        {
            return;
        }
        hostWindow.Deactivated -= OnWindowDeactivated;
        hostWindow.Activated -= OnShowRequested;
        hostWindow.StateChanged -= OnWindowStateChanged;
        hostWindow.LocationChanged -= OnWindowLocationChanged;
        hostWindow = null;
    }

    private void OnWindowDeactivated(object? sender, EventArgs e)
    {
        CloseOverlays();
        if (isActive)
        {
            isActive = false;
            RefreshBorderBrush();
        }
    }

    private void OnWindowLocationChanged(object? sender, EventArgs e)
    {
        CloseOverlays();
    }

    private void OnWindowStateChanged(object? sender, EventArgs e)
    {
        // Chrome is closed when the window is minimized, maximized, inactive or gone; this handler
        // never opens it.
        if (hostWindow is null || hostWindow.WindowState != WindowState.Normal || !hostWindow.IsActive)
        {
            CloseOverlays();
        }
    }

    /// <summary>Sizes and places the hover chrome for the tile's current size and playback mode.</summary>
    private void LayoutOverlays()
    {
        infoText.Visibility = Visibility.Collapsed;
        compactControls.Visibility = devicePlaybackActive ? Visibility.Collapsed : Visibility.Visible;
        compactViewbox.Visibility = compactControls.Visibility;
        compactViewbox.MaxWidth = Math.Max(24, ActualWidth - 26);
        bottomViewbox.Visibility = devicePlaybackActive ? Visibility.Visible : Visibility.Collapsed;
        bottomViewbox.MaxWidth = Math.Max(24, ActualWidth - 26);
        bottomPanel.Visibility = devicePlaybackActive ? Visibility.Visible : Visibility.Collapsed;
        double maxWidth = Math.Max(48, ActualWidth - 12);
        double maxHeight = Math.Max(36, ActualHeight - 12);
        // Width is reset to auto so the previous fixed width does not cap the natural size
        // measured next.
        detailBorder.Width = double.NaN;
        detailBorder.MaxWidth = maxWidth;
        detailBorder.MaxHeight = maxHeight;
        detailBorder.ClipToBounds = true;
        detailBorder.Measure(new Size(maxWidth, maxHeight));
        // A first measure finds the natural width, clamped to between 48 and maxWidth; the second
        // measure at that fixed width yields the height after wrapping.
        detailBorder.Width = Math.Min(maxWidth, Math.Max(48, detailBorder.DesiredSize.Width));
        detailBorder.Measure(new Size(detailBorder.Width, maxHeight));
        // The detail popup sits at the bottom-right with a 6-pixel margin and at least 4 from the
        // edges. Example: tile 300x200, width 120, height 50 gives offsets 174 and 144.
        mainPopup.HorizontalOffset = Math.Max(4, ActualWidth - detailBorder.Width - 6);
        mainPopup.VerticalOffset = Math.Max(4, ActualHeight - Math.Min(maxHeight, detailBorder.DesiredSize.Height) - 6);
        // The context popup sits inside the right border at the top, 2 pixels in from the border
        // and a further 26 from the right edge.
        contextPopup.HorizontalOffset = Math.Max(4, ActualWidth - BorderThickness.Right - 2 - 26);
        contextPopup.VerticalOffset = BorderThickness.Top + 2;
    }

    private void ScheduleRelayout()
    {
        // TryHandleNative is queued at Input priority instead of run now, so it runs after the
        // current work finishes.
        Dispatcher.BeginInvoke(new Action(TryHandleNative), DispatcherPriority.Input);
    }

    private static DispatcherTimer CreateHideTimer()
    {
        // The 25 ms tick calls the static RefreshActiveTiles, which takes no tile instance.
        DispatcherTimer timer = new(DispatcherPriority.Input) { Interval = TimeSpan.FromMilliseconds(25) };
        timer.Tick += RefreshActiveTiles;
        return timer;
    }

    private void OnCursorMoved(PositionPair cursor)
    {
        ApplyPointerState(IsPointerInside(cursor));
    }

    private bool IsPointerInside(PositionPair cursor)
    {
        if (!IsLoaded || !IsVisible || ActualWidth <= 0 || ActualHeight <= 0 || PresentationSource.FromVisual(this) is null)
        {
            return false;
        }
        try
        {
            // cursor.Position is taken as the screen X and cursor.Sequence as the screen Y; the
            // right and bottom edges count as outside.
            Point local = PointFromScreen(new Point(cursor.Position, cursor.Sequence));
            return local.X >= 0 && local.Y >= 0 && local.X < ActualWidth && local.Y < ActualHeight;
        }
        catch (InvalidOperationException)
        {
            // PointFromScreen throws when the visual has lost its presentation source, which can
            // happen after the check above; that case counts as outside.
            return false;
        }
    }

    private void ApplyPointerState(bool inside)
    {
        // A tile is active only when the pointer is inside, its window is active and pointer
        // overlays are not suppressed; the border is refreshed only on a change.
        bool active = inside && (hostWindow?.IsActive ?? false) && !SuppressPointerOverlays;
        if (isActive != active)
        {
            isActive = active;
            RefreshBorderBrush();
        }
        if (inside)
        {
            if (!mainPopup.IsOpen || !contextPopup.IsOpen)
            {
                // Reopens when either popup is closed; passing true skips the bounds test since
                // the pointer is already known to be inside.
                UpdateOverlayVisibility(true);
            }
            return;
        }
        if (mainPopup.IsOpen || contextPopup.IsOpen)
        {
            CloseOverlays();
        }
    }

    private static bool IsInsideButtonOrSlider(DependencyObject element)
    {
        // The walk starts at element itself, so the element may be a button or slider; it must be
        // a Visual or Visual3D for VisualTreeHelper.GetParent.
        for (DependencyObject? current = element; current is not null; current = System.Windows.Media.VisualTreeHelper.GetParent(current))
        {
            // ButtonBase also covers toggle and repeat buttons.
            if (current is ButtonBase || current is Slider)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Takes a popup's window out of the topmost band without moving, sizing or activating it.</summary>
    private static void SetPopupNoActivate(Popup popup)
    {
        // Without a child hosted in an HwndSource there is no native popup window yet, so nothing
        // is changed.
        if (popup.Child is null || PresentationSource.FromVisual(popup.Child) is not HwndSource source)
        {
            return;
        }
        SetWindowPos(source.Handle, new IntPtr(-2), 0, 0, 0, 0, 0x1 | 0x2 | 0x10);
    }

    /// <summary>Preserves text height while preventing wide toolbar controls from reflowing on resize.</summary>
    private static Viewbox WrapInViewbox(UIElement content)
    {
        Viewbox viewbox = new()
        {
            Child = content,
            Stretch = System.Windows.Media.Stretch.Uniform,
            StretchDirection = StretchDirection.DownOnly,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
        };
        // The height is a resource reference, so it follows later changes to that resource.
        viewbox.SetResourceReference(FrameworkElement.HeightProperty, StringTable.ajE());
        return viewbox;
    }

    private static Button CreateToolbarButton(string text) => new()
    {
        Content = text,
        FontSize = 10,
        Style = (Style)System.Windows.Application.Current.FindResource(StringTable.aje()),
        Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(24, 37, 54)),
        Foreground = System.Windows.Media.Brushes.White,
    };
    /// <summary>
    /// AccessGuard.Demand runs before the flip; the new state is the inverse of isMuted.
    /// </summary>
    private Task ToggleAudioAsync() { AccessGuard.Demand(StringTable.aJP()); return SetAudioAsync(!isMuted); }
    private void UpdateButtonIcons()
    {
        foreach (var button in new [] { expandButton2, expandButton })
        {
            if (button is null) continue;
            button.Content = isMuted ? StringTable.aJo() : StringTable.ajF();
            // The muted state uses the same fixed dark background as CreateToolbarButton; the
            // unmuted state follows a theme resource.
            if (isMuted)
                button.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(24, 37, 54));
            else
                button.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, StringTable.oc());
        }
    }

    /// <summary>Runs an action on the UI thread unless the tile is shutting down.</summary>
    private void DispatchWhenVisible(Action action)
    {
        if (isShuttingDown || base.Dispatcher.HasShutdownStarted)
        {
            return;
        }
        base.Dispatcher.BeginInvoke(() =>
        {
            // isShuttingDown is checked again here because it may become true between queueing and
            // running.
            if (!isShuttingDown)
            {
                action();
            }
        });
    }
    /// <summary>Marks the tile as locked and refreshes its border.</summary>
    public void SetLocked(bool locked)
    {
        isLocked = locked;
        // While locked, the locked brush replaces both normal brushes; shadow and z-order still
        // follow isActive.
        this.RefreshBorderBrush();
    }
    /// <summary>Builds one channel's display text from profile, hub name, and clock override.</summary>
    private string BuildWindowTitle(string suffix, DateTime? when = null)
    {
        // The channel comes from ProfileToken's second colon-separated part when the token has the
        // expected prefix and that part parses; otherwise from SdkChannel, at least 1.
        int channel = ProfileToken.StartsWith(StringTable.ajc(), StringComparison.Ordinal) && int.TryParse(ProfileToken.Split(':')[1], out int parsed) ? parsed : Math.Max(1, Config?.SdkChannel ?? 1);
        string cameraName = Config?.Name ?? StringTable.FO();
        string label = DisplayName ?? StringTable.StringAt2();
        int separator = label.IndexOf(StringTable.StringAt11(), StringComparison.Ordinal);
        // With a separator, the slot name uses the text from three characters past where the
        // separator starts; without one, the label is used only if non-empty and not the camera
        // name ignoring case.
        string? subtitle = separator >= 0 ? ClipNaming.BuildSlotName(channel, label[(separator + 3)..]) : label.Length > 0 && !string.Equals(label, cameraName, StringComparison.OrdinalIgnoreCase) ? label : null;
        // Without an explicit time, the local clock is used.
        return ClipNaming.BuildRecordingFileName(cameraName, subtitle, when ?? DateTime.Now, suffix);
    }
    /// <summary>Builds a timestamped label from the camera id and channel.</summary>
    private string BuildLogFileName()
    {
        int channel = ProfileToken.StartsWith(StringTable.ajc(), StringComparison.Ordinal) && int.TryParse(ProfileToken.Split(':')[1], out int parsed) ? parsed : Math.Max(1, Config?.SdkChannel ?? 1);
        // Parts are joined as timestamp, camera id and channel, with formats and separators taken
        // from StringTable.
        return DateTime.Now.ToString(StringTable.ajf()) + StringTable.ic() + Config.Id.ToString(StringTable.StringAt104()) + StringTable.ajG() + channel.ToString(StringTable.Mz());
    }
    /// <summary>Applies theme borders, on-screen stacking, and hover shadow state through one path.</summary>
    private void RefreshBorderBrush()
    {
        // The shadow is used only when that theme resource exists; without it, activity is shown
        // through the border brush alone.
        bool noShadow = this.TryFindResource(StringTable.aEn()) is null;
        if (isLocked)
        {
            this.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, StringTable.aEP());
        }
        else
        {
            this.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, isActive && noShadow ? StringTable.ahG() : StringTable.ahe());
        }

        if (isActive && !noShadow)
        {
            this.AttachAdorner();
        }
        else
        {
            this.DetachAdorner();
        }
        // ZIndex 1 draws the active tile above its siblings in the same panel.
        Canvas.SetZIndex(this, isActive ? 1 : 0);
    }
    /// <summary>Describes the hover shadow adorner's current state.</summary>
    internal string ShadowState => adornerElement is { } shadow
        ? shadow.ActualWidth.ToString(StringTable.dT()) + StringTable.age() + shadow.ActualHeight.ToString(StringTable.dT()) + StringTable.ajg() + shadow.IsVisible + StringTable.ajH() + AdornerLayer.GetAdornerLayer(this)?.GetAdorners(this)?.Length + StringTable.ajh() + AdornerLayer.GetAdornerLayer(this)?.ActualWidth.ToString(StringTable.dT()) + StringTable.aiC() + shadow.Clip?.Bounds + StringTable.ajI() + shadow.FaceState
        : StringTable.aji();
    /// <summary>Adds the hover shadow adorner if it is not attached yet.</summary>
    private void AttachAdorner()
    {
        // Idempotent: skipped when already attached or when no adorner layer exists above the
        // tile.
        if (adornerElement is not null || AdornerLayer.GetAdornerLayer(this) is not { } layer)
        {
            return;
        }
        adornerElement = new(this);
        layer.Add(adornerElement);
    }
    /// <summary>Releases the adorner when hover chrome disappears.</summary>
    private void DetachAdorner()
    {
        if (adornerElement is null)
        {
            return;
        }
        // The field is cleared even when no layer is found, so a later AttachAdorner creates a
        // fresh adorner.
        AdornerLayer.GetAdornerLayer(this)?.Remove(adornerElement);
        adornerElement = null;
    }

    /// <summary>
    /// Backed by the isTalking field.
    /// </summary>
    internal bool UserPickedQuality { get => isTalking; private set => isTalking = value; }

    internal bool AutoHighDefinition { get => autoHighDefinition; set => autoHighDefinition = value; }

    internal Task ApplyManualQualityAsync(bool enabled)
    {
        // A manual choice turns off automatic high definition before the stream restarts with the
        // requested setting.
        UserPickedQuality = true;
        AutoHighDefinition = false;
        return RestartAsync(enabled);
    }
    /// <summary>Resolves the active profile to the SDK's one-based channel number.</summary>
    private static int ResolveSdkChannel(CameraConfig camera, string? profile)
    {
        // An explicit profile wins; otherwise the camera's own token is used if prefixed, else a
        // token is built from SdkChannel.
        string token = profile ?? (camera.ProfileToken.StartsWith(StringTable.ajc(), StringComparison.Ordinal)
            ? camera.ProfileToken
            : $"{StringTable.ajc()}{camera.SdkChannel}{StringTable.ajJ()}");
        try
        {
            return global::D.ChannelParser.ParseChannelToken(token, 256).Item1;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            // Only argument and invalid-operation failures fall back to SdkChannel, at least 1;
            // any other exception propagates.
            return Math.Max(1, camera.SdkChannel);
        }
    }
    /// <summary>Cancels the pending clock and picture work.</summary>
    private void CancelPendingWork()
    {
        clockCts?.Cancel();
        clockCts = null;
        // pictureCts is cancelled but kept; ReleaseCts clears it when its owner disposes that
        // source.
        pictureCts?.Cancel();
    }
    /// <summary>
    /// Static, so one deadline applies to every tile.
    /// </summary>
    internal static TimeSpan PictureDeadline { get => pictureDeadline; set => pictureDeadline = value; }
    internal DateTime? PictureClockStarted { get => pictureClockStarted; private set => pictureClockStarted = value; }

    /// <summary>Starts the picture clock and loads the picture for the given generation.</summary>
    private void StartPictureCapture(int expectedVersion)
    {
        PictureClockStarted = DateTime.UtcNow;
        // The load is started without awaiting, so this returns before the picture arrives;
        // expectedVersion is passed through unchanged.
        LoadPictureAsync(expectedVersion);
    }
    /// <summary>Clears only the disconnect timer that requested its own cancellation.</summary>
    private void ReleaseCts(CancellationTokenSource source)
    {
        // A newer source may already have replaced pictureCts, in which case the field is left
        // alone; the given source is disposed either way and must not be used after.
        if (pictureCts == source)
        {
            pictureCts = null;
        }

        source.Dispose();
    }

    /// <summary>Fits every inner tile grid to 16:9 within the tile's surface.</summary>
    private void ResizeMediaTiles()
    {
        foreach (LayoutGrid grid in seq.Children.OfType<LayoutGrid>())
        {
            // Sizes are floored at 1 so an unmeasured surface still yields positive inputs.
            SizeTileToAspect(grid, Math.Max(1, seq.ActualWidth), Math.Max(1, seq.ActualHeight));
        }
    }

    /// <summary>Sets one tile frame to a 16:9 size within the available space.</summary>
    private static void SizeTileToAspect(Grid grid, double availableWidth, double availableHeight)
    {
        (double width, double height) = global::Display.AspectFit.FitSize(availableWidth, availableHeight, 16d / 9d);
        // A non-positive fit leaves the grid's previous size in place.
        if (width <= 0 || height <= 0)
        {
            return;
        }

        grid.Width = width;
        grid.Height = height;
    }
}
