using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using App.Cameras;
using App.Charting;
using App.Licensing;
using CaltaRio.Core;
using D;
using Localization;
using Playback;
using Support;

namespace CaltaRio.App;

/// <summary>The live wall's tiles, paging, status line and device tree upkeep.</summary>
public partial class MainWindow
{
    /// <summary>The saved cameras, written through the same store the window loads them from.</summary>
    private readonly global::Core.ProfileStore cameraStore = new(App.DataRoot);

    /// <summary>
    /// Two brushes that both draw nothing; swapping them forces the separator to render again,
    /// which redraws the video hosts beside it.
    /// </summary>
    private static readonly Brush[] TransparentBrushes =
    {
        CreateFrozenBrush(Color.FromArgb(0, 0, 0, 0)),
        CreateFrozenBrush(Color.FromArgb(1, 0, 0, 0)),
    };

    /// <summary>A page of the live wall holds as many cameras as the grid has tiles.</summary>
    private int PageSize => layoutAnimator.columns;

    /// <summary>The span a tile's playback window covers, ending now.</summary>
    private static TimeSpan ReconnectDelay => TimeSpan.FromSeconds(ReconnectDelaySeconds);

    /// <summary>Playback commands go to every playback tile while the sync box is ticked.</summary>
    private bool PlaybackSynchronized => syncPlaybackCheckBox?.IsChecked == true;

    /// <summary>The device rows ticked in the device list.</summary>
    private IReadOnlyList<DeviceTreeItem> TickedManagedNodes =>
        managedNodes.Where(DelegateCache2.Instance.IsManagementChecked).ToArray();

    // ===== status line =====

    /// <summary>
    /// The status line at the foot of the window; where a section hides it (the tile sections), the
    /// same status shows over the window.
    /// </summary>
    internal void SetStatus(string message, StatusTone? tone)
    {
        StatusText.SetStatus(footerText, message, tone, true);
        if (!footerText.IsVisible)
            StatusToast.Show(this, footerText.Text, tone ?? StatusText.ToneOf(message));
    }

    private void ShowStatusLine(string message, StatusTone? tone) => SetStatus(message, tone);

    private void ShowInfoStatus(string message) => SetStatus(message, StatusTone.Info);

    /// <summary>False, with the reason in the status line, when the feature is not allowed.</summary>
    private bool EnsureFeature(string feature)
    {
        if (AccessGuard.IsAllowed(feature))
        {
            return true;
        }
        SetStatus(AccessGuard.DescribeDenial(feature), StatusTone.Neutral);
        return false;
    }

    private Task RunGuarded(Func<Task> action, string operation) => RunOperationAsync(action, operation, null);

    /// <summary>Runs one user operation; a failure is audited under the operation and shown.</summary>
    private async Task RunOperationAsync(Func<Task> action, string operation, Guid? cameraId)
    {
        try
        {
            await action();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            App.Audit.Record(operation, StringTable.StringAt299(), cameraId, ex.GetType().Name, null, null);
            ShowError(ex);
        }
    }

    // ===== IMainView =====

    Window IMainView.Window => this;

    IReadOnlyList<CameraConfig> IMainView.GetDevices() => DevicesForSupport;

    IEnumerable<CameraTile> IMainView.GetTiles() => AllTiles;

    (CameraConfig, int)? IMainView.FindDeviceForTile(CameraTile tile)
    {
        CameraConfig? camera = tile.Config == null ? null : cameras.FirstOrDefault(c => c.Id == tile.Config.Id);
        return camera == null ? null : (camera, ResolvePlaybackChannel(tile, camera));
    }

    /// <summary>ONVIF cameras stream from their RTSP address; SDK devices by the channel's token.</summary>
    string IMainView.BuildStreamUrl(CameraConfig config, int channel) =>
        config.Transport == CameraTransport.Onvif
            ? config.RtspUrl
            : $"{StringTable.ChannelTokenPrefix()}{channel}{StringTable.ChannelQualitySeparator()}{StringTable.SubStreamLabel()}";

    /// <summary>Read once per camera and kept in the profile cache until the camera changes.</summary>
    Task<IReadOnlyList<(int, string)>> IMainView.ProbeProfilesAsync(CameraConfig config) =>
        probeCache.GetOrAdd(config.Id, () => ReadProfilesAsync(config));

    private static async Task<IReadOnlyList<(int, string)>> ReadProfilesAsync(CameraConfig config)
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(25));
        using var client = new ProbeResult(config);
        try
        {
            IReadOnlyList<ChannelInfo> channels = await client.GetChannelsAsync(cts.Token);
            return channels.Select(channel => (channel.Number, channel.Name)).ToArray();
        }
        finally
        {
            await client.DisconnectAsync();
        }
    }

    void IMainView.SetStatus(string message, StatusTone tone) => SetStatus(message, tone);

    void IMainView.Refresh() => RequestRefresh();

    // ===== tiles =====

    private void SelectTile(CameraTile tile)
    {
        SetLastTile(tile);
        OnTileStateChanged(tile);
    }

    private void StartTileDrag(CameraTile tile)
    {
        if (tile.Config != null)
        {
            StartDragDrop(tile, new DataObject(typeof(CameraTile), tile), DragDropEffects.Move);
        }
    }

    /// <summary>A tile's close button: the tile leaves the expanded view and its playback state.</summary>
    private void OnTileRemoved(CameraTile tile)
    {
        tileStateByCamera.Remove(tile);
        if (ReferenceEquals(_expandedTile, tile))
        {
            _expandedTile = null;
            RebuildVideoGrid();
        }
        if (ReferenceEquals(PtzTile, tile))
        {
            UpdatePtzControls();
        }
    }

    /// <summary>A tile changed what it shows: the PTZ controls follow the selected tile.</summary>
    private void OnTileClosed(CameraTile tile)
    {
        if (tile.Config == null && ReferenceEquals(_expandedTile, tile))
        {
            _expandedTile = null;
            RebuildVideoGrid();
        }
        if (ReferenceEquals(PtzTile, tile))
        {
            UpdatePtzControls();
        }
    }

    /// <summary>Asks before a tile ends its recording for <paramref name="action"/>.</summary>
    private bool MatchesTileFilter(CameraTile tile, string action) =>
        !tile.IsRecording || ConfirmStopStreams(new SingleItemList<CameraTile>(tile), action);

    /// <summary>A tile whose playback picture froze is retried as the playback timer retries a tile with none.</summary>
    private void ShowTileDetails(CameraTile tile) => RecoverStalledPlayback(new[] { tile });

    /// <summary>Sound, pause, live and stop commands for one tile, or every synced playback tile.</summary>
    private Task ShowOverlayAsync(CameraTile? tile, string command, double value) =>
        ApplyPlaybackCommandAsync(command, value, tile);

    /// <summary>The tiles a playback command reaches: every playback tile when synced, else the tile alone.</summary>
    private IReadOnlyList<CameraTile> GetTargetPlaybacks(CameraTile? source, bool synced)
    {
        CameraTile? tile = source ?? _selected;
        if (synced || PlaybackSynchronized)
        {
            return drawerState.entries.Where(entry => ReferenceEquals(entry, tile) || DelegateCache2.Instance.IsPlaybackFeed(entry)).ToArray();
        }
        return tile != null && tile.IsDevicePlayback ? new[] { tile } : Array.Empty<CameraTile>();
    }

    private bool IsPlaybackDevice(CameraTile tile) => tile.IsDevicePlayback;

    private DeviceTreeItem? GetTreeItem(CameraTile? tile) => tile == null ? null : FindChannelDevice(tile);

    private int ResolvePlaybackChannel(CameraTile tile, CameraConfig config) =>
        ResolveThreadCount(tile.ProfileToken, config.SdkChannel);

    private CameraTile? TileAt(Point position)
    {
        var helper = new HitTestHelper { Owner = this, Position = overlayBorder.TranslatePoint(position, playbackGrid) };
        return _tiles.Take(_expandedTile == null ? LayoutCount : _tiles.Count).FirstOrDefault(helper.ContainsPoint);
    }

    private static DragDropEffects GetDropEffect(IDataObject data) =>
        data.GetDataPresent(typeof(DeviceTreeItem)) ? DragDropEffects.Copy
            : data.GetDataPresent(typeof(CameraTile)) ? DragDropEffects.Move : DragDropEffects.None;

    /// <summary>A device dropped on a tile plays there; a tile dropped on another opens there what it shows (ConnectContext).</summary>
    private async Task HandleDropAsync(IDataObject data, CameraTile tile)
    {
        if (data.GetData(typeof(DeviceTreeItem)) is DeviceTreeItem item)
        {
            if (drawerState.entries.Contains(tile))
                await DropDeviceAsync(item, tile);
            else if (HasMultipleChannels(item))
                await ExpandDeviceAsync(item, _tiles.IndexOf(tile));
            else
                await MoveDeviceAsync(item, tile);
            return;
        }
        if (data.GetData(typeof(CameraTile)) is CameraTile source && !ReferenceEquals(source, tile) && source.Config is { } camera)
        {
            try
            {
                await new ConnectContext { Request = source, Target = tile, Camera26 = camera, Window = this }.OpenPlayback();
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                ShowError(ex);
            }
        }
    }

    /// <summary>Two-way talk ends on every tile before tiles change what they show.</summary>
    private Task ReloadTilesAsync() =>
        Task.WhenAll(AllTiles.Where(DelegateCache2.Instance.IsTalking).Select(tile => tile.EndTalkAsync()));

    /// <summary>Opens the configured channels of a device on the wall, from the given tile on.</summary>
    private async Task ExpandDeviceAsync(DeviceTreeItem item, int startIndex)
    {
        try
        {
            if (!item.Children.Any(IsNotPlaceholderRow))
                await ConnectDeviceAsync(item, true);
            // The channels the licence allows (DeviceBatchLoader.IsSameCamera), each opened on its own tile.
            var loader = new DeviceBatchLoader { Owner = this, Device = item, ChannelGroups = AccessCheck.GetLimits() };
            DeviceTreeItem[] channels = item.Children
                .Where(DelegateCache2.Instance.IsConfiguredChannel)
                .Where(loader.IsSameCamera)
                .ToArray();
            if (channels.Length == 0)
            {
                ShowInfoStatus(StringTable.ResourceText5784());
                return;
            }
            // More channels than tiles are paged; otherwise they fill the tiles from the start
            // index, or from the first tile when they would run past the last one.
            if (channels.Length > LayoutCount)
            {
                await ShowScanResults(GetDisplayName(item), channels.Select(loader.BuildModel).ToArray());
                return;
            }
            int start = startIndex < 0 || startIndex + channels.Length > LayoutCount ? 0 : startIndex;
            await ReloadTilesAsync();
            loader.Entries = _tiles.Skip(start).ToArray();
            await Task.WhenAll(channels.Select(loader.ProcessDeviceAsync));
            OnTileStateChanged(_tiles[start]);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            App.Audit.Record(StringTable.ResourceText5789(), StringTable.StringAt299(), item.Camera.Id, ex.GetType().Name, null, null);
            ShowError(ex);
        }
    }

    /// <summary>
    /// Folds what the wall's tiles show now into the page list, so the list matches the grid of
    /// <paramref name="count"/> tiles.
    /// </summary>
    private void RebuildPages(int count)
    {
        List<PageItem?> all = presetItems?.ToList<PageItem?>() ?? new List<PageItem?>();
        int start = presetItems == null ? 0 : Math.Min(selectedPresetIndex * count, all.Count);
        all.RemoveRange(start, Math.Min(count, all.Count - start));
        all.InsertRange(start, layoutAnimator.entries.Take(count).Select(tile => tile.Config == null
            ? null
            : new PageItem(tile.Config, tile.ProfileToken, tile.DisplayName, tile.AutoHighDefinition)));
        while (all.Count > 0 && all[^1] == null)
            all.RemoveAt(all.Count - 1);
        presetItems = all!;
    }

    private void ResetPages()
    {
        selectedItems = null;
        selectedItemCount = 0;
        RefreshPageLabels();
    }

    // ===== resize =====

    private void OnLayoutTimerTick(object? sender, EventArgs e)
    {
        layoutTimer.Stop();
        UnmuteTiles();
    }

    private void NotifyTilesLoaded()
    {
        foreach (CameraTile tile in AllTiles)
            tile.RestoreHostVisibility();
    }

    /// <summary>Rounds down to whole device pixels of the given scale.</summary>
    private static double RoundDownTo(double value, double scale) => Math.Floor(value * scale) / scale;

    // ===== connection watch =====

    /// <summary>Each tick polls the devices that are offline (PollOfflineDevicesAsync backs the interval off).</summary>
    private async void OnOfflinePollTick(object? sender, EventArgs e)
    {
        await PollOfflineDevicesAsync();
    }

    private void ResetOfflinePoll()
    {
        offlinePollStep = 0;
        if (offlinePollTimer == null)
            return;
        offlinePollTimer.Stop();
        offlinePollTimer.Start();
    }

    private void OnRefreshStopped(object? sender, EventArgs e) => StopConnectionWatch();

    private void StartPlaybackTimer()
    {
        if (!reconnectTimer.IsEnabled)
            reconnectTimer.Start();
    }

    // ===== devices =====

    private static bool IsNotPlaceholderRow(DeviceTreeItem item) => !item.IsPlaceholder;

    /// <summary>A camera counts as active while its device row is connected.</summary>
    private bool IsCameraActive(CameraConfig camera) =>
        managedNodes.Any(node => node.Camera.Id == camera.Id && node.IsConnected);

    private IReadOnlyList<CameraConfig> GetCameraSnapshot() => DevicesForSupport;

    /// <summary>The saved record of a camera, or the camera itself when it is not saved.</summary>
    private CameraConfig FindMatchingDevice(CameraConfig camera) =>
        cameras.FirstOrDefault(saved => saved.Id == camera.Id) ?? camera;

    /// <summary>The rows ticked for playback: ticked channels, or ticked devices without channels.</summary>
    private DeviceTreeItem[] GetAllDevices() =>
        managedNodes.SelectMany(node => node.Children.Count > 0 ? node.Children.AsEnumerable() : new[] { node })
            .Where(item => item.IsPlaybackSelected && item.CanPlay)
            .ToArray();

    /// <summary>The connect version of a device; a newer one makes older results stale.</summary>
    private int GetAlarmCount(Guid cameraId) => retryCountByDevice.GetValueOrDefault(cameraId);

    private void RemoveDevice(Guid cameraId)
    {
        cameraStateById.Remove(cameraId);
        recordingsByCamera.Remove(cameraId);
        snapshotsByDevice.Remove(cameraId);
        retryCountByDevice.Remove(cameraId);
        RefreshDeviceTree();
    }

    /// <summary>Reads a device's details and channels and puts its channels in the tree.</summary>
    private async Task ConnectCameraAsync(CameraConfig camera, int version, bool force)
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(25));
        using var client = new ProbeResult(camera);
        try
        {
            await client.ConnectAsync(force, cts.Token);
            UpdateDeviceInfo(camera, version, await client.GetDetailsAsync(cts.Token));
            UpdateDeviceChannels(camera, version, await client.GetChannelsAsync(cts.Token));
        }
        finally
        {
            await client.DisconnectAsync();
        }
    }

    private void UpdateDeviceInfo(CameraConfig camera, int version, CameraDetails details)
    {
        if (version != GetAlarmCount(camera.Id))
            return;
        cameraStateById[camera.Id] = details;
        ApplyCameraProfiles(camera, details);
    }

    private void UpdateDeviceChannels(CameraConfig camera, int version, IReadOnlyList<ChannelInfo> channels)
    {
        if (version != GetAlarmCount(camera.Id))
            return;
        recordingsByCamera[camera.Id] = channels;
        DeviceTreeItem? root = managedNodes.FirstOrDefault(node => node.Camera.Id == camera.Id);
        if (root == null)
            return;
        // Profiles, when known, name the channels; the roster then only adds their states.
        if (cameraStateById.TryGetValue(camera.Id, out CameraDetails? details))
            BuildChannelItems(root, details);
        else
            BuildDeviceChildren(root, channels);
        RequestRefresh();
    }

    /// <summary>Makes the device the first of the saved list, the one the recorder pages open with.</summary>
    private async Task RestoreSelectionAsync(Guid cameraId)
    {
        int index = cameras.ToList().FindIndex(camera => camera.Id == cameraId);
        if (index < 0)
            return;
        CameraConfig camera = cameras[index];
        if (index > 0)
        {
            cameraStore.Save(cameras.Skip(index).Take(1).Concat(cameras.Where(c => c.Id != cameraId)).ToArray());
            cameras.Move(index, 0);
            RefreshDeviceTree();
        }
        DeviceList.SelectedItem = managedNodes.FirstOrDefault(node => node.Camera.Id == cameraId);
        await Dispatcher.InvokeAsync(() => DeviceList.ScrollIntoView(DeviceList.SelectedItem), DispatcherPriority.Background);
        ShowInfoStatus(camera.Name);
    }

    private void RequestRefresh()
    {
        if (isRefreshPending)
            return;
        isRefreshPending = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
        {
            isRefreshPending = false;
            ApplyTreeFilter();
            UpdateSelectAllState();
        }));
    }

    /// <summary>Shows the tree rows that match the search text, or their device.</summary>
    private void ApplyTreeFilter()
    {
        var filter = new DeviceTreeFilter { SearchText = searchBox.Text.Trim() };
        System.ComponentModel.ICollectionView view = System.Windows.Data.CollectionViewSource.GetDefaultView(managedNodes);
        view.Filter = filter.SearchText.Length == 0 ? null : filter.MatchesItemOrChildren;
    }

    private DeviceTreeItem? FindFirstPlayableItem()
    {
        var state = new FirstPlayableState { SearchText = searchBox.Text.Trim() };
        return managedNodes.SelectMany(node => node.Children.Prepend(node)).FirstOrDefault(state.IsPlayableMatch);
    }

    /// <summary>Asks the tile's camera once whether it can pan and tilt.</summary>
    private async Task ConnectTileAsync(CameraTile tile, (Guid, string) key)
    {
        var control = tile.Control;
        if (control == null || !ptzPresetRequests.Add(key))
            return;
        // The update at the end comes after the one that started the check, even when the answer is at hand.
        await Task.Yield();
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            ptzSupportByCamera[key] = await control.GetPtzSupportAsync(tile.ProfileToken, cts.Token);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // A failed check is kept as such, so the controls do not ask again at once.
            ptzSupportByCamera[key] = PtzSupport.VerificationUnavailable;
        }
        finally
        {
            ptzPresetRequests.Remove(key);
        }
        if (ReferenceEquals(PtzTile, tile))
            UpdatePtzControls();
    }

    /// <summary>The closure of a PTZ move: the tile's camera turns and zooms until the token ends.</summary>
    private sealed class ActionContext
    {
        public CameraTile Camera9 = null!;
        public (float, float, float) PtzPosition;
        public CancellationToken Token3;
        public MainWindow Window = null!;

        internal async Task ProbeAsync()
        {
            var control = Camera9.Control;
            if (control == null)
                return;
            try
            {
                await control.ContinuousMoveAsync(Camera9.ProfileToken, PtzPosition.Item1, PtzPosition.Item2, PtzPosition.Item3, Token3);
                await Task.Delay(Timeout.Infinite, Token3);
            }
            catch (OperationCanceledException) when (Token3.IsCancellationRequested)
            {
            }
            await control.StopAsync(Camera9.ProfileToken, CancellationToken.None);
        }
    }
}

public partial class MainWindow
{
    /// <summary>
    /// The tile actions the wall's menu ends with: reconnect and stop, the groups the tile can tour
    /// with the tour's interval, and the end of a running tour (rebuilt on every open).
    /// </summary>
    private void BuildTileContextMenu(ContextMenu menu, CameraTile tile)
    {
        var context = new DeviceMenuContext { Window = this, Target = tile };
        menu.Items.Add(CreateMenuItem(StringTable.MenuReconnect(), context.ReconnectAsync));
        menu.Items.Add(CreateMenuItem(StringTable.MenuStopTile(), context.StopAsync));
        var builder = new GroupMenuBuilder { Owner = this, Device = tile, GroupsMenu = new MenuItem { Header = StringTable.GroupsPermission() }, DetailsMenu = new MenuItem() };
        builder.DetailsMenu.Click += builder.OnDetailsClick;
        menu.Items.Add(builder.GroupsMenu);
        menu.Items.Add(builder.DetailsMenu);
        menu.Opened += builder.BuildMenu;
    }

    /// <summary>Restarts the streams of the given tiles, or of the wall's visible tiles; a second click cancels.</summary>
    private Task RefreshTilesAsync(IReadOnlyList<CameraTile>? tiles) =>
        ButtonCancel.RunAsync(actionButton, StringTable.CancelLabel(), token =>
            Task.WhenAll((tiles ?? _tiles.Take(LayoutCount).ToArray())
                .Where(tile => tile.Config != null)
                .Select(DelegateCache2.Instance.RunVideoAsync)).WaitAsync(token));

    /// <summary>Loads the recording days of the device in view for the month the calendar shows.</summary>
    private async void ReloadAsync()
    {
        DeviceTreeItem? device = GetTargetDevice();
        if (device == null || !HasConnectionInfo(device.Camera))
        {
            selectedDates.Clear();
            UpdateCalendarMarks();
            return;
        }
        int channel = GetChannelNumber(device);
        DateTime month = new DateTime(dateCalendar.DisplayDate.Year, dateCalendar.DisplayDate.Month, 1);
        var key = ($"{device.Camera.Id:N}/{channel}", month);
        if (!datesByPlaybackKey.TryGetValue(key, out HashSet<DateTime>? days))
        {
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                using var client = new ProbeResult(device.Camera);
                days = (await client.GetRecordingDays(channel, month, month.AddMonths(1), cts.Token)).ToHashSet();
                await client.DisconnectAsync();
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                App.Audit.Record(StringTable.ResourceText5796(), StringTable.StringAt299(), device.Camera.Id, ex.GetType().Name, null, null);
                return;
            }
            datesByPlaybackKey[key] = days;
        }
        selectedDates.Clear();
        selectedDates.UnionWith(days);
        UpdateCalendarMarks();
    }

    /// <summary>Reads the saved cameras again and rebuilds the device tree from them.</summary>
    private async Task ReloadDevicesAsync()
    {
        IReadOnlyList<CameraConfig> saved = await Task.Run(cameraStore.Load);
        // A start limited to some hosts or names (App.OnlyHosts, App.OnlyNames) shows only those cameras.
        if (App.OnlyHosts != null || App.OnlyNames != null)
        {
            var filter = new CameraFilter { Owner = this, Names = App.OnlyHosts ?? [], Addresses = App.OnlyNames ?? [] };
            saved = saved.Where(camera => filter.IsAllowedDevice(camera) || filter.IsAllowedName(camera)).ToArray();
        }
        DataGridHelper.UpdateCollection(cameras, saved, camera => camera.Id, false);
        RefreshDeviceTree();
    }

    /// <summary>After a licence change: the devices are read again and rows past the camera limit marked.</summary>
    private async Task ReloadDevicesAsync2()
    {
        await ReloadDevicesAsync();
        foreach (DeviceTreeItem node in managedNodes)
        {
            node.SetBeyondLicense(AccessCheck.IsGuidRestricted(node.Camera.Id));
            foreach (DeviceTreeItem child in node.Children)
                child.SetBeyondLicense(AccessCheck.IsGuidRestricted(child.Camera.Id));
        }
    }

    /// <summary>Lays the live grid out again for its tile count, within the largest grid allowed.</summary>
    private Task ReloadLayoutAsync() => SetLayoutCountAsync(layoutAnimator.columns);

    /// <summary>The wall shows its page again, or the saved live session.</summary>
    private async Task InitializeAsync()
    {
        if (presetItems != null)
        {
            await ShowPageAsync(selectedPresetIndex, false, false);
            return;
        }
        await TryRestoreLiveSession();
    }

    /// <summary>Runs one queued clip download; the next queued one starts when it ends.</summary>
    private async Task InitializeAsync(CameraSourceKey job)
    {
        var cancellation = new CancellationTokenSource();
        pendingOperations[job.Task] = (job, cancellation);
        RefreshDownloadStatus();
        try
        {
            DeviceTreeItem source = job.Source;
            string file = await RecordingSource.DownloadClip(source.Camera, GetChannelNumber(source), job.Start, job.End, cancellation.Token,
                new Progress<int>(new ScanProgressReporter { Window = this, ScanTask = job.Task }.ReportProgress));
            File.Move(file, job.Destination, true);
            job.Task.Progress = 100;
            job.Task.Status = StringTable.ClipSavedNotice();
            App.Audit.Record(StringTable.AuditDownloads(), StringTable.dy(), source.Camera.Id, null, job.Destination, null);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            job.Task.Status = StringTable.DownloadsCancelled();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            job.Task.Status = DescribeException(ex);
            App.Audit.Record(StringTable.AuditDownloads(), StringTable.StringAt299(), job.Source.Camera.Id, ex.GetType().Name, null, null);
        }
        finally
        {
            job.Task.Running = false;
            pendingOperations.Remove(job.Task);
            cancellation.Dispose();
            RefreshDownloadStatus();
            ProcessDownloadQueue();
        }
    }
}
