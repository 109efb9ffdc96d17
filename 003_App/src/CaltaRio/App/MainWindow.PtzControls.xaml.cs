/*
 * Partial window logic that pages through items, saves the live layout as JSON, watches the
 * network, flags backups taken under another machine profile, and builds camera title strings,
 * tile keys and tile sets. Tile accessors read through ActiveVideoState, so the isDrawerOpen flag
 * decides whether drawerState or layoutAnimator backs the current tiles, the selection, the
 * expanded tile and the grid. UpdatePtzControls takes the selected tile and the PTZ tile. It looks
 * up their cached PTZ support and then enables or gates the related buttons. Tiles are created
 * only through EnsureTileCount, which wires each new tile's events back into this window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using App.Cameras;
using App.Charting;
using App.Licensing;
using App.Recovery;
using CaltaRio.Core;
using D;
using LibVLCSharp.Shared;
using Localization;
using Playback;

namespace CaltaRio.App
{
    public partial class MainWindow : Window, IMainView
    {
        /// <summary>
        /// Returns true only when the key was consumed. Page keys are ignored when the current
        /// section's backing list is null.
        /// </summary>
        private bool HandlePageKey(Key key)
        {
            if (key is not (Key.PageUp or Key.PageDown))
            {
                return false;
            }
            // Section StringAt1849 needs selectedItems. Any other section must be StringAt1563 and
            // have presetItems.
            if (CurrentSection == StringTable.StringAt1849()
                ? selectedItems == null
                : (presetItems == null || CurrentSection != StringTable.StringAt1563()))
            {
                return false;
            }
            // Paging is started without awaiting, so the key is reported handled before
            // StepPageAsync finishes. PageDown steps +1 and PageUp steps -1.
            _ = StepPageAsync(key == Key.PageDown ? 1 : -1);
            return true;
        }

        private static string LiveSessionPath => Path.Combine(App.DataRoot, StringTable.StringAt4758());

        /// <summary>
        /// Nothing is saved while a resize is in progress. IO and access errors go to the audit log
        /// instead of being thrown, and other exceptions propagate.
        /// </summary>
        private void SaveLiveSession()
        {
            try
            {
                if (isResizing)
                {
                    return;
                }
                if (!UserSettings.Current.RestoreLive)
                {
                    // When restoring is turned off, the saved file is deleted so an older session
                    // cannot be restored later.
                    File.Delete(LiveSessionPath);
                    return;
                }
                int count = layoutAnimator.columns;
                // RebuildPages runs before presetItems is read, so any change it makes is captured
                // in the snapshot.
                RebuildPages(count);
                // A null preset list is saved as an empty item array, so the file still holds a
                // valid page.
                IReadOnlyList<PageItem> items = presetItems ?? Array.Empty<PageItem>();
                var page = new LayoutPage(count, selectedPresetIndex, items.Select(DelegateCache2.Instance.ToCameraSnapshot).ToArray());
                File.WriteAllText(LiveSessionPath, JsonSerializer.Serialize(page));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                App.Audit.Record(StringTable.StringAt4759(), StringTable.StringAt103(), null, ex.GetType().Name, null, null);
            }
        }

        /// <summary>
        /// True for Rtsp, NativeSdk and Http only. Onvif and any other transport return false.
        /// </summary>
        private static bool UsesStreaming(CameraConfig config) =>
            config.Transport is CameraTransport.Rtsp or CameraTransport.NativeSdk or CameraTransport.Http;

        private static bool HasLocalDevice(CameraConfig config) =>
            config.Transport == CameraTransport.Onvif && !string.IsNullOrWhiteSpace(config.DeviceUrl);

        /// <summary>
        /// A null transport falls back to the case-insensitive source string comparison alone.
        /// </summary>
        internal static bool IsLiveSource(string source, CameraTransport? transport = null) =>
            transport == CameraTransport.Rtsp || string.Equals(source, StringTable.StringAt370(), StringComparison.OrdinalIgnoreCase);

        private void StartConnectionWatch()
        {
            // Returns early when the timer already exists, which avoids duplicate network
            // subscriptions. It also returns early when startup connection is disabled.
            if (offlinePollTimer != null || UserSettings.Current.StartupConnect == StartupConnect.None)
            {
                return;
            }
            // Polling starts at the first entry of OfflinePollIntervals.
            offlinePollTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = OfflinePollIntervals[0] };
            offlinePollTimer.Tick += OnOfflinePollTick;
            offlinePollTimer.Start();
            NetworkChange.NetworkAddressChanged += OnNetworkChanged;
            NetworkChange.NetworkAvailabilityChanged += OnNetworkChanged;
            Closed += OnRefreshStopped;
        }

        private void StopConnectionWatch()
        {
            NetworkChange.NetworkAddressChanged -= OnNetworkChanged;
            NetworkChange.NetworkAvailabilityChanged -= OnNetworkChanged;
            // The timer field is not cleared here, so a later StartConnectionWatch call returns
            // without creating or restarting it.
            offlinePollTimer?.Stop();
        }

        private void OnNetworkChanged(object sender, EventArgs e)
        {
            // NetworkChange raises its events on non-UI threads. BeginInvoke queues the reset onto
            // this window's dispatcher.
            Dispatcher.BeginInvoke(new Action(ResetOfflinePoll));
        }

        internal bool ClosingForUpdate
        {
            get => isClosing;
            set => isClosing = value;
        }

        /// <summary>Describes a backup taken on a different machine class, or returns null.</summary>
        internal static string CheckMachineMismatch(global::Devices.BackupSnapshot archive, UserSettings.SettingsValues current)
        {
            // Stays null if the settings entry is missing or fails to decode, and the method then
            // returns null.
            UserSettings.SettingsValues archived = null;
            if (archive.Files.TryGetValue(StringTable.StringAt395(), out string encoded))
            {
                try
                {
                    // The entry is Base64 of UTF-8 text. A leading BOM character is stripped
                    // before parsing, and format, JSON and argument errors are swallowed.
                    archived = UserSettings.ParseSettings(new UTF8Encoding(false).GetString(Convert.FromBase64String(encoded)).TrimStart('\uFEFF'));
                }
                catch (Exception ex) when (ex is FormatException or JsonException or ArgumentException)
                {
                }
            }
            // A null result means no warning, either because the archive has no usable settings or
            // because both profiles match.
            if (archived == null || archived.Machine == current.Machine)
            {
                return null;
            }
            // Machine profiles are compared by order. A smaller archived value picks the extra
            // downgrade segment.
            bool isDowngrade = archived.Machine < current.Machine;
            // The message places the archived profile key, the current key and a description of
            // the detected hardware between fixed table segments. The archived key is then
            // repeated at the end.
            return $"{StringTable.StringAt4760()}{UserSettings.ProfileToKey(archived.Machine)}{StringTable.StringAt4761()}{UserSettings.ProfileToKey(current.Machine)}{StringTable.StringAt4762()}{TextFormatter.Describe(HardwareProbe.Detect())}{StringTable.StringAt380()}"
                + (isDowngrade ? StringTable.StringAt4763() : StringTable.StringAt2())
                + StringTable.StringAt4764()
                + UserSettings.ProfileToKey(archived.Machine)
                + StringTable.StringAt4765();
        }

        internal string GetSourceTitle(DependencyObject where)
        {
            // If the element lives in another window, that window's title wins over the main tab
            // header.
            if (where != null)
            {
                Window window = Window.GetWindow(where);
                if (window != null && window != this)
                {
                    return window.Title;
                }
            }
            // Starts from the selected tab's header, falling back to StringAt2 when no tab header
            // is present.
            string title = (MainTabs.SelectedItem as TabItem)?.Header?.ToString() ?? StringTable.StringAt2();
            if (CurrentSection == StringTable.StringAt4682()
                && pendingFocusDeviceId is Guid deviceId
                && videoSessionsByDevice.TryGetValue(deviceId, out MainWindow2 page))
            {
                // Blank parts are dropped before joining. Header "A", page "2" and a blank section
                // give "A" + separator + "2".
                title = string.Join(StringTable.StringAt808(),
                    new[] { title, page.CurrentPage, page.CurrentSection }.Where(part => !string.IsNullOrWhiteSpace(part)));
            }
            return title;
        }

        private void BindTabLoaded()
        {
            var handlers = new TabAdornerHandlers();
            handlers.Owner = this;
            // Single throws unless exactly one tab matches, so exactly one such tab must exist.
            handlers.Tab = MainTabs.Items.OfType<TabItem>().Single(DelegateCache2.Instance.IsTabWithAtvTag);
            handlers.Tab.Loaded += handlers.OnTabLoaded;
            UpdatePanel.Found += handlers.OnTabHeaderChanged;
        }

        private void ApplyVersionTooltip(TabItem tab, string version)
        {
            // The same value also sets the dot flag and the tooltip. A null version clears both.
            selectedDeviceName = version;
            if (cachedTabState != null)
            {
                cachedTabState.Dot = version != null;
            }
            tab.ToolTip = version == null ? null : StringTable.StringAt4773() + version;
        }

        private void RefreshDisplay()
        {
            SelectTab(StringTable.StringAt4774());
            ShowConfigSection();
            // layoutState may be null, in which case only the tab and section change.
            layoutState?.Show(StringTable.StringAt2805());
        }

        private static LibVLC VlcInstance =>
            VlcInstanceProvider.Current ?? throw new InvalidOperationException(StringTable.StringAt3699());

        internal bool VideoReady
        {
            get => isVlcReady;
            private set => isVlcReady = value;
        }

        internal static Task<LibVLC> LoadVlcAsync() =>
            Task.Run<LibVLC>(DelegateCache2.Instance.CreateLibVlc);

        private static (Guid, string)? GetTileKey(CameraTile tile)
        {
            CameraConfig config = tile?.Config;
            // Returns null for a null tile, a null config or a blank profile token. Such tiles
            // have no PTZ cache entry.
            if (config != null && !string.IsNullOrWhiteSpace(tile.ProfileToken))
            {
                // Onvif tiles are keyed by profile token. Other transports use a prefix plus
                // ResolveThreadCount of the token and SdkChannel, so tile (id, "p1") on Onvif keys
                // as (id, "p1").
                return (config.Id, config.Transport == CameraTransport.Onvif
                    ? tile.ProfileToken
                    : StringTable.StringAt4775() + ResolveThreadCount(tile.ProfileToken, config.SdkChannel).ToString());
            }
            return null;
        }

        private CameraTile PtzTile
        {
            get
            {
                // With the drawer closed and a selection lacking a control, the focused tile is
                // used if it has a control and is still among the active tiles.
                if (!isDrawerOpen && _selected?.Control == null)
                {
                    CameraTile focused = focusedTile;
                    if (focused?.Control != null && _tiles.Contains(focused))
                    {
                        return focused;
                    }
                }
                // Otherwise the selected tile is returned, even if it is null or has no control.
                return _selected;
            }
        }

        /// <summary>
        /// All accessors below read through this, so toggling isDrawerOpen switches the tiles,
        /// selection, expanded tile and grid together.
        /// </summary>
        private AnimationState ActiveVideoState => isDrawerOpen ? drawerState : layoutAnimator;

        private List<CameraTile> _tiles => ActiveVideoState.entries;

        /// <summary>
        /// Returns an array snapshot with main layout tiles first and drawer tiles after them.
        /// </summary>
        private IEnumerable<CameraTile> AllTiles => layoutAnimator.entries.Concat(drawerState.entries).ToArray();

        private UniformGrid VideoGrid => isDrawerOpen ? thumbnailGrid : videoGrid;

        private CameraTile _selected
        {
            get => ActiveVideoState.primary;
            set => ActiveVideoState.primary = value;
        }

        private CameraTile _expandedTile
        {
            get => ActiveVideoState.secondary;
            set => SetExpandedTile(ActiveVideoState, value);
        }

        private void SetExpandedTile(AnimationState state, CameraTile tile)
        {
            CameraTile previous = state.secondary;
            state.secondary = tile;
            // The new tile is always stored. Automatic quality changes apply only to the main
            // layout and only when the tile actually changes.
            if (state != layoutAnimator || previous == tile)
            {
                return;
            }
            // Only a tile raised automatically is dropped back, so a quality the user chose is
            // left alone.
            if (previous != null && previous.AutoHighDefinition)
            {
                previous.AutoHighDefinition = false;
                _ = SetHighDefinitionAsync(previous, false);
            }
            // Auto high definition needs a configured live tile that is playing or has an SDK
            // worker, is not already HD and has no user-picked quality. isDialogOpen or
            // isExportRunning must also be set.
            if (tile != null && tile.Config != null && !tile.IsDevicePlayback
                && (tile.IsPlaying || tile.SdkWorkerId != 0)
                && !tile.IsHighDefinition && !tile.UserPickedQuality
                && (isDialogOpen || isExportRunning))
            {
                tile.AutoHighDefinition = true;
                // The quality switch is started without awaiting.
                _ = SetHighDefinitionAsync(tile, true);
            }
        }

        private void ApplyAutoStreamSetting()
        {
            // Skipped during a drag. The setting is applied on a later call.
            if (isDragInProgress)
            {
                return;
            }
            UpdateLayoutItemVisibility();
            if (isDialogOpen != UserSettings.Current.AutoStream)
            {
                // isDialogOpen mirrors the AutoStream setting. Turning it off also clears
                // isExportRunning, and button styles are refreshed only on a change.
                isDialogOpen = UserSettings.Current.AutoStream;
                if (!isDialogOpen)
                {
                    isExportRunning = false;
                }
                UpdateButtonStyles();
            }
        }

        private void UpdatePtzControls()
        {
            CameraTile selected = _selected;
            CameraDetails session = selected?.Session;
            CameraConfig config = selected?.Config;
            if (config != null && session != null)
            {
                // The session is cached per camera id before the profiles are applied.
                cameraStateById[config.Id] = session;
                ApplyCameraProfiles(config, session);
            }

            CameraTile tile = PtzTile;
            (Guid, string)? key = GetTileKey(tile);
            // Null means support is unknown, either because there is no key or because no probe
            // result is stored yet.
            PtzSupport? support = key.HasValue && ptzSupportByCamera.TryGetValue(key.Value, out PtzSupport known) ? known : null;

            bool canPtz = CurrentSection == StringTable.StringAt1563()
                && tile?.IsDevicePlayback != true
                && AccessGuard.IsAllowed(StringTable.StringAt4785())
                && tile?.Control != null
                && key.HasValue;
            if (canPtz && !support.HasValue)
            {
                // An unknown support state with PTZ otherwise allowed starts a connection probe
                // without awaiting. The panel stays disabled for this call.
                _ = ConnectTileAsync(tile, key.Value);
            }
            eventsPanel.IsEnabled = canPtz && support is (PtzSupport.Supported or PtzSupport.Partial);

            bool presetUnsupported = key.HasValue && ptzPresetUnsupported.Contains(key.Value);
            // These four buttons are enabled unless the key is marked preset-unsupported. A null
            // key leaves them enabled.
            clearFilterButton.IsEnabled = forwardButton.IsEnabled = playButton.IsEnabled = rewindButton.IsEnabled = !presetUnsupported;

            string prefix = tile?.Config == null ? StringTable.StringAt2() : tile.DisplayName + StringTable.StringAt11();
            // The pending cancellation is reset when focusedCameraId is not the same object as the
            // PTZ tile.
            if (snapshotCancellation != null && !ReferenceEquals(focusedCameraId, tile))
            {
                ResetCancellation();
            }

            string tooltip;
            if (tile?.Config == null)
            {
                tooltip = StringTable.StringAt2();
            }
            else if (tile.Control == null)
            {
                // A tile without a control gets the prefixed notice only for Onvif tiles that have
                // video. Tiles with a control get a notice only when support is Unsupported.
                tooltip = tile.Config.Transport == CameraTransport.Onvif && tile.HasVideo
                    ? prefix + StringTable.StringAt4786()
                    : StringTable.StringAt2();
            }
            else
            {
                tooltip = support == PtzSupport.Unsupported ? prefix + StringTable.StringAt4787() : StringTable.StringAt2();
            }
            selectedLayoutName = tooltip;
            // An empty tooltip becomes null, so no empty popup appears.
            eventsPanel.ToolTip = selectedLayoutName.Length > 0 ? selectedLayoutName : null;

            // Pause needs the section, permission and a non-null events capability on the session.
            pauseButton.IsEnabled = CurrentSection == StringTable.StringAt1563()
                && AccessGuard.IsAllowed(StringTable.StringAt1389())
                && session?.Capabilities.Events != null;
            AccessGuard.ApplyGate(zoomInButton, StringTable.StringAt1563());
            AccessGuard.ApplyGate(zoomOutButton, StringTable.StringAt1563());
            AccessGuard.ApplyGate(panLeftButton, StringTable.StringAt1563());
            // This runs after the gates and collapses the three buttons whenever the selected
            // tab's Tag differs, overriding the visibility the gates set.
            if (!(MainTabs.SelectedItem is TabItem { Tag: string tag } && tag == StringTable.StringAt1563()))
            {
                zoomInButton.Visibility = zoomOutButton.Visibility = panLeftButton.Visibility = Visibility.Collapsed;
            }

            AccessGuard.ApplyGate(countPanel, StringTable.StringAt4788());
            AccessGuard.ApplyGate(exportStartButton, StringTable.StringAt1586());
            AccessGuard.ApplyGate(confirmDateButton, StringTable.StringAt4789());
            // The cancel button always follows the confirm button's gated visibility.
            cancelDateButton.Visibility = confirmDateButton.Visibility;
            AccessGuard.ApplyGate(treeExpander, StringTable.StringAt4790());
            TabItem keyTab = MainTabs.Items.OfType<TabItem>().FirstOrDefault(DelegateCache2.Instance.IsTabWithKeyTag);
            if (keyTab != null)
            {
                AccessGuard.ApplyGate(keyTab, StringTable.StringAt3785());
            }
            AccessGuard.ApplyGate(eventsExpander, StringTable.StringAt4785());
            // Each call collapses the playback expander, clears the time list and drops any
            // pending swap.
            playbackExpander.Visibility = Visibility.Collapsed;
            timeComboBox.ItemsSource = null;
            pendingSwapRequest = null;
        }

        private int LayoutCount => ActiveVideoState.columns;

        private void SetLayoutCount(int count)
        {
            // Only grows the active state's tile list. Extra tiles are never removed here.
            EnsureTileCount(ActiveVideoState, count);
        }

        private void EnsureTileCount(AnimationState state, int count)
        {
            // The target is clamped to 1..64, so 0 yields one tile and 100 stops at 64.
            while (state.entries.Count < Math.Clamp(count, 1, 64))
            {
                var handlers = new DeviceContextMenu();
                handlers.Window = this;
                // Each tile's index is the list count at creation, and the tile has its own
                // handler object.
                handlers.Device = new CameraTile(state.entries.Count);
                CameraTile tile = handlers.Device;
                tile.Selected += SelectTile;
                tile.PlaybackInteraction = ShowOverlayAsync;
                tile.DragRequested += StartTileDrag;
                tile.ExpandRequested += ToggleExpandedTile;
                tile.CloseRequested += OnTileRemoved;
                tile.ConfirmEndRecording = MatchesTileFilter;
                tile.ContextRequested += handlers.OpenDevice;
                tile.ContextMenuOpening += handlers.CanOpenContextMenu;
                tile.Updated += OnTileClosed;
                tile.PlaybackHealthNotice += handlers.SelectName;
                tile.PlaybackProgress += handlers.SelectChannel;
                tile.PlaybackRetryRequested += ShowTileDetails;
                tile.Notice += ShowInfoStatus;
                tile.Failure += handlers.ReportFailure;
                tile.AllowDrop = true;
                tile.DragEnter += DelegateCache2.Instance.SetDragEffects;
                tile.Drop += handlers.HandleDrop;
                // The context menu is built knowing whether the tile belongs to the drawer.
                tile.ContextMenu = BuildTileContextMenu(tile, state == drawerState);
                state.entries.Add(tile);
            }
        }

        /// <summary>
        /// Counts outside the six listed sizes, such as 6, fall back to a 2x2 grid.
        /// </summary>
        private static (int, int) GetGridDimensions(int count) => count switch
        {
            1 => (1, 1),
            4 => (2, 2),
            9 => (3, 3),
            16 => (4, 4),
            36 => (6, 6),
            64 => (8, 8),
            _ => (2, 2),
        };

        /// <summary>
        /// Counts are bucketed upward and capped by the grid limit. 10 maps to 3 and 40 maps to 5,
        /// and with MaxGrid at 16 the value 40 is capped to 3.
        /// </summary>
        private static int GetLayoutIndex(int count) =>
            Math.Min(MaxLayoutIndex, count <= 1 ? 0 : count <= 4 ? 1 : count <= 9 ? 2 : count <= 16 ? 3 : count <= 36 ? 4 : 5);

        /// <summary>
        /// Maps MaxGrid to the highest allowed layout index: up to 16 gives 3, up to 36 gives 4,
        /// and anything larger gives 5.
        /// </summary>
        private static int MaxLayoutIndex => UserSettings.MaxGrid switch
        {
            <= 16 => 3,
            <= 36 => 4,
            _ => 5,
        };
    }
}
