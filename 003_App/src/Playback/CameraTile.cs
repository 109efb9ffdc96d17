/*
 * Builds a bordered camera tile with a header strip (title, state text, badges, retry button)
 * above a video area that holds two video surfaces, an empty-area hint and two popups with control
 * buttons. The constructor builds the whole visual tree, hooks events to the tile's handlers, and
 * ends with ApplyState(TileState.Empty) so every label starts from one known state. ApplyState
 * records State, resets zoom or calls StopStream depending on the state, and picks the dot brush
 * and subtitle text. It then refreshes the title and recording badge through UpdateRecordingState
 * and the empty-area hint through UpdatePreviewText. LogEvent and LogError write to the audit log
 * and pass a message, prefixed with the camera name by Qualify, to failureHandlers.
 */
namespace Playback
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Data;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Shapes;
    using System.Windows.Threading;
    using App.Licensing;
    using CaltaRio.App;
    using Localization;
    using Support;
    using CameraConfig = global::CaltaRio.Core.CameraConfig;
    using MediaBrushes = System.Windows.Media.Brushes;
    using MediaColor = System.Windows.Media.Color;
    using MediaSize = System.Windows.Size;

    /// <summary>
    /// Camera-view tile: a Border with a drag-handle header strip plus the video area.
    /// Tracks its own state and shows it as text in the header.
    /// </summary>
    public sealed partial class CameraTile : Border
    {
        /// <summary>
        /// Field initializers run before this body, so headerPanel, connectingSpinner,
        /// tourNoteBlock and the three timers already exist when they are used below. The
        /// ApplyState call is last because it reads recordDot, subtitleLabel, retryButton,
        /// videoArea and emptyHintLabel, which are only assigned further down.
        /// </summary>
        public CameraTile(int index)
        {
            Margin = new Thickness(3);
            CornerRadius = CornerRadiusThemes.FindCornerRadius(StringTable.TileCornerKey());
            BorderThickness = new Thickness(2);
            BorderBrush = new SolidColorBrush(MediaColor.FromRgb(41, 59, 85));
            Background = new SolidColorBrush(MediaColor.FromRgb(10, 17, 30));
            // tileIndex is zero-based. UpdateRecordingState adds one to it when it builds the
            // title for a tile with no camera.
            tileIndex = index;

            // Layout: 22px header strip + video area.
            var root = new Grid();
            // The first row is a fixed 22-pixel header. The second row takes the star default and
            // gets all remaining height for videoArea.
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(22) });
            root.RowDefinitions.Add(new RowDefinition());
            Child = root;
            // A second Unloaded handler, OnUnloaded, is added further down. WPF runs both, in the
            // order they were subscribed.
            Unloaded += HandleRefreshClick;

            recordDot = new Ellipse { Width = 8, Height = 8, Margin = new Thickness(7, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
            titleLabel = new TextBlock { FontSize = 11, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
            subtitleLabel = new TextBlock { FontSize = 10, Margin = new Thickness(6, 0, 4, 0), TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };

            // The badge text starts with a fixed label. UpdateRecordingState replaces it with an
            // elapsed-time string while recording is on.
            recordingLabel = new TextBlock { FontSize = 10, FontWeight = FontWeights.Bold, Text = StringTable.RecordingLabelText(), VerticalAlignment = VerticalAlignment.Center };
            recordingLabel.SetResourceReference(TextBlock.ForegroundProperty, StringTable.TabBarTextBrushKey());
            var recordGlyph = new GlyphIcon { Key = StringTable.RecordGlyphKey(), Size = 10, Margin = new Thickness(0, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center };
            recordGlyph.SetResourceReference(GlyphIcon.ForegroundProperty, StringTable.TabBarTextBrushKey());
            var recordingContent = new StackPanel { Orientation = Orientation.Horizontal, Children = { recordGlyph, recordingLabel } };
            // The record badge starts collapsed. Only UpdateRecordingState shows it, and only
            // while IsRecording is true.
            recordBadge = new Border
            {
                Child = recordingContent,
                CornerRadius = CornerRadiusThemes.FindCornerRadius(StringTable.PillCornerKey()),
                Padding = new Thickness(5, 0, 5, 0),
                Margin = new Thickness(3, 3, 5, 3),
                Visibility = Visibility.Collapsed,
                ToolTip = StringTable.RecordingTooltip()
            };
            recordBadge.SetResourceReference(Border.BackgroundProperty, StringTable.RedBadgeBrushKey());
            TextOnRed.SetIsOn(recordBadge, true);
            errorLabel = new TextBlock { FontSize = 10, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center };
            errorLabel.SetResourceReference(TextBlock.ForegroundProperty, StringTable.TabBarTextBrushKey());
            var errorGlyph = new GlyphIcon { Key = StringTable.ErrorGlyphKey(), Size = 10, Margin = new Thickness(0, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center };
            errorGlyph.SetResourceReference(GlyphIcon.ForegroundProperty, StringTable.TabBarTextBrushKey());
            var errorContent = new StackPanel { Orientation = Orientation.Horizontal, Children = { errorGlyph, errorLabel } };
            // The error badge gets the same red pill styling as the record badge. It starts
            // collapsed and gets no tooltip here.
            errorBadge = new Border
            {
                Child = errorContent,
                CornerRadius = CornerRadiusThemes.FindCornerRadius(StringTable.PillCornerKey()),
                Padding = new Thickness(5, 0, 5, 0),
                Margin = new Thickness(3, 3, 0, 3),
                Visibility = Visibility.Collapsed
            };
            errorBadge.SetResourceReference(Border.BackgroundProperty, StringTable.RedBadgeBrushKey());
            TextOnRed.SetIsOn(errorBadge, true);
            tourNoteBlock.SetResourceReference(TextBlock.ForegroundProperty, StringTable.LightTextBrushKey());
            // The retry button stays collapsed until ApplyState finds a failed, stopped or ended
            // state on a tile that has a Config and no device playback active.
            retryButton = CreateToolbarButton(StringTable.RetryButtonText());
            retryButton.Visibility = Visibility.Collapsed;
            retryButton.Margin = new Thickness(3, 1, 3, 1);
            retryButton.Height = 19;
            retryButton.MinHeight = 0;
            retryButton.Padding = new Thickness(6, 0, 6, 0);
            retryButton.Click += OnTalkClickAsync;

            // Insertion order sets the left-to-right order in the horizontal header panel: tour
            // note, subtitle, retry, error badge, then record badge.
            headerPanel.Children.Add(tourNoteBlock);
            headerPanel.Children.Add(subtitleLabel);
            headerPanel.Children.Add(retryButton);
            headerPanel.Children.Add(errorBadge);
            headerPanel.Children.Add(recordBadge);
            // DockPanel docks children in the order they are added. headerPanel is added first so
            // it takes the right edge, the dot and spinner take the left edge, and titleLabel,
            // added last without a dock, fills what remains because LastChildFill is true.
            var topBar = new DockPanel { LastChildFill = true };
            DockPanel.SetDock(headerPanel, Dock.Right);
            topBar.Children.Add(headerPanel);
            DockPanel.SetDock(recordDot, Dock.Left);
            topBar.Children.Add(recordDot);
            // The spinner and recordDot share the left slot. ApplyState makes exactly one of them
            // visible at a time.
            DockPanel.SetDock(connectingSpinner, Dock.Left);
            topBar.Children.Add(connectingSpinner);
            topBar.Children.Add(titleLabel);
            // The SizeAll cursor on the header marks it as the drag handle for the tile.
            var status = new Border
            {
                Child = topBar,
                CornerRadius = CornerRadiusThemes.FindCornerRadius(StringTable.HeaderCornerKey()),
                Cursor = Cursors.SizeAll,
            };
            status.SetResourceReference(Border.BackgroundProperty, StringTable.HeaderBackgroundBrushKey());
            root.Children.Add(status);
            // elapsedTimer ticks once per second. UpdateRecordingState starts and stops it, so it
            // runs only while recording is on.
            elapsedTimer.Tick += HandleCloseRequest;

            videoArea = new Grid();
            Grid.SetRow(videoArea, 1);
            root.Children.Add(videoArea);
            var videoHost = videoArea;

            // The hint starts fully transparent. UpdatePreviewText sets its Opacity to 1 only when
            // it has non-empty state text to show.
            emptyHintLabel = new TextBlock
            {
                Text = StringTable.EmptyHintText(),
                TextAlignment = TextAlignment.Center,
                FontSize = 13,
                Opacity = 0,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(8),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            emptyHintLabel.SetResourceReference(TextBlock.ForegroundProperty, StringTable.DimTextBrushKey());
            statusIcon = new GlyphIcon { Key = StringTable.StatusGlyphKey(), Size = 24, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false };
            statusIcon.SetResourceReference(GlyphIcon.ForegroundProperty, StringTable.DimTextBrushKey());
            // The icon's Visibility is bound to a property of emptyHintLabel whose path comes from
            // the string table, so the icon follows the label rather than being set directly.
            // UpdatePreviewText separately sets the opacities of the icon and the label so they
            // are opposite.
            statusIcon.SetBinding(UIElement.VisibilityProperty, new Binding(StringTable.VisibilityBindingPath()) { Source = emptyHintLabel });
            // videoHost is the same Grid as videoArea. Two SizeChanged handlers are attached to
            // it, and both run on every resize.
            videoHost.SizeChanged += OnSizeChanged;
            videoHost.Children.Add(emptyHintLabel);
            videoHost.Children.Add(statusIcon);

            // Both video surfaces start collapsed and share frameGrid, which centres them in the
            // video area. Both take the PictureCornerRadius bottom radius so they match the tile's
            // rounded bottom.
            videoView = new HwndVideoView { Visibility = Visibility.Collapsed, BottomRadius = PictureCornerRadius };
            videoView.PreviewMouseLeftButtonDown += OnSelectClick;
            videoView.MouseDoubleClick += OnDetailsRequested;
            // The predicate passed here always returns true, so the overlay wiring for this view
            // is never conditionally switched off.
            WireOverlayEvents((HwndVideoView)videoView, () => true);
            HookMouseWheel(this);
            HookMouseInput(this);
            activeSessionHandle = new global::App.Charting.TileHoverPopup(this);
            frameGrid = new LayoutGrid { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            videoHost.SizeChanged += OnHostSizeChanged;

            // The native surface raises its own clicked, double-clicked, context, pointer, drag
            // and pixel-size events. These are routed to the same selection, overlay and drag
            // handlers the tile uses elsewhere.
            nativeSurface = new ViewportSurface { Visibility = Visibility.Collapsed, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch, BottomRadius = PictureCornerRadius };
            nativeSurface.Clicked += RaiseSelected;
            nativeSurface.DoubleClicked += InvokeThrottledCallback;
            nativeSurface.ContextRequested += RaiseStop;
            nativeSurface.PointerActivity += ShowOverlay;
            nativeSurface.MouseEnter += OnPointerEnter;
            nativeSurface.MouseLeave += OnPointerLeave;
            nativeSurface.DragRequested += RaiseDragStarted;
            HookSurface(nativeSurface);
            nativeSurface.PixelSizeChanged += OnPanCompleted;
            frameGrid.Children.Add(videoView);
            frameGrid.Children.Add(nativeSurface);
            videoHost.Children.Add(frameGrid);

            // infoStack is the content of mainPopup. It stacks the info text above the compact and
            // bottom control rows, all right-aligned.
            var infoStack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right };
            infoText = new TextBlock
            {
                Text = StringTable.InfoPlaceholderText(),
                FontSize = 10,
                Margin = new Thickness(4, 0, 4, 1),
                TextTrimming = TextTrimming.CharacterEllipsis,
                HorizontalAlignment = HorizontalAlignment.Right,
                Cursor = Cursors.SizeAll
            };
            infoText.SetResourceReference(TextBlock.ForegroundProperty, StringTable.DimTextBrushKey());
            infoStack.Children.Add(infoText);

            // The compact row is visible from the start, while the bottom row below starts
            // collapsed. Each row is wrapped in its own Viewbox so its buttons scale with the
            // available space.
            compactControls = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            compactViewbox = WrapInViewbox(compactControls);
            infoStack.Children.Add(compactViewbox);
            sdButton = AddControlButton(compactControls, StringTable.StringAt207(), HideOverlayAsync, StringTable.OverlayButtonAccent(), true);
            contextButton = AddControlButton(compactControls, StringTable.StringAt209(), ShowOverlayAsync, StringTable.OverlayButtonAccent(), true);
            // Both rows have an audio button with the same handler and tooltip: expandButton2 here
            // and expandButton in the bottom row. Code that updates audio state must keep both in
            // step.
            expandButton2 = AddControlButton(compactControls, StringTable.AudioButtonText(), ToggleAudioAsync, StringTable.ToggleButtonAccent(), false);
            expandButton2.ToolTip = StringTable.AudioButtonTooltip();
            talkButton = AddControlButton(compactControls, StringTable.TalkButtonText(), MonitorTalkStateAsync, StringTable.ToggleButtonAccent(), false);
            InitializeTalkControls();
            fullscreenButton = AddControlButton(compactControls, StringTable.FullscreenButtonText(), ToggleRecordingAsync, StringTable.FullscreenButtonAccent(), false);
            AddControlButton(compactControls, StringTable.PlaybackButtonText(), RunPlaybackAsync, StringTable.PlaybackButtonAccent(), false);
            AddControlButton(compactControls, StringTable.StopButtonText(), StopAsync, null, true).ToolTip = StringTable.StopButtonTooltip();

            // The bottom row holds playback-style controls: play/pause, three speed requests, zoom
            // out and zoom in. Its stop button uses StopAndRaiseAsync instead of StopAsync.
            bottomPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            bottomViewbox = WrapInViewbox(bottomPanel);
            bottomViewbox.Visibility = Visibility.Collapsed;
            infoStack.Children.Add(bottomViewbox);
            expandButton = AddControlButton(bottomPanel, StringTable.AudioButtonText(), ToggleAudioAsync, StringTable.ToggleButtonAccent(), false);
            expandButton.ToolTip = StringTable.AudioButtonTooltip();
            AddControlButton(bottomPanel, StringTable.PlaybackButtonText(), RunPlaybackAsync, StringTable.PlaybackButtonAccent(), false);
            playButton = AddControlButton(bottomPanel, StringTable.PlayPauseButtonText(), TogglePlaybackAsync, null, false);
            AddControlButton(bottomPanel, StringTable.TalkMenuButtonText(), RequestSlowerAsync, null, false);
            AddControlButton(bottomPanel, StringTable.ChannelMenuButtonText(), RequestNormalSpeedAsync, null, false);
            AddControlButton(bottomPanel, StringTable.ProfileMenuButtonText(), RequestFasterAsync, null, false);
            AddControlButton(bottomPanel, StringTable.ZoomOutButtonText(), ZoomOutAsync, null, false);
            AddControlButton(bottomPanel, StringTable.ZoomInButtonText(), ZoomInAsync, null, false);
            AddControlButton(bottomPanel, StringTable.StopButtonText(), StopAndRaiseAsync, null, true).ToolTip = StringTable.StopButtonTooltip();

            // The transparent background matters because WPF hit-tests a transparent brush but not
            // a null background. Without it, the press and drag handlers would not fire on the
            // gaps between buttons.
            detailBorder = new Border
            {
                Child = infoStack,
                Padding = new Thickness(0),
                Cursor = Cursors.SizeAll,
                Background = MediaBrushes.Transparent,
            };
            detailBorder.PreviewMouseLeftButtonDown += OnPreviewPress;
            detailBorder.PreviewMouseMove += OnPreviewDrag;

            // Placement is relative to the tile, so popup offsets are measured from its top-left
            // corner. StaysOpen = true keeps WPF from closing the popup on an outside click, so
            // only the tile's own handlers close it.
            mainPopup = new Popup
            {
                Placement = PlacementMode.Relative,
                PlacementTarget = this,
                AllowsTransparency = true,
                StaysOpen = true,
                Child = detailBorder,
            };
            // The close button lives in its own popup rather than in the tile's visual tree. It
            // uses fixed red brushes instead of the themed badge resources.
            closeButton = new Button
            {
                Content = StringTable.CloseButtonText(),
                Width = 26,
                Height = 18,
                MinWidth = 0,
                MinHeight = 0,
                FontSize = 14,
                Margin = new Thickness(0),
                Padding = new Thickness(0, -2, 0, 0),
                VerticalContentAlignment = VerticalAlignment.Center,
                ToolTip = StringTable.CloseButtonTooltip(),
                Background = new SolidColorBrush(MediaColor.FromRgb(200, 16, 46)),
                Foreground = MediaBrushes.White,
                BorderBrush = new SolidColorBrush(MediaColor.FromRgb(244, 99, 120)),
            };
            closeButton.Click += OnCloseClick;

            contextPopup = new Popup
            {
                Placement = PlacementMode.Relative,
                PlacementTarget = this,
                AllowsTransparency = true,
                StaysOpen = true,
                Child = closeButton,
            };
            // The wheel hook is added to both popup children as well as the tile, because popup
            // content sits in a separate window and its wheel events do not bubble to the tile.
            HookMouseWheel(detailBorder);
            HookMouseWheel(closeButton);
            mainPopup.Opened += OnPopupOpened;
            contextPopup.Opened += OnMenuOpened;
            detailBorder.MouseLeave += OnPreviewMove;
            closeButton.MouseLeave += OnPreviewLeave;
            // Leave events from the tile and from both popup children are all handled, because the
            // pointer moving from the tile into a popup raises MouseLeave on the tile.
            MouseLeave += OnSurfaceLeave;

            Loaded += OnLoaded;
            IsVisibleChanged += OnVisibilityChanged;
            Unloaded += OnUnloaded;
            SizeChanged += OnPopupResize;
            infoText.PreviewMouseLeftButtonDown += OnInfoPressed;
            infoText.PreviewMouseMove += OnInfoDrag;
            PreviewMouseLeftButtonDown += OnTileMouseDown;
            MouseEnter += OnTileMouseMove;
            MouseMove += OnTalkMouseLeave;
            ContextMenuOpening += OnContextMenu;

            // delayTimer fires every 500 ms and animationTimer every 40 ms, which is about 25
            // ticks a second. This line only attaches their handlers and does not start either
            // timer.
            delayTimer.Tick += OnMenuClosingAsync;
            animationTimer.Tick += OnTimerElapsedAsync;

            ApplyState(TileState.Empty);
        }

        private readonly StackPanel headerPanel = new StackPanel { Orientation = Orientation.Horizontal };
        private readonly ConnectingSpinner connectingSpinner = new ConnectingSpinner { Width = 11, Height = 11, Margin = new Thickness(6, 0, 5, 0), VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
        private readonly DispatcherTimer elapsedTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        private string placeholderText = StringTable.StringAt2();
        /// <summary>
        /// Both semaphores are created with an initial and maximum count of 1, so each admits one
        /// holder at a time.
        /// </summary>
        private readonly SemaphoreSlim captureLock = new(1, 1);
        private readonly CancellationTokenSource stopSource = new();
        private readonly DispatcherTimer delayTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        private readonly DispatcherTimer animationTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(40) };
        /// <summary>
        /// The tile starts muted.
        /// </summary>
        private bool isMuted = true;
        private long unsetTicks = -4611686018427387904L;
        private string statusText = StringTable.StringAt2();
        /// <summary>
        /// zoomFactor starts at 1.0, no zoom. ApplyState calls ResetZoom when the tile returns to
        /// Empty.
        /// </summary>
        private double zoomFactor = 1.0;
        private readonly TextBlock tourNoteBlock = new TextBlock { FontSize = 10, FontWeight = FontWeights.SemiBold, Margin = new Thickness(6, 0, 2, 0), VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
        private readonly List<UIElement> childElements = [];
        private readonly SemaphoreSlim toggleLock = new(1, 1);
        private double opacityLevel = 1.0;

        /// <summary>
        /// detail, when not null, replaces the default subtitle text for every state except Empty,
        /// which always uses its fixed text.
        /// </summary>
        private void ApplyState(TileState value, string detail = null)
        {
            State = value;
            // The Empty state is the only case that resets zoom, so a tile cleared of its camera
            // does not keep the previous zoom level.
            if (value == TileState.Empty)
            {
                ResetZoom();
            }

            bool running = value is TileState.Connecting or TileState.Waiting or TileState.Reconnecting;
            // StopStream is called for every state except Connecting, Waiting and Reconnecting,
            // and that includes Playing. The warning flag is raised only for Playing and Failed.
            if (!running)
            {
                // The offset exists only for Playing with a recorded PictureClockStarted. For
                // example, a clock started 90 seconds ago gives an offset of 00:01:30, and every
                // other case passes null.
                TimeSpan? liveClockOffset = value == TileState.Playing && PictureClockStarted is DateTime started ? DateTime.UtcNow - started : null;
                bool clockWarning = value is TileState.Playing or TileState.Failed;
                StopStream(liveClockOffset, clockWarning);
            }
            // The tuple pairs a brush key for recordDot with the subtitle text. The discard arm
            // covers any TileState value not listed, using the unknown-state text.
            var (dot, text) = value switch
            {
                TileState.Empty => (StringTable.DimTextBrushKey(), StringTable.StringAt2()),
                TileState.Connecting => (StringTable.ConnectingBrushKey(), detail ?? StringTable.StringAt2()),
                TileState.Playing => (StringTable.LiveBrushKey(), detail ?? StringTable.StringAt2()),
                TileState.Waiting => (StringTable.ConnectingBrushKey(), detail ?? StringTable.StringAt2()),
                TileState.Reconnecting => (StringTable.ConnectingBrushKey(), detail ?? StringTable.ReconnectingText()),
                TileState.Failed => (StringTable.FailedBrushKey(), detail ?? StringTable.FailedText()),
                TileState.Stopped => (StringTable.DimTextBrushKey(), detail ?? StringTable.StoppedText()),
                _ => (StringTable.DimTextBrushKey(), detail ?? StringTable.UnknownStateText()),
            };
            recordDot.SetResourceReference(Shape.FillProperty, dot);
            bool spinnerVisible = value is TileState.Connecting or TileState.Waiting or TileState.Reconnecting;
            connectingSpinner.Visibility = spinnerVisible ? Visibility.Visible : Visibility.Collapsed;
            recordDot.Visibility = spinnerVisible ? Visibility.Collapsed : Visibility.Visible;
            subtitleLabel.Text = text;
            // The subtitle colour follows the state group. Failed uses the failed brush, the three
            // in-progress states use the connecting brush, and all others use the dim brush.
            subtitleLabel.SetResourceReference(TextBlock.ForegroundProperty, value == TileState.Failed ? StringTable.FailedBrushKey() : value is TileState.Connecting or TileState.Waiting or TileState.Reconnecting ? StringTable.ConnectingBrushKey() : StringTable.DimTextBrushKey());
            // A null tooltip suppresses an empty tooltip popup when the subtitle has no text.
            subtitleLabel.ToolTip = text.Length > 0 ? text : null;
            // Pattern `or` binds tighter than `&&`, so this reads as (Failed, Stopped or Ended)
            // and Config set and no device playback.
            retryButton.Visibility = value is TileState.Failed or TileState.Stopped or TileState.Ended && Config != null && !devicePlaybackActive ? Visibility.Visible : Visibility.Collapsed;

            UpdateRecordingState();
            // videoArea.RenderSize is the size from the last layout pass. Before the first layout
            // it is 0 by 0, which fails the size test in UpdatePreviewText.
            UpdatePreviewText(videoArea.RenderSize);
        }

        /// <summary>
        /// The setter reads value.Length, so it needs a non-null string. Any non-empty note makes
        /// the block visible, and assigning an empty string hides it.
        /// </summary>
        internal string TourNote
        {
            get => tourNoteBlock.Text;
            set
            {
                tourNoteBlock.Text = value;
                tourNoteBlock.Visibility = value.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Refreshes the title, the header margin and the record badge from Config, DisplayName and
        /// IsRecording. It is called from ApplyState, and it starts or stops elapsedTimer as
        /// needed.
        /// </summary>
        private void UpdateRecordingState()
        {
            // With no camera the title is the prefix plus the one-based tile number, so tile index
            // 0 shows the prefix followed by 1.
            titleLabel.Text = Config == null ? $"{StringTable.EmptyTitlePrefix()}{tileIndex + 1}" : DisplayName;
            titleLabel.ToolTip = Config == null ? null : DisplayName;
            titleLabel.SetResourceReference(TextBlock.ForegroundProperty, Config == null ? StringTable.DimTextBrushKey() : StringTable.LightTextBrushKey());
            // headerPanel gets a right margin of 30 only when a camera is assigned, and none
            // otherwise.
            headerPanel.Margin = new Thickness(0, 0, Config == null ? 0 : 30, 0);
            recordBadge.Visibility = IsRecording ? Visibility.Visible : Visibility.Collapsed;
            if (IsRecording)
            {
                // The IsEnabled check stops repeated calls from restarting the timer, which would
                // reset its one-second phase.
                if (!elapsedTimer.IsEnabled)
                    elapsedTimer.Start();
                TimeSpan duration = DateTime.UtcNow - stateChangedAt;
                // The elapsed time since stateChangedAt picks its format by length. For example,
                // 3725 seconds (1 h 2 min 5 s) uses the hours-minutes-seconds format, while 125
                // seconds uses the minutes-seconds format.
                recordingLabel.Text = StringTable.RecordingTimePrefix() + (duration.TotalHours >= 1 ? duration.ToString(StringTable.HoursMinutesSecondsFormat()) : duration.ToString(StringTable.MinutesSecondsFormat()));
            }
            else
            {
                elapsedTimer.Stop();
            }
        }

        /// <summary>
        /// Mirrors the failed, stopped or ended subtitle into the large centre hint. This happens
        /// only when the area is at least 220 by 110 and a camera is assigned.
        /// </summary>
        private void UpdatePreviewText(MediaSize area)
        {
            // For example, a 300 by 120 area with a Failed camera copies the subtitle text, while
            // a 200-pixel-wide area fails the width test whatever the state.
            string duringNote = area.Width >= 220 && area.Height >= 110 && Config != null && State is TileState.Failed or TileState.Stopped or TileState.Ended
                ? subtitleLabel.Text
                : StringTable.StringAt2();
            // When the chosen text is empty, the label gets the default hint text but stays
            // invisible because its Opacity becomes 0.
            emptyHintLabel.Text = duringNote.Length > 0 ? duringNote : StringTable.EmptyHintText();
            emptyHintLabel.FontSize = 13;
            emptyHintLabel.Opacity = duringNote.Length > 0 ? 1 : 0;
            // The icon and the hint label always get opposite opacities, so only one of them is
            // seen.
            statusIcon.Opacity = duringNote.Length <= 0 ? 1 : 0;
        }

        /// <summary>
        /// The audit entry carries Config?.Id, which is null when no camera is assigned.
        /// failureHandlers is called only if someone has subscribed, and it gets the status
        /// prefixed by Qualify.
        /// </summary>
        private void LogEvent(string message, string status)
        {
            CaltaRio.App.App.Audit.LogEvent(StringTable.TileAuditGroup(), StringTable.InfoLevel(), Config?.Id, message);
            failureHandlers?.Invoke(Qualify(status));
        }

        private void LogError(Exception ex)
        {
            // Exceptions go to a separate audit group, with the formatted exception chain as the
            // message. Subscribers get the short description from MainWindow.DescribeException
            // instead.
            CaltaRio.App.App.Audit.LogEvent(StringTable.TileErrorGroup(), StringTable.StringAt299(), Config?.Id, global::d.ErrorFormatter.FormatChain(ex));
            failureHandlers?.Invoke(Qualify(MainWindow.DescribeException(ex)));
        }

        /// <summary>
        /// For example, a camera named Door and the message "timeout" give Door, the separator,
        /// then "timeout". The message is returned unchanged when there is no camera or the display
        /// name is empty.
        /// </summary>
        private string Qualify(string message) => Config == null || DisplayName.Length == 0 ? message : DisplayName + StringTable.StringAt297() + message;

        private static string FormatCameraName(CameraConfig config, string profile)
        {
            // The profile index is read only when the profile starts with the prefix under an
            // ordinal comparison. A null or non-matching profile gives 0.
            int number = profile?.StartsWith(StringTable.ProfilePrefix(), StringComparison.Ordinal) == true ? global::D.ChannelParser.ProfileIndex(profile, 256).Item1 : 0;
            // Profile numbers 0 and 1 leave the plain camera name. For example, profile number 3
            // appends the separator and "3" to the name.
            return number <= 1 ? config.Name : $"{config.Name}{StringTable.ProfileNumberSeparator()}{number}";
        }
    }
}
