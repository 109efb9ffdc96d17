using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using App.Cameras;
using App.Charting;
using App.Licensing;
using App.Recovery;
using CaltaRio.Core;
using D;
using Localization;
using Playback;
using Support;

namespace CaltaRio.App;

/// <summary>
/// Playback, timeline, downloads, settings, backup, health fixes and discovery members of the main window.
/// </summary>
public partial class MainWindow
{
    /// <summary>Zoom steps of the timeline, longest first: zooming in takes the first one shorter than the
    /// visible span, zooming out the last one longer.</summary>
    private static readonly TimeSpan[] TimelineZoomSteps =
    {
        TimeSpan.FromHours(12), TimeSpan.FromHours(6), TimeSpan.FromHours(3), TimeSpan.FromHours(1),
        TimeSpan.FromMinutes(30), TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(1),
    };

    /// <summary>Intervals of the offline-device poll, shortest first; each poll that finds devices to
    /// reconnect steps one further.</summary>
    private static readonly TimeSpan[] OfflinePollIntervals =
    {
        TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(ReconnectDelaySeconds),
        TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(5),
    };

    /// <summary>The file the window placement is kept in, in the data root.</summary>
    private static string WindowPlacementPath => Path.Combine(App.DataRoot, "window-placement.json");

    /// <summary>Header buttons show their symbol only, without the label, once the header is compacted.</summary>
    private bool SymbolButtons => headerDensity is HeaderDensity.SymbolButtons or HeaderDensity.Compact;

    /// <summary>The tile the playback timeline follows: the selected drawer tile while it plays back.</summary>
    private CameraTile PlaybackAnchor => drawerState.primary is { IsPlayback: true } tile ? tile : null;

    /// <summary>The recording monitor behind the availability menu item, created on first use.</summary>
    private RetentionMonitor Controller => recordingMonitor ??= new RetentionMonitor(this);

    /// <summary>The PTZ control of the tile the PTZ panel drives.</summary>
    private global::Core.ICameraControl presetClient =>
        PtzTile?.Control ?? throw new InvalidOperationException(StringTable.ResourceText5728());

    /// <summary>The LibVLC players of every tile, for stopping them together at close.</summary>
    private TilePlayers playerPool => new(AllTiles.ToArray());

    // ===== permissions =====

    private bool EnsureAllowed(string feature)
    {
        if (AccessGuard.IsAllowed(feature))
        {
            return true;
        }
        ShowNeutralStatus(AccessGuard.DescribeDenial(feature));
        return false;
    }

    private bool CheckPermission(string feature)
    {
        if (PermissionGate.IsAllowed(feature))
        {
            return true;
        }
        ShowStatusLine(StringTable.PermissionDeniedPrefix() + PermissionGate.Current?.Name + StringTable.PermissionDeniedSuffix(), StatusTone.Failure);
        return false;
    }

    private bool CanUseCamera(CameraConfig camera) => !AccessCheck.IsGuidRestricted(camera.Id);

    private async void RefreshLayoutAsync()
    {
        // Permissions changed: the tree is rebuilt and the rights are applied again
        // (ApplyAccessChangesAsync), so a camera or feature that is no longer allowed leaves the screen.
        RefreshDeviceTree();
        try
        {
            await ApplyAccessChangesAsync();
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
    }

    // ===== device tree =====

    private DeviceTreeItem FindTreeItem(Guid cameraId) => managedNodes.FirstOrDefault(item => item.Camera.Id == cameraId);

    private void SelectDevice(DeviceTreeItem item)
    {
        MainTabs.SelectedItem = MainTabs.Items.OfType<TabItem>().FirstOrDefault(DelegateCache2.Instance.IsTabWithRootTag) ?? MainTabs.SelectedItem;
        SelectAndScrollToItem(item);
    }

    private CameraConfig GetCameraFromContext(object context)
    {
        object data = (context as FrameworkElement)?.DataContext ?? context;
        return data switch
        {
            CameraConfig camera => camera,
            DeviceTreeItem item => item.Camera,
            ProblemDetail problem => cameras.FirstOrDefault(camera => camera.Id == problem.DeviceId),
            _ => SelectedDeviceItem?.Camera,
        };
    }

    private bool IsLeafSelectable(DeviceTreeItem item) =>
        !item.IsPlaceholder && !item.IsChannel && item.Children.Count == 0 && !cameraStateById.ContainsKey(item.Camera.Id);

    private IEnumerable<DeviceTreeItem> GetSelectableItems(DeviceTreeItem item)
    {
        // A device with channel children stands for the channels that can play; a device without
        // them is itself the stream.
        if (item.Children.Any(DelegateCache2.Instance.IsChannelNode))
        {
            return item.Children.Where(child => child.IsChannel && child.CanPlay && child.IsLiveSelected);
        }
        return item.CanPlay && item.IsLiveSelected ? new[] { item } : Array.Empty<DeviceTreeItem>();
    }

    private bool NeedsReconnect(DeviceTreeItem item) =>
        !item.IsPlaceholder && !item.IsConnecting && HasConnectionInfo(item.Camera)
        && GetDeviceHealth(item.Camera.Id).State is DeviceHealthState.Offline or DeviceHealthState.Unknown;

    private DeviceTreeItem GetItemForResult((CameraConfig, DeviceAddOutcome, string) result) => FindTreeItem(result.Item1.Id);

    /// <summary>The channels the device reported; at least one (ChannelPickerDialog needs one).</summary>
    private int GetChannelCount(CameraConfig camera) =>
        Math.Max(1, recordingsByCamera.GetValueOrDefault(camera.Id)?.Count ?? 1);

    private string FindCameraName(CameraConfig camera, int channel) =>
        recordingsByCamera.GetValueOrDefault(camera.Id)?.FirstOrDefault(info => info.Number == channel)?.Name ?? camera.Name;

    /// <summary>Connects the devices whose channels are not known yet, several at a time; returns the joined
    /// failures, or null when every device answered.</summary>
    private async Task<string> CollectSupportReportAsync(IEnumerable<DeviceTreeItem> items, bool force)
    {
        var collector = new ErrorCollector { Window = this, Force = force, Errors = new ConcurrentQueue<string>() };
        await TaskExtensions2.RunAllAsync(items.ToArray(), collector.CollectErrors, UserSettings.StartupParallel);
        return collector.Errors.IsEmpty ? null : string.Join(StringTable.StringAt198(), collector.Errors);
    }

    private static void ApplyHealthToTreeItem(DeviceTreeItem item, DeviceHealth health)
    {
        item.SetHealthState(health.State);
        item.UpdateHealth(health.CheckedAt.HasValue, DeviceTreeItem.ResolveHost(item.Camera), health.Error ?? string.Empty);
    }

    private void UpdateDeviceHealth(CameraConfig camera, int version, DeviceHealth health)
    {
        // A newer check of the same device (its counter moved on) wins over this one.
        if (version != GetAlarmCount(camera.Id))
        {
            return;
        }
        snapshotsByDevice[camera.Id] = health;
        if (FindTreeItem(camera.Id) is { } item)
        {
            ApplyHealthToTreeItem(item, health);
        }
        RefreshSummary();
    }

    private void CloseCameraSession(Guid cameraId)
    {
        if (videoSessionsByDevice.Remove(cameraId, out var page))
        {
            page.CloseWindow();
        }
        lastSeenByDevice.Remove(cameraId);
    }

    /// <summary>True when the user declined to stop the tiles showing these cameras, so nothing may be done
    /// to them.</summary>
    private bool StopTileTasks(IReadOnlyList<CameraConfig> configs)
    {
        CameraTile[] tiles = AllTiles.Where(tile => tile.Config != null && configs.Any(config => config.Id == tile.Config.Id)).ToArray();
        return tiles.Length > 0 && !ConfirmStopStreams(tiles, string.Join(StringTable.StringAt198(), configs.Select(DelegateCache2.Instance.BuildCameraDisplay)));
    }

    /// <summary>Runs one device operation on each camera through the worker, several at a time, and returns
    /// (name, succeeded, message) per camera.</summary>
    private async Task<IReadOnlyList<(string, bool, string)>> ExecuteOperationAsync(IReadOnlyList<CameraConfig> configs, string operation,
        Func<CameraConfig, CancellationToken, Task> run, string running)
    {
        ShowInfoStatus(running);
        var results = new (string, bool, string)[configs.Count];
        await TaskExtensions2.RunAllAsync(Enumerable.Range(0, configs.Count).ToArray(), async index =>
        {
            CameraConfig camera = configs[index];
            try
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                await run(camera, timeout.Token);
                results[index] = (camera.Name, true, operation);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                App.Audit.Record(operation, StringTable.StringAt299(), camera.Id, global::d.ErrorFormatter.SafeMessage(ex), null, null);
                results[index] = (camera.Name, false, DescribeException(ex));
            }
        }, UserSettings.StartupParallel);
        return results;
    }

    private async Task SaveConfigAsync(CameraConfig config, bool reconnect)
    {
        config.Validate();
        int index = cameras.ToList().FindIndex(camera => camera.Id == config.Id);
        if (index < 0)
        {
            throw new InvalidOperationException(StringTable.ResourceText5770());
        }
        cameraStore.Save(cameras.Select(camera => camera.Id == config.Id ? config : camera));
        cameras[index] = config;
        cameraStateById.Remove(config.Id);
        RefreshDeviceTree();
        if (reconnect && FindTreeItem(config.Id) is { } item)
        {
            await ConnectDeviceAsync(item, true);
        }
    }

    private async Task ApplyDeviceCredentialsAsync(IReadOnlyList<string> hosts, string username, string password)
    {
        var context = new DeviceAccountContext { ExpectedUsernames = hosts, ExpectedUsername = username, Password = password };
        await RewriteCamerasAsync(context.MatchesAccount, context.ApplyPassword, StringTable.PasswordChanged());
        await CopyPasswordToChannelsAsync(hosts, username, password, null);
    }

    /// <summary>The channels behind the addresses with that user (saved cameras, and recorder slots that hold
    /// such a device) take the new password in the channel window; recorders that could not be read are
    /// named in the status. The camera being edited is left out.</summary>
    private async Task CopyPasswordToChannelsAsync(IReadOnlyList<string> hosts, string username, string password, Guid? editedId)
    {
        SessionResult session = await CreateSessionAsync(hosts, username, true, editedId);
        if (session.Unread.Count > 0)
        {
            SetStatus(StringTable.StringAt285() + string.Join(StringTable.StringAt198(), session.Unread), StatusTone.Warning);
        }
        if (session.Targets.Count == 0)
        {
            return;
        }
        var window = new ChannelAssignWindow(StringTable.PasswordChanged(), session.Targets, new PasswordCopyJob { Owner = this, Password = password }.ProcessAsync) { Owner = this };
        await DialogHost.ShowOwnedDialogAsync(window, this);
    }

    private Task ProcessSelectedDeviceAsync(string oldHost, string newHost) => ConfirmHostChangeAsync(oldHost, newHost);

    private async Task RewriteCamerasAsync(Func<CameraConfig, bool> match, Func<CameraConfig, CameraConfig> rewrite, string detail)
    {
        foreach (Guid id in cameras.Where(match).Select(DelegateCache2.Instance.GetDeviceId).ToArray())
        {
            await ApplyCameraChangeAsync(id, rewrite, detail);
        }
    }

    private async Task ShowDeviceDetailsAsync(DeviceTreeItem item)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        using var probe = new ProbeResult(item.Camera);
        CameraSession details = await probe.GetDetailsAsync(timeout.Token);
        cameraStateById[item.Camera.Id] = details;
        BuildChannelItems(item, details);
        OpenCameraPage(item.Camera);
    }

    // ===== adding devices =====

    /// <summary>Adds the cameras that are valid and not configured yet, saves the list and builds their tree
    /// rows; returns each camera's outcome with its password, or the conflicting or failing text.</summary>
    private IReadOnlyList<(CameraConfig, DeviceAddOutcome, string)> ConfirmStopStreams(IEnumerable<CameraConfig> configs, string source)
    {
        var results = new List<(CameraConfig, DeviceAddOutcome, string)>();
        var added = new List<CameraConfig>();
        foreach (CameraConfig config in configs)
        {
            try
            {
                config.Validate();
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or UriFormatException)
            {
                results.Add((config, DeviceAddOutcome.Invalid, ex.Message));
                continue;
            }
            CameraConfig existing = cameras.Concat(added).FirstOrDefault(camera => camera.Id == config.Id
                || GetDeviceHosts(camera).Intersect(GetDeviceHosts(config), StringComparer.OrdinalIgnoreCase).Any()
                   && camera.SdkPort == config.SdkPort && camera.SdkChannel == config.SdkChannel);
            if (existing != null)
            {
                results.Add((config, DeviceAddOutcome.Duplicate, existing.Name));
                continue;
            }
            added.Add(config);
            results.Add((config, DeviceAddOutcome.Added, config.Password));
        }
        if (added.Count > 0)
        {
            cameraStore.Save(cameras.Concat(added));
            foreach (CameraConfig camera in added)
            {
                cameras.Add(camera);
                App.Audit.Record(StringTable.AuditCategoryDevices(), source, camera.Id, null, camera.Name, null);
            }
            RefreshDeviceTree();
        }
        return results;
    }

    private static (string, StatusTone) BuildAddResultSummary(IReadOnlyList<(CameraConfig, DeviceAddOutcome, string)> results)
    {
        int added = results.Count(DelegateCache2.Instance.GetName);
        int limited = results.Count(DelegateCache2.Instance.CreateBookmark);
        string failures = string.Join(StringTable.StringAt198(), results.Where(result => result.Item2 != DeviceAddOutcome.Added).Select(DelegateCache2.Instance.FormatOutcomeMessage));
        string summary = $"{StringTable.AddResultPrefix()}{added}{StringTable.StringAt283()}{results.Count}"
            + (limited > 0 ? $"{StringTable.StringAt5631()}{LicenseGate.CameraLimit}{StringTable.StringAt5632()}" : StringTable.StringAt2())
            + (failures.Length > 0 ? StringTable.StringAt297() + failures : StringTable.StringAt2());
        StatusTone tone = added == results.Count && limited == 0 ? StatusTone.Success : added > 0 ? StatusTone.Neutral : StatusTone.Failure;
        return (summary, tone);
    }

    // ===== discovery =====

    /// <summary>Stops the tiles of the view in front and leaves them empty (the stop button, the measuring
    /// script between runs, leaving the playback timeline).</summary>
    private async Task ScanNetworkAsync()
    {
        await ReloadTilesAsync();
        await Task.WhenAll(_tiles.ToArray().Select(DelegateCache2.Instance.StartStreamTaskAlt));
    }

    // ===== paging of the wall and the drawer =====

    /// <summary>Shows the given items on the current grid from its first tile; returns how many were
    /// asked for, and how many of them were opened. Without replace, a tile already showing its item
    /// is left as it is.</summary>
    private async Task<(int, int)> LoadPageAsync(IReadOnlyList<PageItem> items, bool replace)
    {
        var scanner = new ChannelScanner { Owner = this, Items = items, Devices = _tiles.ToArray(), SkipExisting = !replace };
        if (replace)
        {
            await ReloadTilesAsync();
        }
        (PageItem, int)[] placed = items.Select((item, index) => (item, index)).Where(scanner.HasCameraInSlot).ToArray();
        // Tiles the page leaves without an item (an empty slot, or past the page's end) are emptied.
        await Task.WhenAll(scanner.Devices.Where(scanner.IsSlotEmpty).Select(DelegateCache2.Instance.StartStreamTaskAlt));
        await Task.WhenAll(placed.Select(scanner.ProcessItemAsync));
        SaveLiveSession();
        return (items.Count, placed.Length - scanner.FailureCount);
    }

    private Task<(int, int)> LoadPageAsync(IReadOnlyList<DeviceTreeItem> items, bool replace)
    {
        var loader = new DeviceBatchLoader { Owner = this, ChannelGroups = AccessCheck.GetLimits() };
        // Cameras past the licence's cap are refused, as playback refuses them; more items than tiles are paged.
        PageItem[] permitted = items.Where(item => loader.ChannelGroups.FindChannel(item.Camera.Id, GetChannelNumber(item))).Select(loader.BuildModel).ToArray();
        if (permitted.Length < items.Count)
        {
            ShowStatusLine($"{items.Count - permitted.Length}{StringTable.ResourceText5776()}{loader.ChannelGroups.Limit}{StringTable.LimitSuffixText()}", StatusTone.Failure);
            if (permitted.Length == 0)
            {
                return Task.FromResult((items.Count, 0));
            }
        }
        return permitted.Length > LayoutCount ? ShowScanResults(StringTable.StringAt2(), permitted) : LoadPageAsync(permitted, replace);
    }

    /// <summary>Opens page <paramref name="page"/> of the drawer's selected items (playback section).</summary>
    private async Task LoadPageAsync(int page, bool wrap)
    {
        if (selectedItems is not { Length: > 0 } items)
        {
            return;
        }
        int size = Math.Max(1, drawerState.columns);
        int pages = (items.Length + size - 1) / size;
        page = wrap ? (page % pages + pages) % pages : Math.Clamp(page, 0, pages - 1);
        selectedItemCount = page;
        // The page's items open on the drawer's tiles in the range of the whole load; the list stays for paging.
        var context = new BulkPlaybackContext { Window = this, Items = items.Skip(page * size).Take(size).ToArray(), Sources = drawerState.entries.Take(size).ToArray() };
        context.Options = new ItemRange(context.Items.Length);
        await Task.WhenAll(context.Sources.Select(context.SelectPlaybackTask));
        await Task.WhenAll(context.Items.Select(context.LoadSourceAsync));
        RefreshPageLabels();
    }

    /// <summary>Opens page <paramref name="page"/> of the wall's preset items.</summary>
    private async Task ShowPageAsync(int page, bool wrap, bool replace)
    {
        if (presetItems is not { Count: > 0 } items)
        {
            return;
        }
        int size = Math.Max(1, PageSize);
        int pages = (items.Count + size - 1) / size;
        page = wrap ? (page % pages + pages) % pages : Math.Clamp(page, 0, pages - 1);
        selectedPresetIndex = page;
        await LoadPageAsync(items.Skip(page * size).Take(size).ToArray(), replace);
        RefreshPageLabels();
    }

    private void ClearPages()
    {
        presetItems = null;
        selectedPresetIndex = 0;
        lastErrorMessage = null;
        RefreshPageLabels();
    }

    private void ResetPlaybackCounters()
    {
        ++playbackEndTicks;
        ++playbackStartTicks;
        lastFrameTickByCamera.Clear();
        streamStateByCamera.Clear();
        tileStateByCamera.Clear();
    }

    private PageItem FindMatchingCamera(CameraSnapshot snapshot, IReadOnlySet<Guid> restrictions)
    {
        PageItem item = new CameraMatcher2 { Owner = this }.FindMatchingCamera(snapshot);
        return item != null && restrictions.Contains(item.Camera.Id) ? null : item;
    }

    private async Task ActivateLayoutAsync(CameraGroup group)
    {
        // The group's members, in order, fill the wall; members whose camera is gone or whose
        // channel the device no longer has are left out.
        var resolver = new ChannelResolver { Window = this };
        PageItem[] items = group.Members
            .Select((member, index) => resolver.ResolveChannel(member, index))
            .Where(x => x.camera != null && resolver.IsChannelAllowed(x))
            .Select(resolver.CreateTile)
            .Select(tile => tile.Item1)
            .ToArray();
        await SetLayoutCountAsync(Math.Min(group.Layout > 0 ? group.Layout : items.Length, UserSettings.MaxGrid));
        await ShowScanResults(StringTable.BCp() + group.Name + StringTable.lm(), items);
    }

    /// <summary>Lists the presets of the tile again once its control changed them.</summary>
    private async Task ReloadProfilesAsync(CameraTile tile, global::Core.ICameraControl control)
    {
        if (!ReferenceEquals(tile.Control, control))
        {
            return;
        }
        pendingSwapRequest = null;
        await LoadPtzPresetsAsync(tile);
    }

    private async Task LoadStateAsync()
    {
        await TryRestoreLiveSession();
    }

    private async Task ShowDefaultTileAsync()
    {
        await ReloadTilesAsync();
        await LoadStateAsync();
    }

    private async Task RefreshStatusAsync()
    {
        await TaskExtensions2.RunAllAsync(managedNodes.Where(item => !item.IsPlaceholder).ToArray(), item => ConnectDeviceAsync(item, true), UserSettings.StartupParallel);
        RefreshSummary();
    }

    private async Task LoadDevicesAsync()
    {
        // Stops every tile and waits for it, so no stream or worker outlives the window.
        await Task.WhenAll(AllTiles.Select(tile => tile.CloseAsync()));
    }

    // ===== playback =====

    private async Task<bool> TryStartPlaybackAsync(DeviceTreeItem item, CameraTile tile, DateTimeOffset start, DateTimeOffset end,
        Func<Task> startTogether, bool replace)
    {
        int channel = GetChannelNumber(item);
        if (!AccessCheck.A().A(item.Camera.Id, channel))
        {
            ApplyPlaybackStatus(tile, AccessCheck.A(AccessCheck.A()), true);
            return false;
        }
        try
        {
            if (replace)
            {
                await tile.DisconnectAsync();
            }
            await tile.StartPlaybackAsync(item.Camera, channel, start, end, null, GetDisplayName(item));
            tileStateByCamera[tile] = new PlaybackItem(item, start, end, start, false);
            if (startTogether != null)
            {
                // Tiles of one load wait for each other and then all go to the start, so their
                // clocks run together.
                await startTogether();
                await tile.SeekToTimeAsync(start);
            }
            item.SetPlaybackNotice(StringTable.StringAt2(), false);
            return true;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            item.SetPlaybackNotice(DescribeException(ex));
            ApplyPlaybackStatus(tile, DescribeException(ex), true);
            return false;
        }
    }

    /// <summary>Empties a tile past the loaded sources once a seek running on it is done, unless a later load
    /// gave the tile a newer counter value meanwhile.</summary>
    private async Task RunVideoStart(CameraTile tile)
    {
        var context = new ItemContext { Entry = tile, Timestamp = bitrateByCamera.GetValueOrDefault(tile) };
        await WaitForTileLockAsync(tile);
        if (HasMatchingTimestamp(ref context))
        {
            await tile.ClearAsync();
        }
    }

    private async Task<bool> SeekPlaybackAsync(CameraTile tile, long version)
    {
        if (!tileStateByCamera.TryGetValue(tile, out PlaybackItem item) || version != playbackStartTicks)
        {
            return false;
        }
        await tile.SeekToTimeAsync(item.At);
        if (item.Paused)
        {
            await tile.SetPausedAsync(true);
        }
        return version == playbackStartTicks;
    }

    private async Task StopPlaybackAsync(CameraTile tile)
    {
        // A seek running on the tile ends first; the tile's saved entry stays for its restart.
        await WaitForTileLockAsync(tile);
        streamStateByCamera.Remove(tile);
        await tile.DisconnectAsync();
    }

    /// <summary>The given playback tiles (the timer's drawer tiles with no picture, or a tile whose picture froze) are
    /// stopped, opened again in their saved range and brought back to their saved position, unless a newer sync placed them meanwhile.</summary>
    private async void RecoverStalledPlayback(IEnumerable<CameraTile> candidates)
    {
        var selector = new SourceSelector { Window = this, Token6 = playbackStartTicks };
        (CameraTile, PlaybackItem)[] stalled = candidates
            .Where(tile => tile.IsDevicePlayback && tileStateByCamera.ContainsKey(tile))
            .Select(selector.PairWithOption)
            .ToArray();
        if (stalled.Length == 0)
        {
            return;
        }
        try
        {
            selector.Excluded = await Task.WhenAll(stalled.Select(pair => StopPlaybackAndCheckFramesAsync(pair.Item1, selector.Token6)));
            (CameraTile, PlaybackItem)[] restarted = (await Task.WhenAll(stalled.Where(selector.IsNotExcluded).Select(selector.LoadOptionAsync)))
                .Where(pair => pair.Item1 != null)
                .ToArray();
            // The restart saved its range from the start; the seek goes to the position saved before it.
            foreach ((CameraTile tile, PlaybackItem item) in restarted)
            {
                tileStateByCamera[tile] = item;
            }
            await Task.WhenAll(restarted.Select(selector.CheckSourceAsync));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            ShowError(ex);
        }
    }

    private async Task SendPlaybackCommandAsync(CameraTile tile, string command, double value)
    {
        var handler = new CameraCommandHandler { CommandName = command, Delay = value, Owner = this };
        await handler.RunAsync(tile);
    }

    /// <summary>Keeps each playing tile's position, so the drawer can be reopened where it was.</summary>
    private async Task RefreshPlaybackAsync()
    {
        foreach (CameraTile tile in drawerState.entries.Where(tile => tile.IsDevicePlayback).ToArray())
        {
            if (tileStateByCamera.TryGetValue(tile, out PlaybackItem item))
            {
                tileStateByCamera[tile] = new PlaybackItem(item.Source, item.Start, item.End, tile.PlaybackClock, tile.IsPlaybackPaused);
            }
        }
        await Task.CompletedTask;
    }

    private void HandlePlaybackProgress(CameraTile tile, PlaybackStatus status)
    {
        if (!status.PlaybackActive || status.PlaybackTimeUnix <= 0)
        {
            return;
        }
        DateTimeOffset at = DateTimeOffset.FromUnixTimeSeconds(status.PlaybackTimeUnix);
        if (tileStateByCamera.TryGetValue(tile, out PlaybackItem item))
        {
            tileStateByCamera[tile] = new PlaybackItem(item.Source, item.Start, item.End, at, tile.IsPlaybackPaused);
        }
        if (ReferenceEquals(tile, PlaybackAnchor) && !pendingSeekRequest.HasValue && !KeepPlayheadVisible(at))
        {
            RefreshPlayhead();
        }
        // Motion-only playback: footage without motion is skipped to the next motion segment, once per target.
        if (ReferenceEquals(tile, PlaybackAnchor) && MotionOnly && FindNextSegmentStart(at) is { } next && next > at && pendingRetryTime != next)
        {
            _ = LoadRecordingsAsync(next, tile, false, null, null, null);
        }
    }

    private void UpdatePlaybackNotice(CameraTile tile, string text)
    {
        if (tileStateByCamera.TryGetValue(tile, out PlaybackItem item))
        {
            item.Source.SetPlaybackNotice(text, false);
        }
        ApplyPlaybackStatus(tile, text, false);
    }

    private async Task RunSessionAsync()
    {
        // A day picked in the calendar: the day pulses and the calendar closes, the time fields keep
        // their text and the range is read again.
        await PulseSelectedCalendarDayAsync();
        await LoadRecordingSegmentsAsync();
        if (TryGetTimeRange(out DateTimeOffset from, out DateTimeOffset to) && drawerState.entries.Any(tile => tile.IsPlayback))
        {
            lastRefreshTime = from;
            lastSnapshotTime = to;
            await new PlaybackRefresher { Window = this, Date = from }.RefreshNow();
        }
    }

    // ===== timeline hover =====

    private void UpdateSliderHover(double x)
    {
        var (start, end) = GetVisibleRange();
        if (end <= start)
        {
            HideHoverPreview();
            return;
        }
        double fraction = Math.Clamp((x - 7d) / Math.Max(1d, SeekSlider.ActualWidth - 14d), 0d, 1d);
        DateTimeOffset at = start + (end - start) * fraction;
        PositionTimeLabel(at, x);
        lastZoomPosition = (at, x);
        ScrubPreview.Visibility = Visibility.Visible;
        _ = RefreshPreviewAsync(false);
    }

    private void PositionTimeLabel(DateTimeOffset at, double? x)
    {
        cursorTimeText.Text = at.ToString(StringTable.Nx());
        cursorBorder.Visibility = Visibility.Visible;
        double left = x ?? 7d + SeekSlider.Value * Math.Max(1d, SeekSlider.ActualWidth - 14d);
        cursorBorder.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        Canvas.SetLeft(cursorBorder, Math.Clamp(left - cursorBorder.DesiredSize.Width / 2d, 0d,
            Math.Max(0d, overlayCanvas.ActualWidth - cursorBorder.DesiredSize.Width)));
    }

    private void HideHoverPreview()
    {
        lastZoomPosition = null;
        cursorBorder.Visibility = Visibility.Collapsed;
        if (!isExporting)
        {
            ScrubPreview.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>The playhead moved: the time label follows it, and the scrub preview follows unless the mouse
    /// is showing another time.</summary>
    private void Bj()
    {
        if (lastZoomPosition.HasValue)
        {
            return;
        }
        var (start, end) = GetVisibleRange();
        if (end > start && PlaybackAnchor is { } anchor)
        {
            PositionTimeLabel(anchor.PlaybackClock, null);
        }
    }

    /// <summary>Shows the picture under the hover time: a marker's own picture, the frame of a tile playing
    /// that moment, or a frame the recorder returns for it.</summary>
    private async Task RefreshPreviewAsync(bool clear)
    {
        if (clear || lastZoomPosition is not { } anchor)
        {
            frameSource?.Dispose();
            frameSource = null;
            thumbnailImage = null;
            return;
        }
        var loader = new PictureLoader { Anchor = anchor };
        TimeSpan near = (GetVisibleRange().End - GetVisibleRange().Start) / 100;
        loader.Source5 = exportPresets.FirstOrDefault(marker => marker.Picture != null && (marker.At - anchor.Item1).Duration() <= near);
        if (!await frameLock.WaitAsync(0))
        {
            return;
        }
        try
        {
            byte[] bytes;
            if (loader.Source5 != null)
            {
                bytes = await Task.Run(loader.ReadPictureBytes);
            }
            else if (!timelineSegments.Any(loader.ContainsAnchor) || GetSelectedDevices().FirstOrDefault() is not { } device)
            {
                return;
            }
            else
            {
                int channel = GetChannelNumber(device);
                var key = (device.Camera.Id, channel, anchor.Item1.ToUnixTimeSeconds() / 10);
                if (!frameCacheByKey.TryGetValue(key, out bytes))
                {
                    frameSource ??= new ProbeResult(device.Camera);
                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
                    bytes = await frameSource.GetSnapshotAsync(channel, anchor.Item1, true, timeout.Token);
                    frameCacheByKey[key] = bytes;
                }
            }
            // The mouse moved on while the picture loaded: the newer position loads its own.
            if (lastZoomPosition != anchor || bytes == null || bytes.Length == 0)
            {
                return;
            }
            var image = new BitmapImage();
            image.BeginInit();
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.StreamSource = new MemoryStream(bytes);
            image.EndInit();
            thumbnailImage = new Image { Source = image, Stretch = System.Windows.Media.Stretch.Uniform };
            ScrubPreview.Child = thumbnailImage;
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or OperationCanceledException or NotSupportedException)
        {
            ScrubPreview.Child = null;
        }
        finally
        {
            frameLock.Release();
        }
    }

    // ===== closing =====

    private bool ConfirmExit()
    {
        // Recording tiles or running downloads are lost on exit, so the user is asked first.
        CameraTile[] recording = AllTiles.Where(DelegateCache2.Instance.IsStreamRecording).ToArray();
        if (recording.Length == 0 && PendingDownloads == 0)
        {
            return true;
        }
        return ConfirmStopStreams(recording, StringTable.ResourceText5829());
    }

    private Task<bool> ConfirmCloseAsync()
    {
        if (PendingDownloads == 0)
        {
            return Task.FromResult(true);
        }
        bool close = MessageDialog.Confirm(this, $"{StringTable.ResourceText5877()}{PendingDownloads}{StringTable.ResourceText5878()}", StringTable.atC());
        if (close)
        {
            CancelAllDownloads();
        }
        return Task.FromResult(close);
    }

    private void SaveWindowPlacement()
    {
        nint handle = new WindowInteropHelper(this).Handle;
        if (handle == 0)
        {
            return;
        }
        var placement = new WindowPlacement { Flags = Marshal.SizeOf<WindowPlacement>() };
        if (!GetWindowPlacement(handle, ref placement))
        {
            return;
        }
        NativeRect bounds = placement.Bounds;
        // showCmd 3 is SW_SHOWMAXIMIZED; the normal bounds are kept so a maximized window restores to them.
        var saved = new SavedWindowPlacement(bounds.Left2, bounds.Top2, bounds.Right2, bounds.Bottom2, placement.Mode == 3);
        if (!saved.IsValid)
        {
            return;
        }
        try
        {
            string temp = WindowPlacementPath + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(saved));
            File.Move(temp, WindowPlacementPath, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            App.Audit.Write(StringTable.LocalAppStart(), StringTable.StringAt299(), null, ex.GetType().Name, null, null);
        }
    }

    /// <summary>The window reopens where it was closed: the saved placement is applied before it shows.</summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        cachedPlacement = ReadWindowPlacement();
        if (cachedPlacement is { } placement)
        {
            SetWindowPlacement(new WindowInteropHelper(this).Handle, ref placement);
        }
    }

    private static WindowPlacement? ReadWindowPlacement()
    {
        try
        {
            if (!File.Exists(WindowPlacementPath))
            {
                return null;
            }
            SavedWindowPlacement saved = JsonSerializer.Deserialize<SavedWindowPlacement>(File.ReadAllText(WindowPlacementPath));
            if (saved is not { IsValid: true })
            {
                return null;
            }
            // showCmd 3 is SW_SHOWMAXIMIZED, 1 SW_SHOWNORMAL; the bounds are the normal ones either way.
            return new WindowPlacement
            {
                Flags = Marshal.SizeOf<WindowPlacement>(),
                Mode = saved.Maximized ? 3 : 1,
                Bounds = new NativeRect { Left2 = saved.Left, Top2 = saved.Top, Right2 = saved.Right, Bottom2 = saved.Bottom },
            };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    // ===== header and buttons =====

    private void ScheduleHeaderMeasure()
    {
        var context = new HeaderLayoutContext { Owner = this, Version = ++lastSelectedIndex };
        ApplyHeaderDensity(HeaderDensity.Normal);
        Dispatcher.BeginInvoke(new Action(context.UpdateHeaderLayout), DispatcherPriority.Loaded);
    }

    private void OnCancelKeyDown(object sender, KeyEventArgs e)
    {
        addCancelSource?.Cancel();
    }

    private void OnCancelFocusLost(object sender, KeyboardFocusChangedEventArgs e)
    {
        addCancelSource?.Cancel();
    }

    /// <summary>The tile menu's "select" item: the selected tree device goes to the selected tile.</summary>
    private async void OnCommandClicked(object sender, RoutedEventArgs e)
    {
        if (SelectedDeviceItem is not { } item)
        {
            ShowInfoStatus(StringTable.ResourceText5986());
            return;
        }
        try
        {
            await ConnectDeviceAsync(item);
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
    }

    /// <summary>The window is shown: the start-up work runs once.</summary>
    private void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        CompleteStartup();
    }

    // ===== downloads =====

    private bool CanStartOperation(CameraSourceKey job) => !pendingOperations.Values.Any(new CanStartMatcher { Target = job }.MatchesCamera);

    // ===== settings and backup =====

    /// <summary>The settings window saved its values: the window takes up the ones it shows.</summary>
    private void ApplySettingsChanges()
    {
        ThemeManager.ApplyTheme(ThemeManager.IsDark);
        UpdateThemeButton();
        ScheduleHeaderMeasure();
        ApplyAutoStreamSetting();
        UpdatePtzControls();
    }

    /// <summary>Exports the backup archive of the cameras, their passwords, the settings files and the AI data
    /// for the settings window, encrypted with the password the user gives; returns the failure text, or null
    /// when it was written or cancelled.</summary>
    private async Task<string> ResolveTitleAsync(Window owner)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = StringTable.ResourceText5828(),
            Filter = StringTable.BackupFileFilter(),
            FileName = $"{StringTable.BbJ()}{DateTime.Now.ToString(StringTable.LY())}",
            DefaultExt = global::Devices.BackupFiles.BackupExtension,
        };
        if (dialog.ShowDialog(owner) != true) return null;

        var passwordDialog = new PasswordDialog(StringTable.ResourceText5828(), true, 8, StringTable.PasswordPrompt(), null) { Owner = owner };
        if (await DialogHost.ShowOwnedDialogAsync(passwordDialog, owner) != true) return null;

        var export = new ExportBuilder
        {
            Cameras = cameras.ToArray(),
            GroupName = typeof(MainWindow).Assembly.GetName().Version?.ToString() ?? string.Empty,
            RulesPath = AiRulesPath,
            // ExportBuilder hands this to BackupFiles.Serialize as the archive password.
            OutputPath = passwordDialog.Value,
            Credentials = cameras.Select(camera => new global::Devices.CameraCredential(camera.Id, camera.Username, camera.Password)).ToArray(),
            Faces = new global::Attendance.FaceProfileStore(StoragePaths.Data).Load(),
        };
        try
        {
            byte[] bytes = await Task.Run(export.BuildExport);
            await File.WriteAllBytesAsync(dialog.FileName, bytes);
            App.Audit.Write(StringTable.ResourceText5836(), StringTable.ResourceText4139(), null, null, export.Cameras.Length.ToString(CultureInfo.InvariantCulture), null);
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            return StringTable.StringAt1286() + DescribeException(ex);
        }
    }

    /// <summary>The AI rules file the backup carries: ResultStore's own file in the AI data.</summary>
    private static string AiRulesPath => new global::Attendance.ResultStore(StoragePaths.Data).FilePath;

    /// <summary>Writes a backup back: its settings files into the data root, the camera list with the saved
    /// passwords, and the AI rules, faces and attendance; the hardware settings given in
    /// <paramref name="keep"/> are written over the restored ones.</summary>
    private void ApplySessionArchive(global::Devices.BackupSnapshot archive, string root, bool replaceCameras, UserSettings.SettingsValues keep)
    {
        global::Devices.BackupFiles.Restore(root ?? App.DataRoot, archive);
        if (replaceCameras)
        {
            var passwords = (archive.Credentials ?? Array.Empty<global::Devices.CameraCredential>()).ToDictionary(credential => credential.CameraId);
            cameraStore.Save(archive.Cameras.Select(camera => passwords.TryGetValue(camera.Id, out var credential)
                ? camera with { Username = credential.Username, Password = credential.Password }
                : camera));
        }
        // The restored preferences become the current ones (the kept hardware settings go over them)
        // before the AI data is written, so it goes to the AI folder they name.
        string restoredPath = Path.Combine(root ?? App.DataRoot, UserSettings.SettingsFileName);
        if (File.Exists(restoredPath) && UserSettings.ParseSettings(File.ReadAllText(restoredPath)) is { } restored)
        {
            if (keep != null) UserSettings.Save(UserSettings.CopyHardwareSettings(restored, keep));
            else UserSettings.SetCurrent(restored);
        }
        if (archive.AiRules != null)
        {
            File.WriteAllText(AiRulesPath, archive.AiRules);
        }
        if (archive.AiFaces != null)
        {
            new global::Attendance.FaceProfileStore(StoragePaths.Data).Save(archive.AiFaces);
        }
        if (archive.AiAttendance != null)
        {
            File.WriteAllText(Path.Combine(StoragePaths.Data, StringTable.AttendanceFileName()), archive.AiAttendance);
        }
    }

    private sealed class TilePlayers
    {
        private readonly CameraTile[] tiles;

        public TilePlayers(CameraTile[] tiles) => this.tiles = tiles;

        /// <summary>Stops every tile's player on the thread pool, waiting at most <paramref name="timeout"/>.</summary>
        internal void StopAll(TimeSpan timeout)
        {
            var players = tiles.Select(tile => tile.Player).Where(player => player != null).ToArray();
            Task.Run(() =>
            {
                foreach (var player in players)
                {
                    player.Stop();
                }
            }).Wait(timeout);
        }
    }

    // ===== closure-like contexts =====

    private sealed class ButtonContext
    {
        public MainWindow Window;
        public CameraConfig Camera5;

        /// <summary>Shows every channel of the camera on the wall from its first tile.</summary>
        internal async Task ProcessCameraAsync()
        {
            DeviceTreeItem item = Window.FindTreeItem(Camera5.Id) ?? throw new InvalidOperationException(StringTable.ResourceText5770());
            await Window.ExpandDeviceAsync(item, 0);
        }
    }

    private sealed class CameraListState
    {
        public IReadOnlyList<CameraEntry> Profiles;

        internal bool IsTokenUnused(int token) =>
            !Profiles.Any(entry => entry.Token == token.ToString(CultureInfo.InvariantCulture));
    }

    private sealed class DeviceFilterState
    {
        public IReadOnlyList<(string, bool, string)> Results;

        internal bool HasMatchingResult(CameraConfig camera) => Results.Any(result => result.Item2 && result.Item1 == camera.Name);
    }

    private sealed class ConfigIdFilter
    {
        public HashSet<Guid> ConfigIds;

        internal bool IsLiveConfigured(CameraTile tile) => tile.Config != null && !tile.IsPlayback && ConfigIds.Contains(tile.Config.Id);
    }

    /// <summary>The (camera, channel) pairs a batch covers.</summary>
    /// <summary>One channel of a camera for the group editor: its number, stream, name and whether it is online.</summary>
    internal sealed record ChannelEntry(CameraConfig Camera, int Channel, bool Substream, string Name, bool Online);

    /// <summary>The start gate of one batch of playback tiles: each tile arrives once it has opened, and all
    /// go on together when the last one arrives (or after ten seconds, so a failed tile holds none back).</summary>
    private sealed class ItemRange
    {
        private readonly TaskCompletionSource ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private int remaining;

        public ItemRange(int count)
        {
            remaining = count;
            if (count <= 0)
            {
                ready.TrySetResult();
            }
        }

        internal async Task ArriveAsync()
        {
            if (Interlocked.Decrement(ref remaining) <= 0)
            {
                ready.TrySetResult();
            }
            await Task.WhenAny(ready.Task, Task.Delay(TimeSpan.FromSeconds(10)));
        }
    }

    [Flags]
    private enum PlaybackRangeError
    {
        None = 0,
        Date = 1,
        Start = 2,
        End = 4,
    }

    private sealed record PlaybackRange(DateTimeOffset Start, DateTimeOffset End, PlaybackRangeError Errors);

    /// <summary>Reads the playback range from the picked day and the two time fields.</summary>
    private static class PlaybackRangeParser
    {
        /// <summary>Every field that fails is flagged: no day, a time that does not parse, or an end not after
        /// the start. An end later than <paramref name="now"/> is cut to it.</summary>
        internal static PlaybackRange Parse(DateTime? day, string startText, string endText, DateTimeOffset now)
        {
            PlaybackRangeError errors = PlaybackRangeError.None;
            if (day is not { } date)
            {
                errors |= PlaybackRangeError.Date;
                date = now.LocalDateTime.Date;
            }
            if (!TimeSpan.TryParseExact(startText?.Trim(), StringTable.auo(), CultureInfo.InvariantCulture, out TimeSpan startTime))
            {
                errors |= PlaybackRangeError.Start;
            }
            if (!TimeSpan.TryParseExact(endText?.Trim(), StringTable.auo(), CultureInfo.InvariantCulture, out TimeSpan endTime))
            {
                errors |= PlaybackRangeError.End;
            }
            DateTimeOffset start = new DateTimeOffset(date.Date + startTime);
            DateTimeOffset end = new DateTimeOffset(date.Date + endTime);
            if (end > now)
            {
                end = now;
            }
            if (start >= now)
            {
                errors |= PlaybackRangeError.Start;
            }
            else if ((errors & (PlaybackRangeError.Start | PlaybackRangeError.End)) == 0 && end <= start)
            {
                errors |= PlaybackRangeError.End;
            }
            return new PlaybackRange(start, end, errors);
        }
    }

    /// <summary>A mark set on a camera's recording: when, by whom, on which channel, with a note.</summary>
    internal sealed record Marker(Guid Id, DateTime At, string By, Guid Camera, string CameraName, int Channel, string Note);

    /// <summary>The marks, one JSON file in the data root.</summary>
    private static string MarksPath => Path.Combine(App.DataRoot, "marks.json");

    private static IReadOnlyList<Marker> ReadMarks()
    {
        return File.Exists(MarksPath) ? JsonSerializer.Deserialize<Marker[]>(File.ReadAllBytes(MarksPath)) ?? Array.Empty<Marker>() : Array.Empty<Marker>();
    }

    private static void WriteMarks(IEnumerable<Marker> marks)
    {
        string temp = MarksPath + ".tmp";
        File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(marks.ToArray()));
        File.Move(temp, MarksPath, true);
    }

    /// <summary>The marks of these channels in the range, as bookmark ticks of the timeline.</summary>
    private static IEnumerable<TimelineMarker> ReadMarkers(IReadOnlyList<(Guid, int)> channels, DateTimeOffset from, DateTimeOffset to)
    {
        return ReadMarks()
            .Where(mark => channels.Contains((mark.Camera, mark.Channel)) && new DateTimeOffset(mark.At) >= from && new DateTimeOffset(mark.At) <= to)
            .Select(mark => new TimelineMarker(new DateTimeOffset(mark.At), mark.Note, null, true));
    }

    internal sealed partial class CameraMarksWindow
    {
        private void LoadMarks()
        {
            try
            {
                DataGridHelper.SyncCollection(marks, ReadMarks().OrderByDescending(mark => mark.At).Select(mark => new MarkItem(mark)), static item => item.Mark.Id, true);
                StatusText.SetStatus(statusText, StringTable.StringAt2(), StatusTone.Neutral, true);
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
            {
                StatusText.SetStatus(statusText, MainWindow.DescribeException(ex), StatusTone.Failure, true);
            }
        }

        /// <summary>Deletes the mark after the user confirms it.</summary>
        private Task ConfirmMarkActionAsync(MarkItem item)
        {
            if (MessageDialog.Confirm(this, $"{item.Camera}{StringTable.StringAt11()}{item.When}", StringTable.DeleteConfirmTitle()))
            {
                WriteMarks(ReadMarks().Where(mark => mark.Id != item.Mark.Id));
                LoadMarks();
            }
            return Task.CompletedTask;
        }

        private Task ActivateMarkAsync(MarkItem item)
        {
            OpenMarkDetail(item);
            return Task.CompletedTask;
        }
    }

    // ===== diagnostics and the timeline's own handlers =====

    /// <summary>This program's processes (the window and its SDK workers, the same executable) with their
    /// memory, handles, written bytes and CPU time so far.</summary>
    private static IReadOnlyList<ProcessInfo> FindMatchingProcesses()
    {
        using var self = System.Diagnostics.Process.GetCurrentProcess();
        var found = new List<ProcessInfo>();
        foreach (var process in System.Diagnostics.Process.GetProcessesByName(self.ProcessName))
        {
            using (process)
            {
                try
                {
                    ulong written = GetProcessIoCounters(process.Handle, out ProcessIoCounters counters) ? counters.Word4 : 0UL;
                    found.Add(new ProcessInfo(process.ProcessName, process.Id, process.PrivateMemorySize64 / 1048576d,
                        process.WorkingSet64 / 1048576d, process.HandleCount, process.Threads.Count, written,
                        process.TotalProcessorTime.TotalMilliseconds));
                }
                catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
                {
                    // The process ended or is not ours to read.
                }
            }
        }
        return found;
    }

    /// <summary>A tile and the bitrate sample it is compared against.</summary>
    private struct ItemContext
    {
        public CameraTile Entry;
        public long Timestamp;
    }

    /// <summary>The slider's thumb is being dragged: the scrub preview follows it until the drag ends.</summary>
    private void BeginSliderDrag()
    {
        isExporting = true;
        UpdateSliderHover(7d + SeekSlider.Value * Math.Max(1d, SeekSlider.ActualWidth - 14d));
    }

    /// <summary>Refreshes what depends on the pointer and the selection once pending input has run.</summary>
    private Task RefreshAsync()
    {
        RefreshCommandStates();
        UpdateSelectAllState();
        UpdateSelectAllTickState();
        return Task.CompletedTask;
    }

    /// <summary>After detections were changed elsewhere (the detection panel), redraws the timeline and its event marks.</summary>
    internal Task StartupAsync()
    {
        RedrawTimeline();
        return Task.CompletedTask;
    }
}
