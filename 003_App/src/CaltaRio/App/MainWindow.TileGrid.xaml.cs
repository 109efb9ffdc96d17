/*
 * Lays out the camera tiles, sizes their grids and keeps the device tree's channel children in
 * sync with what each device reports. RebuildVideoGrid puts the first LayoutCount tiles, or the
 * expanded tile alone, into VideoGrid and then calls ResizeTileGrids. ResizeTileGrids sizes both
 * tile grids for 16:9 players and queues one background FlashStatusAsync, guarded by isSnapping.
 * ScheduleRefresh debounces size changes: the first call of a burst enters the mode set up by
 * MuteTiles, and every call restarts a 300 ms timer. RefreshDeviceTree rebuilds the root items,
 * and BuildChannelItems or the roster overload of BuildDeviceChildren compute children that the
 * static BuildDeviceChildren merges into the existing items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using App.Charting;
using App.Licensing;
using App.Recovery;
using CaltaRio.Core;
using D;
using Devices;
using Localization;
using Playback;
using Support;

namespace CaltaRio.App;

/// <summary>Multi-stream viewer.</summary>
public partial class MainWindow : Window, IMainView
{
    private void UpdateLayoutItemVisibility()
    {
        // The index counts ComboBoxItem entries only, so item N stands for layout index N.
        foreach ((var item, var index) in zoomComboBox.Items.OfType<ComboBoxItem>().Select((item, index) => (item, index)))
        {
            item.Visibility = index <= MaxLayoutIndex
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
        // Clamps the selection so a hidden option cannot stay selected; for example, with
        // MaxLayoutIndex 2, a selection of 4 becomes 2.
        if (zoomComboBox.SelectedIndex > MaxLayoutIndex)
        {
            zoomComboBox.SelectedIndex = MaxLayoutIndex;
        }
    }

    /// <summary>Lays out <see cref="_tiles"/> as the current grid — or as the single expanded tile.</summary>
    private void RebuildVideoGrid()
    {
        // Also guards the _tiles[0] access further down.
        if (VideoGrid == null || _tiles.Count == 0) return;
        VideoGrid.Children.Clear();
        if (_expandedTile != null)
        {
            // Clear has already detached every other tile, so the expanded tile fills a 1x1 grid.
            VideoGrid.Rows = VideoGrid.Columns = 1;
            VideoGrid.Children.Add(_expandedTile);
            ResizeTileGrids();
            return;
        }
        var capacity = LayoutCount;
        SetLayoutCount(capacity);
        var (rows, columns) = GetGridDimensions(capacity);
        VideoGrid.Rows = rows;
        VideoGrid.Columns = columns;
        // Tiles past the capacity stay out of the visual tree until the layout grows.
        foreach (var tile in _tiles.Take(capacity)) VideoGrid.Children.Add(tile);
        ResizeTileGrids();
        // When the selected tile is no longer on screen, the selection moves to the first tile.
        if (_selected != null && !_tiles.Take(capacity).Contains(_selected)) OnTileStateChanged(_tiles[0]);
    }

    internal void ScheduleRefresh()
    {
        // Only the first call of a burst enters this mode; later calls just restart the timer
        // because hasPendingLayout is already true.
        if (!hasPendingLayout)
        {
            MuteTiles();
        }
        if (layoutTimer == null)
        {
            // The timer is created once, on this window's Dispatcher.
            layoutTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(300), DispatcherPriority.Normal, OnLayoutTimerTick, Dispatcher);
        }

        // Stop followed by Start resets the interval, so the tick fires 300 ms after the last call
        // rather than the first.
        layoutTimer.Stop();
        layoutTimer.Start();
    }

    /// <summary>Enters resize mode: shows a still picture behind the players and turns their overlays off.</summary>
    private void MuteTiles()
    {
        // Set first so that ScheduleRefresh calls made meanwhile skip this method.
        hasPendingLayout = true;
        // The still picture is captured before the tiles' overlays and the native regions are
        // switched.
        ApplyStreamKey();
        foreach (var tile in AllTiles)
        {
            tile.SetOverlaysEnabled(true);
        }
        NativeWindowRegions.SetRegionsEnabled(true);
    }

    /// <summary>Leaves resize mode and applies the current window size once.</summary>
    private void UnmuteTiles()
    {
        // Clearing the flag lets the next ScheduleRefresh enter the mode again.
        hasPendingLayout = false;
        foreach (var tile in AllTiles)
        {
            tile.SetOverlaysEnabled(false);
        }
        NativeWindowRegions.SetRegionsEnabled(false);
        // The size is applied once here, after the burst of resize calls.
        ResizeTileGrids();
        // Posted at Loaded priority, so NotifyTilesLoaded runs after queued work of higher
        // priority such as layout and render.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, (Action)NotifyTilesLoaded);
    }

    private void ApplyStreamKey()
    {
        // Only tiles that pass IsStreamVisible receive the picture.
        var tiles = AllTiles.Where(DelegateCache2.Instance.IsStreamVisible).ToList();
        // With no such tile, or no playback grid, nothing is captured.
        if (tiles.Count == 0 || playbackGrid == null)
        {
            return;
        }
        var area = ScreenProbe.GetElementArea(playbackGrid);
        // When the area is unknown, a null picture is passed together with the null area.
        byte[]? picture = area.HasValue ? ScreenProbe.CaptureArea(area.Value) : null;
        foreach (var tile in tiles)
        {
            tile.ShowPictureBehindHosts(picture, area);
        }
    }

    private void ResizeTileGrids()
    {
        // Skips the work until the playback grid has a real size; otherwise the divisions in
        // SizeTileGrid would give negative sizes.
        if (playbackGrid == null || playbackGrid.ActualWidth <= 0 || playbackGrid.ActualHeight <= 0)
        {
            return;
        }
        // Both grids are sized, even the hidden one, so switching view mode shows a grid that is
        // already sized.
        foreach (var grid in new UniformGrid[] { videoGrid, thumbnailGrid })
        {
            if (grid != null)
            {
                SizeTileGrid(grid);
            }
        }
        QueueLayoutUpdate();
    }

    private void QueueLayoutUpdate()
    {
        // At most one FlashStatusAsync is queued until isSnapping is cleared again.
        if (isSnapping || separatorRectangle == null)
        {
            return;
        }
        isSnapping = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Background, (Func<Task>)FlashStatusAsync);
    }

    private void ToggleIndicatorFill()
    {
        // Alternates between the two brushes; any other fill switches to the first one.
        separatorRectangle.Fill = separatorRectangle.Fill == TransparentBrushes[0] ? TransparentBrushes[1] : TransparentBrushes[0];
    }

    private static Brush CreateFrozenBrush(Color color)
    {
        var brush = new SolidColorBrush(color);
        // A frozen brush is immutable and can be shared across threads.
        brush.Freeze();
        return brush;
    }

    private void SizeTileGrid(UniformGrid grid)
    {
        // UniformGrid treats 0 rows or columns as automatic; clamping to 1 avoids dividing by zero
        // below.
        var rows = Math.Max(1, grid.Rows);
        var columns = Math.Max(1, grid.Columns);
        var dpi = VisualTreeHelper.GetDpi(grid);
        // The margin is 6 DIPs divided by at least 2 columns, rounded down to the device scale,
        // but never less than one device pixel; for example, 3 columns give 2 before rounding, and
        // at scale 1.5 the floor is about 0.667.
        var baselineMargin = Math.Max(1 / dpi.DpiScaleX, RoundDownTo(6d / Math.Max(2, columns), dpi.DpiScaleX));
        foreach (var item in grid.Children.OfType<CameraTile>())
        {
            // Margins are rewritten only when they really change, which avoids needless layout
            // passes.
            if (Math.Abs(item.Margin.Left - baselineMargin) > .01)
            {
                item.Margin = new Thickness(baselineMargin);
            }
        }

        // The first tile's border is used for every tile.
        var tile = _tiles.FirstOrDefault();
        var gap = 2 * baselineMargin;
        var tileBorderY = tile is null
            ? 0
            : tile.BorderThickness.Top + tile.BorderThickness.Bottom;
        var tileBorderX = tile is null
            ? 0
            : tile.BorderThickness.Left + tile.BorderThickness.Right;
        // Fixed 22 DIPs of each tile's height that the player does not use.
        var playerY = 22d;
        var availableHeight = playbackGrid.ActualHeight / rows - gap - tileBorderY - playerY;
        var availableWidth = playbackGrid.ActualWidth / columns - gap - tileBorderX;
        // The player height is limited by both the row height and the 16:9 width. Example: a
        // 1200x800 grid in 2x2 with gap 4 and borders of 2 gives height 400-4-2-22=372 and width
        // 600-4-2=594. Then 594*9/16=334.125 is the player height, the width is 2*(594+6)=1200 and
        // the height is 2*362.125=724.25, before rounding.
        var playerHeight = Math.Min(availableHeight, availableWidth * 9 / 16);
        // Kept at least 1 so that tiny windows still get a positive size.
        playerHeight = Math.Max(1, playerHeight);
        var tileWidth = columns * RoundDownTo(
            playerHeight * 16 / 9 + tileBorderX + gap,
            dpi.DpiScaleX);
        var tileHeight = rows * RoundDownTo(
            playerHeight + playerY + tileBorderY + gap,
            dpi.DpiScaleY);
        // An Auto (NaN) width is not finite, so it is always replaced; the 0.25 tolerance stops
        // small back-and-forth changes.
        if (!double.IsFinite(grid.Width) || Math.Abs(grid.Width - tileWidth) > .25)
        {
            grid.Width = tileWidth;
        }
        if (!double.IsFinite(grid.Height) || Math.Abs(grid.Height - tileHeight) > .25)
        {
            grid.Height = tileHeight;
        }
    }

    private bool ConfirmStopStreams(IEnumerable<CameraTile> tiles, string device)
    {
        var names = tiles.Where(item => !string.IsNullOrWhiteSpace(item.Device)).Distinct().ToArray();
        // When no tile has a device name, the method returns true without asking.
        if (names.Length == 0) return true;
        // At most four names are listed; with 6 names the list shows four, then the more-prefix, 2
        // and the suffix.
        var preview = string.Join(StringTable.NameListSeparator(), names.Take(4).Select(item => item.Device))
            + (names.Length > 4
                ? $"{StringTable.MoreCountPrefix()}{names.Length - 4}{StringTable.MoreCountSuffix()}"
                : StringTable.StringAt2());
        // No is the default button; the method returns true only on Yes.
        return MessageDialog.Show(
            this,
            device + StringTable.StopStreamsListPrefix() + preview + StringTable.StopStreamsListSuffix(),
            StringTable.StopStreamsTitle(),
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No,
            null,
            null,
            null) == MessageBoxResult.Yes;
    }

    /// <summary>Ctrl+1 to Ctrl+6 pick the grid layout while a layout section is shown.</summary>
    private bool HandleLayoutHotkey(Key key, ModifierKeys modifiers)
    {
        // Returns false so other handlers still see the key unless it is exactly Ctrl with 1 to 6
        // while one of the two layout sections is shown.
        if (modifiers != ModifierKeys.Control ||
            key is < Key.D1 or > Key.D6 ||
            (CurrentSection != StringTable.LayoutSection1() &&
                CurrentSection != StringTable.LayoutSection2())) return false;
        // A key beyond the visible layouts is consumed but does nothing; for example, with
        // MaxLayoutIndex 3, Ctrl+5 maps to index 4 and is ignored.
        if (key - Key.D1 > MaxLayoutIndex) return true;
        // Ctrl+1 maps to index 0.
        zoomComboBox.SelectedIndex = key - Key.D1;
        return true;
    }

    private void ShowConnectingSpinner()
    {
        // The spinner sits in VideoGrid until MarkVideoReady clears the grid.
        VideoGrid.Children.Add(new ConnectingSpinner
        {
            Width = 22,
            Height = 22,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        });
        SetControlsEnabled(false);
    }

    private void SetControlsEnabled(bool enabled)
    {
        // Turning hit testing off leaves these panels visible but lets them ignore the mouse.
        settingsSurfaceBorder.IsHitTestVisible = timelinePanel.IsHitTestVisible = enabled;
        foreach (var element in new UIElement[] { clipPanel, exportGrid, confirmDateButton })
        {
            element.IsEnabled = enabled;
        }
    }

    private void MarkVideoReady()
    {
        // Runs only once; later calls return here.
        if (VideoReady)
        {
            return;
        }
        VideoGrid.Children.Clear();
        SetLayoutCount(16);
        RebuildVideoGrid();
        // Needs at least one tile, because _tiles[0] is indexed directly.
        OnTileStateChanged(_tiles[0]);
        VideoReady = true;
        // TrySetResult does not throw if readyCompletion was already completed.
        readyCompletion.TrySetResult();
        SetControlsEnabled(true);
        TraceLog.Write(StringTable.VideoReadyLogMessage());
    }

    private void SwitchViewMode(bool narrow)
    {
        // Does nothing when the requested mode is already active.
        if (isDrawerOpen == narrow)
        {
            return;
        }
        pollCount++;
        // The returned task is not awaited; the view switch goes on at once.
        ReloadTilesAsync();
        datePickerPopup.IsOpen = false;
        foreach (var item in _tiles)
        {
            item.CloseContextMenuIfOpen();
        }
        isDrawerOpen = narrow;
        videoGrid.Visibility = narrow ? Visibility.Collapsed : Visibility.Visible;
        thumbnailGrid.Visibility = narrow ? Visibility.Visible : Visibility.Collapsed;
        // isFullscreen is true only while the index is assigned; finally resets it even if the
        // selection change throws.
        isFullscreen = true;
        try
        {
            zoomComboBox.SelectedIndex = GetLayoutIndex(LayoutCount);
        }
        finally
        {
            isFullscreen = false;
        }
        SetLayoutCount(LayoutCount);
        // An empty grid is rebuilt; otherwise the existing tiles are only resized.
        if (VideoGrid.Children.Count == 0)
        {
            RebuildVideoGrid();
        }
        else
        {
            ResizeTileGrids();
        }
        // Reselects the current tile, or the first one when nothing is selected.
        OnTileStateChanged(_selected ?? _tiles[0]);
    }

    /// <summary>The device highlighted in the tree.</summary>
    private DeviceTreeItem? SelectedDeviceItem => cameraTreeView.SelectedItem as DeviceTreeItem;

    private CameraConfig? SelectedCamera => SelectedDeviceItem?.Camera;

    /// <summary>Device chosen in the device list.</summary>
    private CameraConfig? ManagedCamera =>
        (DeviceList.SelectedItem as DeviceTreeItem)?.Camera;

    /// <summary>Snapshot of the saved devices.</summary>
    internal IReadOnlyList<CameraConfig> DevicesForSupport => [.. cameras];

    /// <summary>
    /// Rebuilds the device tree roots from the saved devices, reusing an
    /// existing <see cref="DeviceTreeItem"/> whose camera is unchanged.
    /// </summary>
    private void RefreshDeviceTree()
    {
        if (cameraTreeView == null)
        {
            return;
        }
        // Used only to decide whether to show the status message at the end.
        var previousState = SelectedDeviceItem?.Camera.Id;
        // The checked IDs are handed to DeviceLookupState so that rebuilt items keep their check
        // state.
        var selectedIds = managedNodes
            .Where(DelegateCache2.Instance.IsManagementChecked)
            .Select(item => item.Camera.Id)
            .ToHashSet();
        // ToDictionary throws on a duplicate Camera.Id, so the IDs in managedNodes must be unique.
        var existing = managedNodes.ToDictionary(item => item.Camera.Id);
        var roots = cameras
            .Select(new DeviceLookupState { DeviceItems = existing, SelectedIds = selectedIds, Window = this }.BuildItem)
            .ToList();
        // Items that leave the tree are unsubscribed; reused item objects are not in the Except
        // result and stay subscribed.
        foreach (var removed in managedNodes.Except(roots))
        {
            removed.PropertyChanged -= OnSettingsPropertyChanged;
        }
        // Merges the new roots into managedNodes, keyed by Camera.Id.
        DataGridHelper.UpdateCollection(managedNodes, roots, item => item.Camera.Id, false);
        UpdateSelectAllState();
        RequestRefresh();
        // The status is shown only when a device was selected before the refresh.
        if (previousState.HasValue)
        {
            ShowInfoStatus(StringTable.DeviceTreeRefreshedStatus());
        }
    }

    private void ApplyCameraProfiles(CameraConfig camera, CameraDetails details)
    {
        // Profiles for a device that is not in the tree are ignored.
        var root = managedNodes.FirstOrDefault(item => item.Camera.Id == camera.Id);
        if (root != null)
        {
            BuildChannelItems(root, details);
        }
    }

    /// <summary>Builds the channel children of a device from its reported profiles.</summary>
    private void BuildChannelItems(DeviceTreeItem root, CameraDetails details)
    {
        var channels = new List<DeviceTreeItem>();
        var prefixed = details.Profiles.Where(DelegateCache2.Instance.HasAjcPrefixToken).ToArray();
        var groups = details.Profiles
            .Where(DelegateCache2.Instance.HasChannelWithoutPrefix)
            .GroupBy(DelegateCache2.Instance.GetProfileChannel)
            .OrderBy(group => group.Key)
            .ToArray();
        // With no prefixed profiles and two or more channel groups, the children come from the
        // grouped profiles and the recorded roster.
        if (prefixed.Length == 0 && groups.Length > 1)
        {
            var reported = recordingsByCamera.GetValueOrDefault(root.Camera.Id) ?? Array.Empty<ChannelInfo>();
            BuildDeviceChildren(root, groups.Select(new ChannelGroupBuilder { ParentItem = root, Channels = reported }.BuildGroupItem).ToList());
            return;
        }
        // With no prefixed profiles and at most one group, the device gets no children.
        if (prefixed.Length == 0)
        {
            root.Children.Clear();
            return;
        }
        var suffixed = prefixed.Where(DelegateCache2.Instance.HasSuffixToken).ToArray();
        // With zero or one suffixed profile, the device gets no children.
        if (suffixed.Length <= 1)
        {
            root.Children.Clear();
            return;
        }
        var roster = recordingsByCamera.GetValueOrDefault(root.Camera.Id) ?? Array.Empty<ChannelInfo>();
        foreach (var profile in suffixed)
        {
            // The second argument is half the prefixed count, at least 1; for example, 6 prefixed
            // profiles give 3 and 1 gives 1.
            var numberAndFlag = ChannelParser.Parse(profile.Token, Math.Max(1, prefixed.Length / 2));
            var channel = roster.FirstOrDefault(new NumberFlagMatcher { NumberAndFlag = numberAndFlag }.MatchesFlaggedNumber);
            var name = FormatTileName(numberAndFlag.Item1, channel?.Name);
            // A channel missing from the roster is treated as online and configured.
            var online = channel?.Online ?? true;
            var configured = channel?.Configured ?? true;
            // No roster entry gives pending; an unknown state gives StringAt2; not configured and
            // offline get their own texts; online gives StringAt2.
            var state = channel is null ? StringTable.ChannelStatePending()
                : !channel.StateKnown ? StringTable.StringAt2()
                : !configured ? StringTable.ChannelNotConfigured()
                : online ? StringTable.StringAt2() : StringTable.ChannelOffline();
            channels.Add(new DeviceTreeItem(root.Camera, profile, name, state, online, false, configured, null));
        }
        BuildDeviceChildren(root, channels);
    }

    /// <summary>
    /// Reuses an existing child when its configured state is unchanged and
    /// only refreshes its presentation; keeps the given order and drops
    /// surplus children.
    /// </summary>
    private static void BuildDeviceChildren(
        DeviceTreeItem root,
        IReadOnlyList<DeviceTreeItem> channels)
    {
        // Positions are fixed in order, so every index below desired already holds its final
        // child.
        for (var desired = 0; desired < channels.Count; desired++)
        {
            var channel = channels[desired];
            var existing = root.Children.FirstOrDefault(new ChildSyncState { Reference = channel }.MatchesProfile);
            // An existing child is reused only when its profile matches and its IsConfigured value
            // is the same.
            if (existing is not null && existing.IsConfigured == channel.IsConfigured)
            {
                existing.UpdateStatus(channel.Name, channel.Subtitle, channel.IsOnline, false, null, channel.IsConnected);
                var currentIndex = root.Children.IndexOf(existing);
                // The child is moved to desired only when it sits somewhere else.
                if (currentIndex != desired)
                {
                    root.Children.Move(currentIndex, desired);
                }
                continue;
            }
            // A new child inherits selection and notice from the child it replaces, or from the
            // root when there is none.
            channel.IsPlaybackSelected = existing?.IsPlaybackSelected ?? root.IsPlaybackSelected;
            channel.SetPlaybackNotice(
                existing?.PlaybackNotice ?? StringTable.StringAt2(),
                existing?.PlaybackNoticeIsFailure ?? true);
            channel.IsLiveSelected = existing?.IsLiveSelected ?? root.IsLiveSelected;
            // The replaced child is removed before the insert so the new child lands at index
            // desired.
            if (existing is not null)
            {
                root.Children.Remove(existing);
            }
            root.Children.Insert(desired, channel);
        }
        // After the loop, the first channels.Count children are the desired ones, so trailing
        // extras are removed.
        while (root.Children.Count > channels.Count)
        {
            root.Children.RemoveAt(root.Children.Count - 1);
        }
    }

    /// <summary>Builds the channel children of a device from its reported channel list.</summary>
    private void BuildDeviceChildren(
        DeviceTreeItem root,
        IReadOnlyList<ChannelInfo> roster)
    {
        var channels = new List<DeviceTreeItem>();
        // A device with zero or one channel gets no children.
        if (roster.Count <= 1)
        {
            root.Children.Clear();
            return;
        }
        var shouldNumber = DeviceSource.ShouldNumberRemoteChannels(root.Camera);
        // A Direct device whose remote channels are not numbered gets no children.
        if (root.Camera.Transport == CameraTransport.Direct && !shouldNumber)
        {
            root.Children.Clear();
            return;
        }
        foreach (var channel in roster.OrderBy(static item => item.Number))
        {
            // Numbered channels use DeviceSource's profile; otherwise a placeholder profile is
            // built whose token wraps the channel number.
            var profile = shouldNumber
                ? DeviceSource.CameraForProfile(channel.Number)
                : new CameraProfile(
                    $"{StringTable.UnknownChannelTokenPrefix()}{channel.Number}{StringTable.UnknownChannelTokenSuffix()}",
                    StringTable.UnknownProfileName(),
                    StringTable.UnknownProfileDetail(),
                    0,
                    0,
                    true,
                    StringTable.StringAt2(),
                    0);
            var state = !channel.StateKnown ? StringTable.StringAt2()
                : !channel.Configured ? StringTable.ChannelNotConfigured()
                : channel.Online ? StringTable.StringAt2() : StringTable.ChannelOffline();
            channels.Add(new DeviceTreeItem(
                root.Camera, profile, FormatTileName(channel.Number, channel.Name), state,
                channel.Online,
                false,
                channel.Configured,
                false));
        }
        // Merges the built items through the static overload, which reuses children where it can.
        BuildDeviceChildren(root, channels);
    }

    private static string FormatTileName(int number, string? cameraName)
    {
        // The canonical name is StringAt58 followed by the number.
        var canonical = StringTable.StringAt58() + number;
        var name = cameraName?.Trim() ?? StringTable.StringAt2();
        // A custom name is appended only when it is non-empty and matches none of the default
        // forms for this number, compared ignoring case; a name equal to the short prefix plus the
        // number yields just the canonical name.
        if (name.Length != 0 &&
            !name.Equals(StringTable.ChannelNamePrefixShort() + number, StringComparison.OrdinalIgnoreCase) &&
            !name.Equals(StringTable.ChannelNamePrefixLong() + number, StringComparison.OrdinalIgnoreCase) &&
            !name.Equals(canonical, StringComparison.OrdinalIgnoreCase) &&
            !name.Equals(StringTable.StringAt58() + number.ToString(StringTable.ChannelNumberFormat()), StringComparison.OrdinalIgnoreCase))
        {
            return canonical + StringTable.StringAt11() + name;
        }
        return canonical;
    }

    /// <summary>Whether this saved device has more than one channel.</summary>
    private bool HasMultipleChannels(DeviceTreeItem camera)
    {
        // A channel item never counts as having multiple channels.
        if (camera.IsChannel)
        {
            return false;
        }
        if (camera.Children.Count(static item => item.IsConfigured) > 1)
        {
            return true;
        }
        // A known roster decides the result even when profile details also exist.
        if (recordingsByCamera.TryGetValue(camera.Camera.Id, out var roster))
        {
            return roster.Count > 1;
        }
        // Falls back to counting profiles that carry both the prefix and the suffix token.
        return cameraStateById.TryGetValue(camera.Camera.Id, out var details) &&
            details.Profiles.Count(DelegateCache2.Instance.HasPrefixAndSuffixToken) > 1;
    }

    private Task ConnectDeviceAsync(DeviceTreeItem item, bool force = false)
    {
        // Prefers the current saved config with the same ID over the item's copy.
        var camera = cameras.FirstOrDefault(candidate => candidate.Id == item.Camera.Id) ?? item.Camera;
        var version = GetAlarmCount(camera.Id);
        // Reuses the pending task when its version matches, it is still running, and either it was
        // unforced or this call is forced; an unforced call while a forced connect is pending
        // starts a new one.
        if (reconnectStateByDevice.TryGetValue(camera.Id, out var pending) &&
            pending.Item1 == version &&
            !pending.Item3.IsCompleted &&
            (!pending.Item2 || force))
        {
            return pending.Item3;
        }
        var task = ConnectCameraAsync(camera, version, force);
        // The entry always points to the newest task for the device.
        reconnectStateByDevice[camera.Id] = (version, force, task);
        return task;
    }

    private void OnRefreshClicked(object sender, RoutedEventArgs e)
    {
        // The task is discarded; errors surface only inside RefreshTilesAsync.
        _ = RefreshTilesAsync(null);
    }
}
