/*
 * Nested helper classes each hold a reference to the window plus the values one deferred action
 * needs, and expose the method that action runs. Device playback seeks take a per-camera semaphore
 * and recheck a generation counter, connection version and device-playback flag after every await,
 * so outdated work stops without side effects. Camera commands report errors only while the tile's
 * connection version is unchanged. The host rewrite collects matching camera ids first, applies
 * the change to each in turn, stops at the first exception and reports how many succeeded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using App.Cameras;
using App.Charting;
using App.Recovery;
using CaltaRio.Core;
using Localization;
using Playback;
using Point = System.Windows.Point;

namespace CaltaRio.App;

public partial class MainWindow : Window, IMainView
{
    private sealed partial class PlaybackRefresher
    {
        /// <summary>
        /// Keeps the export start button busy while sources are reapplied, then reloads recordings
        /// for Date only under the version check below.
        /// </summary>
        internal async Task RefreshAsync()
        {
            using (ButtonActivity.Begin(Window.exportStartButton, true))
            {
                // Example: with playbackEndTicks at 7, lastVersion is 8, so the reload runs only
                // if the field reads exactly 8 after the await; 7 or 9 skips it.
                long lastVersion = Window.playbackEndTicks + 1L;
                await Window.ApplySourcesAsync(null, true, false);
                if (lastVersion == Window.playbackEndTicks && Window.CurrentSection == StringTable.ro())
                {
                    await Window.LoadRecordingsAsync(Date, null, true, null, null, null);
                }
            }
        }
    }

    private sealed class PlaybackTimeRequest
    {
        public MainWindow Owner = null!;
        public DateTimeOffset RequestedTime;

        /// <summary>
        /// Clamps the request: a time at or after lastSnapshotTime loads from one second before it.
        /// With a snapshot at 12:00:00 and a request for 12:00:05, loading starts at 11:59:59.
        /// </summary>
        internal Task RequestTimeAsync()
        {
            return Owner.LoadRecordingsAsync(
                RequestedTime >= Owner.lastSnapshotTime ? Owner.lastSnapshotTime.AddSeconds(-1d) : RequestedTime,
                null, false, null, null, null);
        }
    }

    private sealed class DevicePlaybackWorker
    {
        public CameraTile Camera13 = null!;
        public bool? PausedOverride;
        public MainWindow Owner = null!;
        public long Generation;
        public DateTimeOffset PlaybackTime;

        internal bool IsNotTarget(CameraTile tile)
        {
            return !ReferenceEquals(tile, Camera13);
        }

        /// <summary>
        /// The tuple holds the tile, its connection version at build time and the wanted paused
        /// state; a null PausedOverride keeps the tile's current state.
        /// </summary>
        internal (CameraTile, int, bool) BuildTarget(CameraTile tile)
        {
            return (tile, tile.ConnectionVersion, PausedOverride ?? tile.IsPlaybackPaused);
        }

        internal async Task ApplyTargetAsync((CameraTile, int, bool) target)
        {
            var activeItem = new ItemMatch { Lookup = target, Item = target.Item1 };
            // One SemaphoreSlim per tile, created on first use, so seek and pause sequences for
            // the same camera run one after another.
            if (!Owner.cameraLocks.TryGetValue(activeItem.Item, out var gate))
            {
                Owner.cameraLocks[activeItem.Item] = gate = new SemaphoreSlim(1, 1);
            }
            await gate.WaitAsync();
            try
            {
                try
                {
                    // Checked before work and again after each await, because the generation or
                    // connection can change while awaiting.
                    if (!IsStillCurrent(ref activeItem))
                        return;
                    // The playable range is half-open: PlaybackStart is inside, PlaybackEnd is
                    // not.
                    if (PlaybackTime < activeItem.Item.PlaybackStart || PlaybackTime >= activeItem.Item.PlaybackEnd)
                    {
                        Owner.ApplyPlaybackStatus(activeItem.Item, StringTable.ResourceText5998(), false);
                        return;
                    }
                    await activeItem.Item.SeekToTimeAsync(PlaybackTime);
                    if (!IsStillCurrent(ref activeItem))
                        return;
                    Owner.lastFrameTickByCamera[activeItem.Item] = Generation;
                    // Pausing or resuming is sent only when the tile's state differs from the
                    // target.
                    if (activeItem.Item.IsPlaybackPaused != activeItem.Lookup.Item3)
                    {
                        await activeItem.Item.SetPausedAsync(activeItem.Lookup.Item3);
                    }
                    if (!IsStillCurrent(ref activeItem))
                        return;
                    // Stores the playback time, the UTC wall-clock time of the seek and the
                    // connection version used.
                    Owner.streamStateByCamera[activeItem.Item] = (PlaybackTime, DateTime.UtcNow, activeItem.Lookup.Item2);
                    Owner.ApplyPlaybackStatus(activeItem.Item, StringTable.StringAt2(), true);
                }
                catch (Exception ex)
                {
                    // Errors from work that is no longer current are dropped without a status
                    // update.
                    if (IsStillCurrent(ref activeItem))
                    {
                        Owner.ApplyPlaybackStatus(activeItem.Item, DescribeException(ex), true);
                    }
                }
            }
            finally
            {
                // Released in finally so early returns and exceptions never leave the camera's
                // gate held.
                gate.Release();
            }
        }

        internal bool IsStillCurrent(ref ItemMatch match)
        {
            // Current means the generation still equals playbackStartTicks, the tile has not
            // reconnected since the target was built, and it is still in device playback.
            return Generation == Owner.playbackStartTicks
                && match.Item.ConnectionVersion == match.Lookup.Item2
                && match.Item.IsDevicePlayback;
        }
    }

    private sealed class CameraCommandHandler
    {
        public string CommandName = null!;
        public double Delay;
        public MainWindow Owner = null!;

        internal async Task RunAsync(CameraTile tile)
        {
            // Captured before the command so an error is shown only if the tile has not
            // reconnected meanwhile.
            int connectionVersion = tile.ConnectionVersion;
            try
            {
                string command = CommandName;
                // Command names that match none of the four branches do nothing.
                if (command == StringTable.ajr())
                {
                    // A positive Delay pauses playback; zero or negative resumes it.
                    await tile.SetPausedAsync(Delay > 0d);
                }
                else if (command == StringTable.ajw())
                {
                    await tile.FasterAsync();
                }
                else if (command == StringTable.ajv())
                {
                    await tile.SlowerAsync();
                }
                else if (command == StringTable.ajW())
                {
                    await tile.NormalSpeedAsync();
                }
            }
            catch (Exception ex)
            {
                if (connectionVersion == tile.ConnectionVersion)
                {
                    Owner.ApplyPlaybackStatus(tile, DescribeException(ex), true);
                }
            }
        }
    }

    private sealed class HitTestHelper
    {
        public MainWindow Owner = null!;
        public Point Position;

        internal bool ContainsPoint(CameraTile tile)
        {
            if (tile.IsVisible)
            {
                // The tile's top-left corner is translated into playbackGrid coordinates, so
                // Position must be in that grid's space as well.
                return new Rect(tile.TranslatePoint(default(Point), Owner.playbackGrid), tile.RenderSize).Contains(Position);
            }
            return false;
        }
    }

    private sealed class CameraNameMatcher
    {
        public string CameraName = null!;

        internal bool MatchesName(DeviceTreeItem item)
        {
            // Ordinal, case-insensitive: "Gate" matches "GATE".
            return item.Camera.Name.Equals(CameraName, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class CpuUsageCalculator
    {
        public IReadOnlyList<ProcessInfo> Processes = null!;
        public long[] BaselineTicks = null!;

        internal double CpuDelta(ProcessInfo process)
        {
            var matcher = new ProcessIdMatcher { Process = process };
            // Subtracts the CpuMs of the entry in Processes with the same Id; when no such entry
            // exists the process is subtracted from itself, giving 0.
            return matcher.Process.CpuMs - (Processes.FirstOrDefault(matcher.HasSameId)?.CpuMs ?? matcher.Process.CpuMs);
        }

        internal string FormatDelta(long ticks, int index)
        {
            // Example: ticks 1234 with baseline 1000 gives 234 / 10 = 23.4, formatted with the
            // invariant culture.
            return Math.Round((ticks - BaselineTicks[index]) / 10d, 1).ToString(CultureInfo.InvariantCulture);
        }
    }

    private sealed class ProcessIdMatcher
    {
        public ProcessInfo Process = null!;

        internal bool HasSameId(ProcessInfo other)
        {
            return other.Id == Process.Id;
        }
    }

    private sealed class HeaderLayoutContext
    {
        public int Version;
        public MainWindow Owner = null!;

        internal void UpdateHeaderLayout()
        {
            // Skipped once the selected index has moved past Version or the header is no longer at
            // Normal density.
            if (Version != Owner.lastSelectedIndex || Owner.headerDensity != HeaderDensity.Normal)
            {
                return;
            }
            var unbounded = new Size(double.PositiveInfinity, double.PositiveInfinity);
            // Invalidating and then measuring with unbounded space yields each element's natural
            // width, not its currently constrained one.
            Owner.MainTabs.InvalidateMeasure();
            Owner.tabHeaderPanel.InvalidateMeasure();
            Owner.MainTabs.Measure(unbounded);
            Owner.tabHeaderPanel.Measure(unbounded);
            Owner.maximizeButton.Measure(unbounded);
            double fullWidth = Owner.treeColumn.Width.Value + Owner.MainTabs.DesiredSize.Width + Owner.tabHeaderPanel.DesiredSize.Width;
            // Example: fullWidth 900 and a 60-wide maximize button give 900 - 12 - 68 = 820 for
            // compactWidth.
            double compactWidth = fullWidth - (Owner.maximizeButton.DesiredSize.Width - 48d) - 68d;
            double available = Owner.treePanelGrid.ActualWidth - 12d;
            Owner.HeaderNeed = (fullWidth, compactWidth, available);
            Owner.isAnimating = true;
            // MinHeight only ever grows here, holding the panel's height while the header layout
            // changes.
            if (Owner.treePanelGrid.ActualHeight > Owner.treePanelGrid.MinHeight)
            {
                Owner.treePanelGrid.MinHeight = Owner.treePanelGrid.ActualHeight;
            }
            // Example: with full 900 and compact 820, available 850 selects Compact and available
            // 800 selects Minimal; 900 or more keeps Normal.
            if (fullWidth > available)
            {
                Owner.ApplyHeaderDensity(compactWidth > available ? HeaderDensity.Minimal : HeaderDensity.Compact);
            }
        }
    }

    private async void ChangeDeviceHost(string oldName, string newName)
    {
        await ConfirmHostChangeAsync(oldName, newName);
    }

    private async void AddDiscoveredDevice(ConnectionInfo info, string username, string password)
    {
        try
        {
            // Sends the one address as a single-item batch; the flag is true for the matching
            // adapter id or a live-source brand.
            await SendBatchAsync(
                new SingleItemList<string>(info.IpAddress),
                username,
                password,
                info.AdapterId == StringTable.StringAt370() || IsLiveSource(info.BrandId, default(CameraTransport?)),
                null);
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
    }

    private async Task ConfirmHostChangeAsync(string oldHost, string newHost)
    {
        var context = new DeviceUrlRewriteContext { HostToReplace = oldHost, ReplacementHost = newHost };
        int matchCount = 0;
        // Ids are copied into an array before any change, so rewriting cameras cannot disturb the
        // enumeration.
        Guid[] ids = cameras.Where(context.MatchesHost).Select(DelegateCache2.Instance.GetDeviceId).ToArray();
        foreach (Guid id in ids)
        {
            try
            {
                if (await ApplyCameraChangeAsync(id, context.ReplaceHost,
                        StringTable.alS() + context.HostToReplace + StringTable.GE() + context.ReplacementHost))
                {
                    // Only changes that ApplyCameraChangeAsync reports as successful are counted.
                    matchCount++;
                }
            }
            catch (Exception ex)
            {
                ShowError(ex);
                // The first failure ends the loop, and no summary is shown for cameras already
                // changed.
                return;
            }
        }
        // The success message appears only when at least one camera was changed.
        if (matchCount > 0)
        {
            ShowStatus(
                $"{StringTable.BCv()}{context.HostToReplace}{StringTable.GE()}{context.ReplacementHost}{StringTable.BCW()}{matchCount}{StringTable.BCw()}",
                StatusTone.Success);
        }
    }
}
