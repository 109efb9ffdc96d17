/*
 * Gives the main window's playback items value equality, copying and deconstruction, and checks
 * saved window placements for sane bounds. It also stops logging on capturing tiles when the data
 * drive runs low on space. It finishes startup in a set order, starting one-time background
 * services and a single startup connection task. It also reloads and reconnects tiles, and commits
 * or cancels timeline seeks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls.Primitives;
using App.Licensing;
using Localization;
using Playback;
using Support;

namespace CaltaRio.App;

public partial class MainWindow
{
    private sealed partial class PlaybackItem : IEquatable<PlaybackItem>
    {
        /// <summary>
        /// Anything that is not a PlaybackItem becomes null through the cast, so the comparison is
        /// false.
        /// </summary>
        public override bool Equals(object obj) => Equals(obj as PlaybackItem);

        public bool Equals(PlaybackItem other)
        {
            // Two items are equal when they are the same instance, or when they share
            // EqualityContract and all five fields match.
            return ReferenceEquals(this, other)
                || other is not null
                && EqualityContract == other.EqualityContract
                && EqualityComparer<DeviceTreeItem>.Default.Equals(source, other.source)
                && EqualityComparer<DateTimeOffset>.Default.Equals(start, other.start)
                && EqualityComparer<DateTimeOffset>.Default.Equals(end, other.end)
                && EqualityComparer<DateTimeOffset>.Default.Equals(at3, other.at3)
                && EqualityComparer<bool>.Default.Equals(isPaused, other.isPaused);
        }

        public PlaybackItem Clone() => new PlaybackItem(this);

        /// <summary>
        /// Copies the five fields one by one; Clone relies on this constructor.
        /// </summary>
        private PlaybackItem(PlaybackItem original)
        {
            source = original.source;
            start = original.start;
            end = original.end;
            at3 = original.at3;
            isPaused = original.isPaused;
        }

        /// <summary>
        /// Reads the public properties rather than the backing fields.
        /// </summary>
        public void Deconstruct(out DeviceTreeItem sourceItem, out DateTimeOffset from, out DateTimeOffset to, out DateTimeOffset at, out bool paused)
        {
            sourceItem = Source;
            from = Start;
            to = End;
            at = At;
            paused = Paused;
        }
    }

    private sealed record SavedWindowPlacement(int Left, int Top, int Right, int Bottom, bool Maximized)
    {
        private const long MaxCoordinate = 100000L;

        /// <summary>
        /// Kept out of the JSON. Casting to long stops the int subtraction from overflowing: Left
        /// -2,000,000,000 and Right 2,000,000,000 give 4e9, which fails. Right is bounded only by
        /// the width rule plus the Left limit, so it can reach 200000.
        /// </summary>
        [JsonIgnore]
        public bool IsValid =>
            Right > Left
            && Bottom > Top
            && (long)Right - Left <= MaxCoordinate
            && (long)Bottom - Top <= MaxCoordinate
            && Math.Abs((long)Left) <= MaxCoordinate
            && Math.Abs((long)Top) <= MaxCoordinate;
    }

    private sealed record ProcessInfo(string Kind, int Id, double PrivateMb, double WorkingSetMb, int Handles, int Threads, ulong WriteBytes, double CpuMs);

    private async void CheckDiskSpace()
    {
        // Runs before the drag and capture checks, so it is called on every tick.
        LicenseGate.OnKeyChanged();
        if (isDragInProgress || !AllTiles.Any(DelegateCache2.Instance.IsStreamCapturing))
            return;

        try
        {
            // 512L * 1024 * 1024 is 536,870,912 bytes (512 MiB), measured on the drive that holds
            // App.DataRoot.
            if (new DriveInfo(Path.GetPathRoot(App.DataRoot)).AvailableFreeSpace >= 512L * 1024 * 1024)
                return;

            // Clears each logging tile in turn before the failure status appears.
            foreach (var tile in AllTiles.Where(DelegateCache2.Instance.IsStreamLogging))
                await tile.ClearAsync();

            ShowStatus(StringTable.LowDiskSpaceStatus(), StatusTone.Failure);
        }
        catch (IOException)
        {
            // An IOException from the drive query, such as a drive that is not ready, gives an
            // info status instead of a failure.
            ShowInfoStatus(StringTable.DiskSpaceCheckFailedStatus());
        }
    }

    private async void CompleteStartup()
    {
        TraceLog.Write(StringTable.StartupCompletedLog());
        RenderProbe.MonitorAsync(this, treePanelGrid, ShowStatus);
        if (!VideoReady)
            InitializeVideoAsync();
        ApplyAutoStreamSetting();
        UpdatePtzControls();

        // A backup recovery takes priority, so the skipped-record count is shown only when no
        // recovery happened.
        if (cameraStore.RecoveredFromBackup)
        {
            ShowStatus(StringTable.ConfigRecoveredStatus(), StatusTone.Failure);
        }
        else if (cameraStore.SkippedRecords > 0)
        {
            ShowStatus(StringTable.SkippedRecordsPrefix() + cameraStore.SkippedRecords + StringTable.SkippedRecordsSuffix(), StatusTone.Failure);
        }

        // While a drag is in progress, the service and connection steps below are skipped.
        if (isDragInProgress)
            return;

        if (!isTimelineDragging && allowMultiSelect)
        {
            // Setting this flag first keeps the services in this block from starting twice while
            // it stays true.
            isTimelineDragging = true;
            PrepareAsync();
            LicenseGate.Revoked += ShowNotification;
            LicenseGate.StartBackgroundChecks();
            SupportReporter.StartPeriodicFlush();
            RestoreSessionAsync();
        }

        // Guards ConnectAtStartupAsync so the startup task is created only once.
        if (startupStarted)
            return;

        startupStarted = true;
        startupTask = ConnectAtStartupAsync();
        await startupTask;
    }

    private async Task ReloadAndReconnectAsync()
    {
        // Waits for any current holder of deviceLock, then releases at once, so the reload runs
        // without holding the lock.
        await deviceLock.WaitAsync();
        deviceLock.Release();
        await ReloadTilesAsync();
        // Starts every tile's stream at once and waits for all of them before the video surface
        // connects.
        await Task.WhenAll(AllTiles.Select(DelegateCache2.Instance.StartStreamTaskAlt));
        if (videoSurface != null)
            await videoSurface.ConnectAsync();
    }

    private async void CommitScrubSeek()
    {
        await ScrollTimelineAsync();
    }

    private async void OnSeekDragCompleted(object sender, DragCompletedEventArgs e)
    {
        // A cancelled drag resets isExporting and hides the preview without seeking.
        if (e.Canceled)
        {
            isExporting = false;
            ScrubPreview.Visibility = Visibility.Collapsed;
            return;
        }

        await ScrollTimelineAsync();
    }
}
