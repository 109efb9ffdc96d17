/*
 * Drives device operations from the main window: it lists a camera's PTZ presets into a picker,
 * loads a chosen day's recording segments and markers onto the timeline, restarts cameras after
 * the user confirms, and re-probes devices that need reconnecting on a timer. The timeline loads
 * share timelineZoomLevel as a version counter. LoadRecordingSegmentsAsync increments it and hands
 * the value to LoadThumbnailsAsync, and each load drops its results if the counter has moved or a
 * drag is in progress. Offline polling uses isPopupOpen to prevent overlapping passes and steps
 * through OfflinePollIntervals.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using App.Cameras;
using App.Charting;
using App.Licensing;
using App.Recovery;
using CaltaRio.Core;
using Localization;
using Microsoft.Data.Sqlite;
using Playback;
using Support;

namespace CaltaRio.App;

public partial class MainWindow : Window
{
    private async Task<IReadOnlyList<CameraEntry>> LoadPtzPresetsAsync(CameraTile tile)
    {
        var state = new CameraListState();
        // The permission demand and the 10-second token are set up before any request goes out.
        AccessGuard.Demand(StringTable.PtzPermission());
        using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
        {
            // The device key is captured before the await so the code can tell afterwards whether
            // the tile or its device changed while the request was running.
            var requestKey = GetDeviceKey(tile);
            state.Profiles = await presetClient.ListPresetsAsync(tile.ProfileToken, cts.Token);
            // If the active PTZ tile or its device changed, the list is returned without touching
            // the combo box, so a stale result never replaces newer content.
            if (PtzTile != tile || GetDeviceKey(tile) != requestKey)
            {
                return state.Profiles;
            }

            List<CameraEntry> items = state.Profiles.ToList();
            // With fewer than 32 presets, one extra entry is offered for the first number from 1
            // to 255 that IsTokenUnused accepts. FirstOrDefault yields 0 when no number qualifies,
            // which the > 0 check filters out.
            if (state.Profiles.Count < 32)
            {
                int freeToken = Enumerable.Range(1, 255).FirstOrDefault(state.IsTokenUnused);
                if (freeToken > 0)
                {
                    items.Add(new CameraEntry(freeToken.ToString(CultureInfo.InvariantCulture), $"{StringTable.PresetNamePrefix()}{freeToken}{StringTable.PresetNameSuffix()}"));
                }
            }

            timeComboBox.ItemsSource = items;
            timeComboBox.SelectedIndex = items.Count > 0 ? 0 : -1;
            pendingSwapRequest = requestKey;
            // With no presets the message carries no tone (null). Otherwise it shows the preset
            // count and the tile name with the Success tone.
            ShowStatusLine(
                state.Profiles.Count <= 0
                    ? string.Concat(tile.DisplayName, StringTable.ResourceText5794())
                    : $"{StringTable.ResourceText5739()}{state.Profiles.Count}{StringTable.ResourceText5795()}{tile.DisplayName}{StringTable.PresetStatusSuffix()}",
                state.Profiles.Count <= 0 ? null : (StatusTone?)StatusTone.Success);
            return state.Profiles;
        }
    }

    private async Task LoadThumbnailsAsync(IReadOnlyList<(Guid, int)> channels, DateTimeOffset from, DateTimeOffset to, int version)
    {
        var snapshot = new RangeSnapshot();
        snapshot.Ranges = channels;
        snapshot.Start4 = from;
        snapshot.End2 = to;
        // With no channels, the markers are cleared and no redraw happens here.
        if (snapshot.Ranges.Count == 0)
        {
            exportPresets = Array.Empty<TimelineMarker>();
            return;
        }

        List<TimelineMarker> markers = ReadMarkers(snapshot.Ranges, snapshot.Start4, snapshot.End2).ToList();
        if (FeatureFlags.IsEnabled)
        {
            try
            {
                // Stored markers are read on the thread pool only when the feature flag is on. IO,
                // InvalidOperation and Sqlite failures are audited by type name, and the markers
                // from ReadMarkers are still used.
                markers.AddRange(await Task.Run(snapshot.ReadStoredMarkers));
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidOperationException || ex is SqliteException)
            {
                App.Audit.Write(StringTable.ResourceText5796(), StringTable.StringAt299(), null, ex.GetType().Name, null, null);
            }
        }

        // A newer load or an active drag makes this result stale, so it is discarded.
        if (version != timelineZoomLevel || isDragInProgress)
        {
            return;
        }
        exportPresets = markers.OrderBy(DelegateCache2.Instance.GetBookmarkTime).ToArray();
        RedrawTimeline();
    }

    private async Task RunProblemFixAsync(IReadOnlyList<CameraConfig> cameras)
    {
        var filter = new DeviceFilterState();
        // Nothing happens for an empty list or when StopTileTasks returns true.
        if (cameras.Count == 0 || StopTileTasks(cameras))
        {
            return;
        }

        string names = string.Join(StringTable.StringAt198(), cameras.Select(DelegateCache2.Instance.BuildCameraDisplay));
        // One camera is named directly. Several are described by their count, and their joined
        // names are appended to the message.
        string subject = cameras.Count != 1
            ? string.Concat(cameras.Count.ToString(), StringTable.StringAt284())
            : cameras[0].Name;
        string message = $"{StringTable.ResourceText5797()}{subject}{StringTable.ResourceText5798()}{(cameras.Count > 1 ? string.Concat(names, StringTable.RestartListSuffix()) : StringTable.StringAt2())}{StringTable.ResourceText5799()}";
        // No is the default button, and any answer other than Yes cancels.
        if (MessageDialog.Show(this, message, StringTable.RestartTitle(), MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No, null, null, null) != MessageBoxResult.Yes)
        {
            return;
        }

        filter.Results = await ExecuteOperationAsync(cameras, StringTable.RestartOperationName(), DelegateCache2.Instance.ProbeCameraLive, StringTable.ResourceText5800());
        // Only cameras that HasMatchingResult accepts lose their cached state and session. Their
        // health becomes Restarting at the current time, keeping the previous Info and Channels.
        foreach (CameraConfig camera in cameras.Where(filter.HasMatchingResult))
        {
            cameraStateById.Remove(camera.Id);
            CloseCameraSession(camera.Id);
            UpdateDeviceHealth(camera, GetAlarmCount(camera.Id), new DeviceHealth(DeviceHealthState.Restarting, DateTime.Now, null, GetDeviceHealth(camera.Id).Info, GetDeviceHealth(camera.Id).Channels, 0));
        }
        ShowScanResults(StringTable.RestartResultsTitle(), filter.Results);
    }

    private async void OnRestartDeviceClick(object sender, RoutedEventArgs e)
    {
        // The button activity scope stays open across the whole awaited restart.
        using (ButtonActivity.Begin(sender as Button, true))
        {
            CameraConfig camera = GetCameraFromContext(sender);
            if (camera == null)
            {
                return;
            }
            await RunProblemFixAsync(new SingleItemList<CameraConfig>(camera));
        }
    }

    private async Task PollOfflineDevicesAsync()
    {
        // Polling is skipped while a pass is already running, when no timer exists, or once
        // shutdown has begun.
        if (isPopupOpen || offlinePollTimer == null || shutdownSource.IsCancellationRequested)
        {
            return;
        }
        isPopupOpen = true;
        // The timer is stopped for the pass so a tick cannot start a second pass while this one
        // awaits.
        offlinePollTimer.Stop();
        try
        {
            var probe = new DeviceProbe();
            probe.Owner = this;
            DeviceTreeItem[] pending = managedNodes.Where(NeedsReconnect).ToArray();
            if (pending.Length == 0)
            {
                // With nothing pending, the last interval is used next time. The finally block
                // still restarts the timer.
                offlinePollStep = OfflinePollIntervals.Length - 1;
                return;
            }
            // The counter is reset so the audit entry reports this pass only, as the count over
            // pending.Length.
            probe.Count3 = 0;
            await TaskExtensions2.RunAllAsync(pending, probe.ProbeDeviceAsync, UserSettings.StartupParallel);
            App.Audit.Write(StringTable.AuditCategoryDevices(), StringTable.ResourceText5704(), null, $"{probe.Count3}{StringTable.StringAt283()}{pending.Length}", null, null);
            // Each completed pass advances one interval step, capped at the last entry.
            offlinePollStep = Math.Min(offlinePollStep + 1, OfflinePollIntervals.Length - 1);
        }
        finally
        {
            isPopupOpen = false;
            if (!shutdownSource.IsCancellationRequested)
            {
                offlinePollTimer.Interval = OfflinePollIntervals[offlinePollStep];
                offlinePollTimer.Start();
            }
        }
    }

    private async Task LoadRecordingSegmentsAsync()
    {
        var fetch = new SegmentFetchContext();
        // Incrementing the version invalidates any load still in flight.
        int version = ++timelineZoomLevel;
        // The timeline is cleared before the checks, so an early return leaves it empty.
        timelineSegments = Array.Empty<TimeRange>();
        exportPresets = Array.Empty<TimelineMarker>();
        RedrawTimeline();
        DeviceTreeItem[] selected = GetSelectedDevices();
        if (selected.Length == 0 || !AccessGuard.IsAllowed(StringTable.PlaybackPermission()))
        {
            return;
        }
        DateTime? day = dateCalendar.SelectedDate;
        if (!day.HasValue)
        {
            return;
        }
        DateTime date = day.GetValueOrDefault();
        // The range runs from the selected day's start to the next day's start, clipped to now.
        // Today at 14:30 gives 00:00–14:30. A future day makes To <= From and returns.
        fetch.From = new DateTimeOffset(date.Date);
        fetch.To = new DateTimeOffset(date.Date.AddDays(1.0));
        if (fetch.To > DateTimeOffset.Now)
        {
            fetch.To = DateTimeOffset.Now;
        }
        if (fetch.To <= fetch.From)
        {
            return;
        }

        (CameraConfig, int[])[] cameras = selected
            .GroupBy(DelegateCache2.Instance.GetItemCameraId)
            .Select(DelegateCache2.Instance.BuildChannelTuple)
            .ToArray();
        // Marker loading is started without awaiting and relies on the same version check.
        _ = LoadThumbnailsAsync(cameras.SelectMany(DelegateCache2.Instance.GetPairSecond).ToArray(), fetch.From, fetch.To, version);
        RecordingSegmentsLoading = true;
        try
        {
            // The timeout is 30 s plus 3 s per unit summed over the cameras. A sum of 4 gives 42
            // s.
            using (fetch.Cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(30 + 3 * cameras.Sum(DelegateCache2.Instance.FormatOutcomeMessage))))
            {
                // All cameras are fetched concurrently, and the merged result is dropped if the
                // version changed meanwhile.
                IReadOnlyList<TimeRange>[] results = await Task.WhenAll(cameras.Select(fetch.FetchSegmentsAsync));
                if (version != timelineZoomLevel || isDragInProgress)
                {
                    return;
                }
                timelineSegments = UsageQueries.MergeSegments(results.SelectMany(DelegateCache2.Instance.AsEnumerable));
                RedrawTimeline();
            }
        }
        finally
        {
            // Only the latest load clears the loading flag, so an older load finishing does not
            // hide a newer load's indicator.
            if (version == timelineZoomLevel)
            {
                RecordingSegmentsLoading = false;
            }
        }
    }

    private async Task AnimatePanAsync((double, DateTimeOffset, bool, bool) args, double position)
    {
        // When both flags are set, the preview is hidden and no scrolling happens.
        if (args.Item4 && args.Item3)
        {
            isExporting = false;
            ScrubPreview.Visibility = Visibility.Collapsed;
            return;
        }
        isExporting = true;
        isStreamStalled = true;
        // The pixel position maps to 0–1 with a 7-pixel margin on each side. A width of 214 and
        // position 107 give 100/200 = 0.5. isStreamStalled is true only during this assignment.
        SeekSlider.Value = Math.Clamp((position - 7.0) / Math.Max(1.0, SeekSlider.ActualWidth - 14.0), 0.0, 1.0);
        isStreamStalled = false;
        await ScrollTimelineAsync();
    }
}
