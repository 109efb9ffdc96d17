using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using App.Charting;
using App.Licensing;
using CaltaRio.App;
using CaltaRio.Core;
using LibVLCSharp.Shared;
using LibVLCSharp.WPF;
using Localization;
using Support;
using PlaybackStatus = global::D.PlaybackStatus;

namespace Playback;

/// <summary>
/// The tile's state and controls, what the main window and the playback windows use of it, and the
/// starts of its three sources: live through LibVLC (RTSP, ONVIF), live and playback through the
/// camera's SDK worker (ProbeResult) on the native surface, and recorder playback through LibVLC
/// (PlaybackSession).
/// </summary>
public sealed partial class CameraTile : Border
{
    private static CameraTile? audibleTileRef;
    private static WeakReference<CameraTile>? lastOverlayOwner;

    // The header strip, the video area and the hover chrome, built by the constructor.
    private readonly int tileIndex;
    private readonly System.Windows.Shapes.Ellipse recordDot;
    private readonly TextBlock titleLabel, subtitleLabel, recordingLabel, errorLabel, emptyHintLabel, infoText;
    private readonly Border recordBadge, errorBadge, detailBorder;
    private readonly Button retryButton, sdButton, contextButton, expandButton, expandButton2, talkButton, fullscreenButton, playButton, closeButton;
    private readonly Grid videoArea;
    private readonly GlyphIcon statusIcon;
    private readonly VideoView videoView;
    private readonly LayoutGrid frameGrid;
    private readonly ViewportSurface nativeSurface;
    private readonly StackPanel compactControls, bottomPanel;
    private readonly Viewbox compactViewbox, bottomViewbox;
    private readonly Popup mainPopup, contextPopup;
    private readonly TileHoverPopup activeSessionHandle;
    private readonly DispatcherTimer holdTimer = new() { Interval = pressHoldDelay };
    private readonly DispatcherTimer releaseTimer = new() { Interval = idleTimeout };

    // Pointer, hover chrome and zoom.
    private Window? hostWindow;
    private bool isShuttingDown, isActive, isLocked, hasStarted, canShowOverlay;
    private DateTime lastPointerTime;
    private Point pointerStart, dragOrigin;
    private Point? dragPoint;
    private double dragStartX, dragStartY;
    private int dragCount;
    private Border? contentElement;
    private ShadowAdorner? adornerElement;

    // The sources and what they show.
    private LibVLC? libVlc;
    private MediaPlayer? player, previewPlayer;
    private ProbeResult? activeSdk, pendingSession;
    private PlaybackSession? deviceSource;
    private (int, int) cellPosition;
    private Uri? streamAddress;
    private string? recordingFile, statusMessage;
    private DateTime stateChangedAt;
    private int sessionAttempt, connectionRevision, deviceFrames;
    private CancellationTokenSource? loadCts, clockCts, pictureCts;
    private DateTime? pictureClockStarted;
    // sdkLiveActive: SDK live on the native surface; sdkPlaybackActive: SDK playback on it.
    private bool devicePlaybackActive, sdkLiveActive, sdkPlaybackActive, nativeLiveHealthy, devicePlaying, isAttached, hasShownVideo, isStopping;
    private long decodedFrames, deviceFrameIndex, playbackEpochSeconds;
    private DateTimeOffset playbackStartTime, playbackEndTime;
    private double playbackProgress;
    private DateTime clockSyncTime, lastSdkData;
    private bool clockPaused, isTalking, autoHighDefinition;
    private PlaybackQuality? pendingPlayback;

    // Talking back: the device's own talk through the worker, or ONVIF backchannel audio from the microphone.
    private TalkMode talkMode;
    private bool isTalkActive, holdEnabled, isLocked2, isAudioOpen, isAudioReady, isSpaceHeld;
    private global::CamDiscovery.BackchannelClient? talkClient;
    private Task? talkSession;
    private AudioCapture? audioPipeline;
    private Channel<short[]>? audioChannel;

    private Action<CameraTile>? onSelected, updatedHandlers, closeRequestedHandlers, dragRequestedHandlers, expandRequestedHandlers, retryHandlers;
    private Action? contextRequestedHandlers;
    private Action<string>? noticeHandlers, failureHandlers, statusChangedHandlers;
    private Action<PlaybackStatus>? progressHandlers;

    internal event Action<CameraTile>? Selected { add => onSelected += value; remove => onSelected -= value; }
    internal event Action<CameraTile>? Updated { add => updatedHandlers += value; remove => updatedHandlers -= value; }
    internal event Action<CameraTile>? CloseRequested { add => closeRequestedHandlers += value; remove => closeRequestedHandlers -= value; }
    internal event Action? ContextRequested { add => contextRequestedHandlers += value; remove => contextRequestedHandlers -= value; }
    internal event Action<CameraTile>? DragRequested { add => dragRequestedHandlers += value; remove => dragRequestedHandlers -= value; }
    internal event Action<CameraTile>? ExpandRequested { add => expandRequestedHandlers += value; remove => expandRequestedHandlers -= value; }
    internal event Action<string>? Notice { add => noticeHandlers += value; remove => noticeHandlers -= value; }
    internal event Action<string>? Failure { add => failureHandlers += value; remove => failureHandlers -= value; }
    /// <summary>What the tile has to say about its device playback; empty when there is nothing.</summary>
    internal event Action<string>? PlaybackHealthNotice { add => statusChangedHandlers += value; remove => statusChangedHandlers -= value; }
    internal event Action<PlaybackStatus>? PlaybackProgress { add => progressHandlers += value; remove => progressHandlers -= value; }
    /// <summary>Raised when a device playback has shown no new picture for a while.</summary>
    internal event Action<CameraTile>? PlaybackRetryRequested { add => retryHandlers += value; remove => retryHandlers -= value; }

    /// <summary>
    /// Takes a playback command of the tile's buttons (name, value) so the window can apply it to
    /// every tile playing in step, this one included; without it the tile applies it itself.
    /// </summary>
    internal Func<CameraTile, string, double, Task>? PlaybackInteraction { get; set; }

    /// <summary>Asks whether a running recording may end for the named action.</summary>
    internal Func<CameraTile, string, bool>? ConfirmEndRecording { get; set; }

    internal static bool SuppressPointerOverlays { get; set; }

    internal CameraConfig? Config { get; private set; }
    internal CameraConfig? Camera => Config;
    internal TileState State { get; private set; }
    internal string DisplayName { get; private set; } = string.Empty;
    internal string ProfileToken { get; private set; } = string.Empty;
    /// <summary>The ONVIF control of the camera (PTZ, presets, events); null for the SDK transports.</summary>
    internal global::Core.ICameraControl? Control { get; private set; }
    internal CameraSession? Session { get; private set; }
    internal MediaPlayer? Player => player;
    internal bool IsPlaying => State == TileState.Playing;
    internal bool IsRecording => recordingFile != null;
    internal string? RecordingFile => recordingFile;
    internal bool Talking => talkMode != TalkMode.None && isTalkActive;
    internal bool IsDevicePlayback => devicePlaybackActive;
    internal bool IsPlayback => devicePlaybackActive;
    internal bool IsPlaybackPaused => clockPaused;
    internal bool IsHighDefinition { get; private set; }
    internal int SdkWorkerId => activeSdk?.WorkerId ?? 0;
    internal int ConnectionVersion => Volatile.Read(ref connectionRevision);
    internal DateTimeOffset PlaybackStart => playbackStartTime;
    internal DateTimeOffset PlaybackEnd => playbackEndTime;
    internal PlaybackQuality? LastPlayback => pendingPlayback;
    internal long LastConfirmedSeekTimeUnix { get; private set; }
    /// <summary>The name of what the tile records; empty while it records nothing.</summary>
    internal string Device => IsRecording ? DisplayName : string.Empty;
    /// <summary>The click-through popup with the AI rule marks over the tile.</summary>
    internal TileHoverPopup AiMarks => activeSessionHandle;

    internal bool HasVideo => sdkLiveActive ? nativeLiveHealthy
        : devicePlaybackActive && deviceSource == null ? devicePlaying
        : State == TileState.Playing && player is { VoutCount: > 0 };

    private long DisplayedFrames
    {
        get
        {
            if (sdkLiveActive || (devicePlaybackActive && deviceSource == null))
                return decodedFrames;
            using Media? media = player?.Media;
            return media?.Statistics.DisplayedPictures ?? 0;
        }
    }

    /// <summary>The recorded time on screen during device playback.</summary>
    internal DateTimeOffset PlaybackClock => deviceSource is { } session ? session.Clock
        : playbackEpochSeconds > 0 ? DateTimeOffset.FromUnixTimeSeconds(playbackEpochSeconds) + (clockPaused ? TimeSpan.Zero : DateTime.UtcNow - clockSyncTime)
        : playbackStartTime + (playbackEndTime - playbackStartTime) * playbackProgress;

    /// <summary>The video surfaces round their bottom corners inside the tile's border.</summary>
    private double PictureCornerRadius => Math.Max(0d, CornerRadius.BottomLeft - BorderThickness.Bottom);

    private Grid seq => videoArea;

    /// <summary>Shows a camera's live picture: RTSP and ONVIF through LibVLC, the vendor SDKs through the camera's worker.</summary>
    internal async Task OpenMediaAsync(CameraConfig camera, string? profileToken, string? displayName)
    {
        int revision = Interlocked.Increment(ref connectionRevision);
        loadCts?.Cancel();
        using var load = CancellationTokenSource.CreateLinkedTokenSource(stopSource.Token);
        loadCts = load;
        try
        {
            await captureLock.WaitAsync(load.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        try
        {
            if (revision != Volatile.Read(ref connectionRevision))
                return;
            await ResetToOfflineAsync(false);
            if (Control != null && Config?.Id != camera.Id)
            {
                Control.Dispose();
                Control = null;
                Session = null;
            }
            Config = camera;
            ProfileToken = profileToken ?? camera.ProfileToken;
            DisplayName = displayName ?? FormatCameraName(camera, ProfileToken);
            canShowOverlay = true;
            sdButton.Visibility = contextButton.Visibility = Visibility.Visible;
            hasShownVideo = false;
            sessionAttempt = 0;
            ApplyState(TileState.Connecting);
            // Opens on one device share its limiter, which widens after quick opens and narrows
            // after slow or failed ones; at most UserSettings.OpenCap tiles open their stream at once.
            KeyedLimiter.Permit permit = await KeyedLimiter.For(camera.Host).AcquireAsync(load.Token);
            TimeSpan? opened = null;
            try
            {
                await openLimiter.WaitAsync(load.Token);
                try
                {
                    long started = System.Diagnostics.Stopwatch.GetTimestamp();
                    if (camera.Transport == CameraTransport.Onvif)
                    {
                        streamAddress = await ResolveLiveUriAsync(camera, load.Token);
                        await PlayStreamAsync();
                        // The open lasts until the first picture shows; at the picture deadline the
                        // picture loader ends this wait and marks the tile Failed itself.
                        StartPictureCapture(revision);
                        CancellationTokenSource picture = pictureCts = CancellationTokenSource.CreateLinkedTokenSource(load.Token);
                        try
                        {
                            await TryStartStreamAsync(picture.Token);
                        }
                        catch (OperationCanceledException) when (!load.IsCancellationRequested)
                        {
                        }
                        finally
                        {
                            ReleaseCts(picture);
                        }
                    }
                    else
                    {
                        await StartSdkLiveAsync(camera, revision, load.Token);
                    }
                    opened = System.Diagnostics.Stopwatch.GetElapsedTime(started);
                }
                finally
                {
                    openLimiter.Release();
                }
            }
            finally
            {
                // An open that was called off tells nothing about the device.
                permit.Release(opened, !load.IsCancellationRequested);
            }
            if (camera.Transport != CameraTransport.Onvif)
                new DispatchClosure { tile = this, index = revision }.DispatchUpdate();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // A newer open or a disconnect took over: its state stands.
            if (revision == Volatile.Read(ref connectionRevision))
            {
                ApplyState(TileState.Failed, MainWindow.DescribeException(ex));
                LogError(ex);
                // A camera's worker that no longer answers is let go, so the next open starts a new one.
                if (camera.Transport != CameraTransport.Onvif)
                    _ = WorkerSession.ReleaseSessionAsync(camera, CancellationToken.None);
            }
        }
        finally
        {
            captureLock.Release();
            if (loadCts == load)
                loadCts = null;
        }
        updatedHandlers?.Invoke(this);
    }

    /// <summary>The profile's stream address from the camera's ONVIF service, else the camera's RTSP address.</summary>
    private async Task<Uri> ResolveLiveUriAsync(CameraConfig camera, CancellationToken token)
    {
        if (camera.DeviceUrl.Length > 0 && ProfileToken.Length > 0)
        {
            Control ??= new Onvif.MediaClient(camera);
            Session = ToSession(Control.Session ?? await Control.OpenSessionAsync(token));
            return await Control.GetStreamUriAsync(ProfileToken, token);
        }
        return Uri.TryCreate(Display.CameraUrls.WithResolvedUrls(camera).RtspUrl, UriKind.Absolute, out Uri? address)
            ? address
            : throw new InvalidOperationException(StringTable.NoStreamMessage());
    }

    internal static CameraSession ToSession(global::CamDiscovery.DeviceProfileSet set) => new(
        new DeviceInformation(set.Device.Manufacturer, set.Device.Model, set.Device.Firmware ?? string.Empty, set.Device.Serial, set.Device.Kind),
        new CameraCapabilities(set.Capabilities.Media, set.Capabilities.Media2, set.Capabilities.Ptz, set.Capabilities.Events, set.Capabilities.Imaging),
        set.Profiles.Select(profile => new MediaProfile(profile.Token, profile.Name, profile.Encoding ?? string.Empty, profile.Width, profile.Height, profile.HasPtz, profile.Source, profile.Channel)).ToArray());

    /// <summary>Live through the camera's worker, drawn into the native surface.</summary>
    private async Task StartSdkLiveAsync(CameraConfig camera, int revision, CancellationToken token)
    {
        var sdk = new ProbeResult(camera);
        activeSdk = sdk;
        sdkLiveActive = true;
        ShowNativeSurface();
        await WaitForSurfaceAsync(token);
        PlaybackStatus ready = await sdk.ConnectAsync(token);
        (int width, int height) = nativeSurface.GetContentSize();
        await sdk.StartLiveAsync(ResolveSdkChannel(camera, ProfileToken.Length > 0 ? ProfileToken : null), !IsHighDefinition, nativeSurface.SurfaceHandle, width, height, token);
        isAttached = true;
        PlaybackStatus status = await ConnectSdkStreamAsync(sdk, token, ready.LiveDecodedFrames);
        if (revision != Volatile.Read(ref connectionRevision) || !ReferenceEquals(sdk, activeSdk))
            return;
        nativeLiveHealthy = true;
        // A worker that closes fails the tile while this open is still the tile's.
        _ = sdk.Closed.ContinueWith(closed => { if (revision == Volatile.Read(ref connectionRevision)) _ = new FailureHandler { Tile = this, Token = stopSource.Token }.HandleFailure(closed.Result); },
            CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.FromCurrentSynchronizationContext());
        decodedFrames = status.LiveDecodedFrames;
        nativeSurface.ShowChild(true, false);
        OnPlayerPlaying();
        ApplyState(TileState.Playing);
        Session = await sdk.GetDetailsAsync(token);
        RunSdkOperation(App.Cameras.UserSettings.Current.ShowSmartOverlay);
        await ApplySdkMuteAsync();
    }

    /// <summary>Plays a recorded range: through LibVLC where the recorder serves RTSP playback, else through the camera's worker.</summary>
    internal async Task StartPlaybackAsync(CameraConfig camera, int channel, DateTimeOffset start, DateTimeOffset end, Func<CancellationToken, Task>? postLoad, string displayName)
    {
        int revision = Interlocked.Increment(ref connectionRevision);
        pendingPlayback = new PlaybackQuality(camera, channel, start, end, start);
        if (camera.Transport is CameraTransport.DahuaSdk or CameraTransport.HikSdk or CameraTransport.Onvif)
            await StartPlaybackCoreAsync(camera, channel, start, end, postLoad, revision, displayName);
        else
            await StartSdkPlaybackAsync(camera, channel, start, end, postLoad, revision, displayName);
    }

    private async Task StartSdkPlaybackAsync(CameraConfig config, int channel, DateTimeOffset start, DateTimeOffset end, Func<CancellationToken, Task>? postLoad, int revision, string displayName)
    {
        await captureLock.WaitAsync(stopSource.Token);
        try
        {
            if (revision != Volatile.Read(ref connectionRevision))
                return;
            await ResetToOfflineAsync(false);
            Config = config;
            DisplayName = displayName;
            ProfileToken = StringTable.PlaybackProfileToken();
            canShowOverlay = true;
            sdButton.Visibility = contextButton.Visibility = Visibility.Collapsed;
            devicePlaybackActive = sdkPlaybackActive = true;
            clockPaused = devicePlaying = false;
            playButton.Content = StringTable.PlayButtonContent();
            playbackStartTime = start;
            playbackEndTime = end;
            playbackProgress = 0d;
            playbackEpochSeconds = decodedFrames = 0L;
            ApplyState(TileState.Connecting);
            ProbeResult sdk = activeSdk = new ProbeResult(config);
            ShowNativeSurface();
            bottomPanel.Visibility = Visibility.Visible;
            await WaitForSurfaceAsync(stopSource.Token);
            (int width, int height) = nativeSurface.GetContentSize();
            await sdk.StartPlaybackAsync(channel, start, end, nativeSurface.SurfaceHandle, width, height, stopSource.Token);
            if (postLoad != null)
                await postLoad(stopSource.Token);
            nativeSurface.ShowChild(true, false);
            OnPlayerPlaying();
            lastSdkData = clockSyncTime = DateTime.UtcNow;
            delayTimer.Interval = TimeSpan.FromMilliseconds(500);
            delayTimer.Start();
            ApplyState(TileState.Playing);
            updatedHandlers?.Invoke(this);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            await ResetToOfflineAsync(false);
            ApplyState(TileState.Failed, StringTable.PlaybackFailedReason());
            updatedHandlers?.Invoke(this);
            throw;
        }
        finally
        {
            captureLock.Release();
        }
    }

    private void ShowNativeSurface()
    {
        videoView.Visibility = Visibility.Collapsed;
        nativeSurface.Visibility = Visibility.Visible;
        emptyHintLabel.Visibility = Visibility.Collapsed;
        // The worker's window keeps its first size until its picture runs (OnPlayerPlaying).
        nativeSurface.BeginHoldingChildSize();
    }

    private async Task WaitForSurfaceAsync(CancellationToken token)
    {
        // The surface's window exists once WPF has laid it out: 40 checks 50 ms apart.
        for (int attempt = 0; attempt < 40 && nativeSurface.SurfaceHandle == IntPtr.Zero; attempt++)
            await Task.Delay(50, token);
        if (nativeSurface.SurfaceHandle == IntPtr.Zero)
            throw new InvalidOperationException(StringTable.StringAt5400());
    }

    /// <summary>Opens again what the tile shows: the live stream, or the recorded range from its start.</summary>
    internal Task RunPlaybackAsync()
    {
        if (devicePlaybackActive && pendingPlayback is { } last)
            return StartPlaybackAsync(last.Config, last.Channel, last.Start, last.End, null, DisplayName);
        return Config is { } camera ? OpenMediaAsync(camera, ProfileToken, DisplayName) : Task.CompletedTask;
    }

    internal Task RefreshStreamAsync() => RunPlaybackAsync();

    /// <summary>Opens the live picture again in high or standard definition.</summary>
    internal Task RestartAsync(bool highDefinition)
    {
        IsHighDefinition = highDefinition;
        if (Config is not { } camera || devicePlaybackActive)
            return Task.CompletedTask;
        string token = ProfileToken;
        // An ONVIF camera changes quality by profile: its largest picture for high definition, its
        // smallest otherwise. The SDK transports take the main or sub stream (StartSdkLiveAsync).
        if (camera.Transport == CameraTransport.Onvif && Session is { Profiles.Count: > 1 } session)
        {
            Func<MediaProfile, long> pixels = FrameCountSelectors.FrameCountSelector ??= profile => (long)profile.Width * profile.Height;
            token = (highDefinition ? session.Profiles.MaxBy(pixels) : session.Profiles.MinBy(pixels))!.Token;
        }
        return OpenMediaAsync(camera, token, DisplayName);
    }

    /// <summary>Stops what the tile shows and forgets the camera: the tile is empty again.</summary>
    internal async Task ClearAsync()
    {
        Interlocked.Increment(ref connectionRevision);
        loadCts?.Cancel();
        CancelPendingWork();
        await captureLock.WaitAsync();
        try
        {
            await ResetToOfflineAsync(false);
            Control?.Dispose();
            Control = null;
            Session = null;
            Config = null;
            DisplayName = ProfileToken = string.Empty;
            pendingPlayback = null;
            infoText.Text = StringTable.InfoPlaceholderText();
            ApplyState(TileState.Empty);
            updatedHandlers?.Invoke(this);
        }
        finally
        {
            captureLock.Release();
        }
    }

    /// <summary>The playback state: the worker's for SDK playback, the tile's own clock for LibVLC playback.</summary>
    internal async Task<PlaybackStatus> GetFrameAsync(CancellationToken token)
    {
        if (deviceSource != null)
            return ClockStatus();
        return await (activeSdk ?? throw new InvalidOperationException(StringTable.NoActiveSourceError())).QueryAsync(StringTable.ResolveUrl(), token);
    }

    private PlaybackStatus ClockStatus() => new(string.Empty, true, PlaybackActive: devicePlaybackActive,
        PlaybackTimeUnix: PlaybackClock.ToUnixTimeSeconds(), PlaybackPosition: playbackProgress, PlaybackPaused: clockPaused,
        PlaybackSpeed: deviceSource?.Speed ?? 1d);

    /// <summary>Shows or hides the device's smart overlay in the SDK picture.</summary>
    internal async void RunSdkOperation(bool showOverlay)
    {
        ProbeResult? sdk = activeSdk;
        if (sdk == null || isShuttingDown)
            return;
        try
        {
            await sdk.SetOverlayAsync(showOverlay, stopSource.Token);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or OperationCanceledException or NotSupportedException)
        {
            if (!isShuttingDown)
                LogError(ex);
        }
    }

    internal void CloseContextMenuIfOpen()
    {
        if (ContextMenu is { IsOpen: true } menu)
            menu.IsOpen = false;
    }

    private bool CanEndRecording(string action) => !IsRecording || (ConfirmEndRecording?.Invoke(this, action) ?? true);

    private void EnsureConnected()
    {
        if (deviceSource == null && activeSdk == null)
            throw new InvalidOperationException(StringTable.NoActiveSourceError());
    }

    private Task RunInteraction(string name, double value, Func<Task> action)
        => PlaybackInteraction is { } interaction ? interaction(this, name, value) : action();

    private Task TogglePlaybackAsync() => RunInteraction(StringTable.ajr(), clockPaused ? 0d : 1d, TogglePauseAsync);

    private async Task SeekClipAsync(PlaybackSession session, DateTimeOffset time)
    {
        await session.OpenAndPlayAsync(GetOrCreateMainPlayer(), time, session.Speed, stopSource.Token);
        lastSdkData = DateTime.UtcNow;
    }

    private async Task SetClipPositionAsync(PlaybackSession session, double speed)
    {
        await session.OpenAndPlayAsync(GetOrCreateMainPlayer(), PlaybackClock, speed, stopSource.Token);
        lastSdkData = DateTime.UtcNow;
    }

    private async Task ReleaseAsync()
    {
        PlaybackSession? previous = deviceSource;
        deviceSource = null;
        if (previous != null)
            await previous.DisposeAsync();
    }

    private static void ApplyCacheOptions(Media media, int attempt)
    {
        // Each reconnect of the same stream buffers longer: 300 ms, then 600 ms, ...
        media.AddOption($":network-caching={300 * (attempt + 1)}");
    }

    private static void ApplyPlaybackOptions(Media media, int attempt)
    {
        ApplyCacheOptions(media, attempt);
        media.AddOption(":rtsp-tcp");
    }

    /// <summary>Ends the wait for the first picture; a picture that came (or a failure) is audited with its delay.</summary>
    private void StopStream(TimeSpan? firstPicture, bool audit)
    {
        if (audit && PictureClockStarted != null)
            CaltaRio.App.App.Audit.Record(StringTable.aZI(), firstPicture != null ? StringTable.aZi() : StringTable.StringAt299(), Config?.Id, null, null, (long?)firstPicture?.TotalMilliseconds);
        PictureClockStarted = null;
    }

    private void ShowOfflinePlaceholder()
    {
        RestoreHostVisibility();
        nativeSurface.ShowChild(false, true);
        emptyHintLabel.Visibility = Visibility.Visible;
    }

    private void LoadPictureAsync(int expectedVersion) => _ = new PictureLoader { tile = this, expectedVersion = expectedVersion }.LoadPictureAsync();

    /// <summary>Restarts the recording after its player failed, into a new file.</summary>
    private async void ReconnectAsync()
    {
        if (recordingFile == null)
            return;
        try
        {
            await captureLock.WaitAsync(stopSource.Token);
            try
            {
                await StopRecordingAsync();
                await StartRecordingAsync();
            }
            finally
            {
                captureLock.Release();
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            LogError(ex);
        }
    }

    /// <summary>The native surface comes back when the window is active again, at its current size.</summary>
    private async Task ShowAsync()
    {
        if (!IsVisible || nativeSurface.Visibility != Visibility.Visible)
            return;
        nativeSurface.ShowChild(true, false);
        // Forgetting the last size sends the size to the worker even when it did not change.
        pendingSession = null;
        await UpdateSurfaceSizeAsync();
    }

    private Button AddControlButton(Panel panel, string text, Func<Task> action, string? resourceKey, bool skipBusy)
    {
        Button button = CreateToolbarButton(text);
        button.Margin = new Thickness(2, 0, 0, 0);
        var handler = new ActionButtonHandler { tile = this, button = button, skipBusy = skipBusy, asyncAction = action, resourceKey = resourceKey! };
        button.Click += handler.OnClick;
        if (resourceKey != null)
        {
            button.Loaded += handler.OnLoaded;
            button.Unloaded += handler.OnUnloaded;
        }
        panel.Children.Add(button);
        return button;
    }

    private void HookMouseInput(UIElement element)
    {
        var drag = new DragController { Owner = this, Surface = element };
        element.PreviewMouseLeftButtonDown += drag.BeginDrag;
        element.PreviewMouseMove += drag.UpdateDrag;
        element.PreviewMouseLeftButtonUp += drag.EndDrag;
        element.LostMouseCapture += drag.CancelDrag;
    }

    private void HookSurface(ViewportSurface surface)
    {
        var forwarder = new PointerForwarder { Surface = surface, Owner = this };
        surface.Wheel += forwarder.ForwardPointerAt;
        surface.Panned += forwarder.ForwardPointerDelta;
    }

    private void WireOverlayEvents(HwndVideoView view, Func<bool> canApply)
    {
        var binder = new ActionBinder { canApply = canApply, tileOwner = this };
        view.Clicked += binder.ApplyFirst;
        view.DoubleClicked += binder.ActivateAllowed;
        view.ContextRequested += binder.ApplySecond;
        view.PointerActivity += binder.ApplyThird;
    }

    private void OnSnapshotRequested(object? sender, EventArgs e)
    {
        var updater = new PlayingStateUpdater { expectedPlayer = sender!, tile = this };
        DispatchWhenVisible(() =>
        {
            // A stream that plays again starts its reconnect count afresh.
            if (sender == player)
                sessionAttempt = 0;
            updater.UpdatePlayingState();
            ApplyCropGeometry();
        });
    }

    private void OnSnapshotTaken(object? sender, MediaPlayerSnapshotTakenEventArgs e)
        => DispatchWhenVisible(new SnapshotSaver { expectedPlayer = sender!, snapshotArgs = e, tile = this }.SaveSnapshot);

    private void OnStreamEnded(object? sender, EventArgs e)
        => DispatchWhenVisible(new EndedStateUpdater { expectedPlayer = sender!, tile = this }.UpdateEndedState);

    private Task HandleStreamErrorAsync()
    {
        var updater = new FailureStateUpdater { expectedPlayer = player!, tile = this };
        if (isShuttingDown || Dispatcher.HasShutdownStarted)
            return Task.CompletedTask;
        return Dispatcher.InvokeAsync(updater.UpdateFailedState).Task;
    }

    /// <summary>Reconnects a failed or ended LibVLC stream after 2, 5, 10 and 20 s, while the stream is still the tile's.</summary>
    private async Task RunWithRetryAsync(string reason, Func<bool> isCurrent)
    {
        int attempt = sessionAttempt++;
        if (attempt >= reconnectDelays.Length)
        {
            ApplyState(TileState.Failed, StringTable.aZl());
            LogEvent(reason, StringTable.aZM());
            return;
        }
        ApplyState(TileState.Reconnecting);
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(reconnectDelays[attempt]), stopSource.Token);
            if (!isCurrent() || isShuttingDown)
                return;
            await PlayStreamAsync();
            StartPictureCapture(Volatile.Read(ref connectionRevision));
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            LogError(ex);
        }
    }

    private async void OnTalkClickAsync(object sender, RoutedEventArgs e)
    {
        onSelected?.Invoke(this);
        try
        {
            await RunPlaybackAsync();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            LogError(ex);
        }
    }

    private async void OnTimerElapsedAsync(object? sender, EventArgs e) => await UpdateSurfaceSizeAsync();

    /// <summary>
    /// Follows a device playback every 500 ms: its clock and progress, and a playback that has
    /// shown no new picture for 10 s while not paused.
    /// </summary>
    private async void OnMenuClosingAsync(object? sender, EventArgs e)
    {
        delayTimer.Stop();
        if (!devicePlaybackActive || isShuttingDown)
            return;
        ProbeResult? sdk = activeSdk;
        try
        {
            PlaybackStatus status;
            if (deviceSource != null)
            {
                status = ClockStatus();
                devicePlaying = player?.IsPlaying == true;
                if (devicePlaying)
                    lastSdkData = DateTime.UtcNow;
            }
            else if (sdk != null)
            {
                status = await sdk.QueryAsync(StringTable.ResolveUrl(), stopSource.Token);
                if (!ReferenceEquals(sdk, activeSdk))
                    return;
                if (status.PlaybackTimeUnix > 0)
                {
                    playbackEpochSeconds = status.PlaybackTimeUnix;
                    clockSyncTime = DateTime.UtcNow;
                }
                clockPaused = status.PlaybackPaused;
                if (status.DecodedFrames != decodedFrames)
                {
                    decodedFrames = status.DecodedFrames;
                    devicePlaying = true;
                    lastSdkData = DateTime.UtcNow;
                }
            }
            else
            {
                return;
            }
            playbackProgress = playbackEndTime > playbackStartTime
                ? Math.Clamp((PlaybackClock - playbackStartTime) / (playbackEndTime - playbackStartTime), 0d, 1d)
                : 0d;
            progressHandlers?.Invoke(status);
            if (!clockPaused && DateTime.UtcNow - lastSdkData > TimeSpan.FromSeconds(10))
            {
                lastSdkData = DateTime.UtcNow;
                devicePlaying = false;
                // The recorder is asked what it holds around the clock, to tell a gap from a fault.
                if (sdk != null)
                    statusChangedHandlers?.Invoke(await ResolveStreamUrlAsync(sdk));
                retryHandlers?.Invoke(this);
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or OperationCanceledException)
        {
        }
        finally
        {
            if (devicePlaybackActive && !isShuttingDown)
            {
                delayTimer.Interval = TimeSpan.FromMilliseconds(500);
                delayTimer.Start();
            }
        }
    }

    private void InitializeTalkControls()
    {
        holdTimer.Tick += OnHoldTimerTick;
        releaseTimer.Tick += OnReleaseTimerTick;
        talkButton.PreviewMouseLeftButtonDown += OnTalkPressed;
        talkButton.PreviewMouseLeftButtonUp += OnTalkReleased;
        talkButton.MouseLeave += OnTalkLeave;
        RefreshTalkUi();
    }

    private void OnReleaseTimerTick(object? sender, EventArgs e) => EndTalkHold();

    /// <summary>A click on the talk button (not a hold) starts or ends hands-free talk.</summary>
    private Task MonitorTalkStateAsync()
    {
        if (isAudioReady)
        {
            // The press was a hold: its release already ended it.
            isAudioReady = false;
            return Task.CompletedTask;
        }
        return SetTalkAsync(talkMode == TalkMode.None, true);
    }

    /// <summary>
    /// Starts talking hands-free or while the button is held (walkie), or ends it. A released
    /// walkie stays ready for the next hold until the release timer ends it.
    /// </summary>
    private async Task SetTalkAsync(bool enable, bool handsFree)
    {
        await toggleLock.WaitAsync();
        try
        {
            if (!enable)
            {
                if (handsFree || talkMode == TalkMode.HandsFree)
                {
                    await ReconnectAsync2();
                    return;
                }
                await ToggleTalkAsync(false);
                holdEnabled = false;
                releaseTimer.Start();
                return;
            }
            if (Config == null || isTalkActive)
                return;
            releaseTimer.Stop();
            // Without the SDK the microphone goes to the camera over the ONVIF backchannel of its stream.
            if (activeSdk == null && talkClient == null)
            {
                var client = new global::CamDiscovery.BackchannelClient(streamAddress ?? throw new InvalidOperationException(StringTable.NoStreamMessage()), Config.Username, Config.Password);
                await client.StartAsync(stopSource.Token);
                talkClient = client;
                audioChannel = Channel.CreateBounded<short[]>(new BoundedChannelOptions(50) { FullMode = BoundedChannelFullMode.DropOldest });
                talkSession = new FrameReader { Frames = audioChannel, Token = stopSource.Token, Owner = this }.ReadFramesAsync();
            }
            talkMode = handsFree ? TalkMode.HandsFree : TalkMode.Walkie;
            holdEnabled = !handsFree;
            isLocked2 = handsFree;
            await ToggleTalkAsync(true);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            LogError(ex);
        }
        finally
        {
            toggleLock.Release();
        }
    }

    /// <summary>Ends talking and closes what it used (the caller holds toggleLock).</summary>
    private async Task ReconnectAsync2()
    {
        releaseTimer.Stop();
        if (isTalkActive)
            await ToggleTalkAsync(false);
        talkMode = TalkMode.None;
        holdEnabled = isLocked2 = false;
        audioChannel?.Writer.TryComplete();
        audioChannel = null;
        Task? sending = talkSession;
        talkSession = null;
        if (sending != null)
            await sending;
        global::CamDiscovery.BackchannelClient? client = talkClient;
        talkClient = null;
        if (client != null)
            await client.DisposeAsync();
        RefreshTalkUi();
    }
}
