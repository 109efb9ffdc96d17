/*
 * Each nested class holds fields that are set before one of its async methods acts on the shared
 * MainWindow. ItemSelector filters device-tree children through an access check, sends the kept
 * items to the scan-results step and reports counts in the status line. FailureRecorder restarts
 * tiles and collects errors from concurrent calls. CameraReplacer2 switches and saves a camera's
 * profile, and the other classes forward menu commands to window methods.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using App.Cameras;
using App.Licensing;
using App.Recovery;
using CaltaRio.Core;
using Localization;
using Playback;

namespace CaltaRio.App;

public partial class MainWindow
{
    private sealed partial class ItemSelector
    {
        /// <summary>
        /// Returns early if the user declines stopping the current streams. The report warning is
        /// gathered once and reused in both the empty-result and final messages.
        /// </summary>
        internal async Task SelectItemsAsync()
        {
            if (!Window.ConfirmStopStreams(Window.layoutAnimator.entries, Filter))
            {
                return;
            }

            await Window.ReloadTilesAsync();
            string warning = await Window.CollectSupportReportAsync(Window.managedNodes.Where(IsSelectableItem), false);
            DeviceTreeItem[] candidates = Window.managedNodes.SelectMany(ChildrenToSelect).ToArray();
            var licence = AccessCheck.A();
            // Keeps only candidates that licence.A accepts for their camera id and channel, and
            // counts the rest as excluded.
            DeviceTreeItem[] allowed = candidates.Where(item => licence.A(item.Camera.Id, MainWindow.GetChannelNumber(item))).ToArray();
            int excluded = candidates.Length - allowed.Length;
            if (allowed.Length == 0)
            {
                // With nothing allowed, the message is picked in this order: exclusions first,
                // then the warning, then a hint that depends on whether any cameras exist.
                if (excluded > 0)
                {
                    Window.ShowNeutralStatus(AccessCheck.A(licence));
                }
                else if (warning != null)
                {
                    Window.ShowStatusLine(warning, StatusTone.Failure);
                }
                else
                {
                    Window.ShowInfoStatus(Window.cameras.Count == 0 ? StringTable.ResourceText5774() : StringTable.ResourceText5981());
                }

                return;
            }

            // Example: 5 candidates with 3 allowed gives excluded 2, and the note embeds 2 and
            // licence.Limit.
            string limitNote = excluded != 0
                ? $"{StringTable.ResourceText5778()}{excluded}{StringTable.ResourceText5779()}{licence.Limit}{StringTable.aNF()}"
                : StringTable.StringAt2();
            (int started, int total) = await Window.ShowScanResults(Filter, allowed.Select(CreateSelection).ToArray());
            Window.ShowStatusLine(
                $"{StringTable.ResourceText5982()}{started}{StringTable.LJ()}{total}{StringTable.ResourceText5983()}" + limitNote + (warning == null ? StringTable.StringAt2() : StringTable.StringAt132() + warning),
                total == started ? StatusTone.Success : warning == null ? StatusTone.Information : StatusTone.Success);
        }
    }

    private sealed class ActivityContext
    {
        public bool HighDefinition;

        /// <summary>
        /// True only for a playing tile whose definition mode equals HighDefinition, so idle tiles
        /// never match.
        /// </summary>
        internal bool Matches(CameraTile tile)
        {
            return tile.IsPlaying && tile.IsHighDefinition == HighDefinition;
        }
    }

    /// <summary>
    /// Concurrent restart tasks can share one instance because FailureCount uses Interlocked and
    /// Failures is a concurrent bag.
    /// </summary>
    private sealed class FailureRecorder
    {
        public int FailureCount;
        public string Label;
        public ConcurrentBag<string> Failures;
        public ActivityContext Filter;

        /// <summary>
        /// Any exception except OutOfMemoryException is counted, audited under Label and described
        /// in Failures instead of propagating.
        /// </summary>
        internal async Task RecordFailureAsync(CameraTile tile)
        {
            try
            {
                await tile.RestartAsync(Filter.HighDefinition);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                Interlocked.Increment(ref FailureCount);
                App.Audit.Record(StringTable.ResourceText5984(), StringTable.StringAt299(), null, global::d.ErrorFormatter.SafeMessage(ex), Label, null);
                Failures.Add(MainWindow.DescribeException(ex));
            }
        }
    }

    private sealed class CameraReplacer2
    {
        public CameraConfig Target;
        public CameraProfile Options;
        public MainWindow Window;
        public CameraTile Replacement;

        internal async Task SwapCameraAsync()
        {
            // A channel above zero in Options is used as given, while 0 makes the window resolve
            // one from the target and token.
            AccessCheck.A(Target, Options.Channel > 0 ? Options.Channel : Window.ResolveChannel(Target, Options.Token));
            await Window.ReloadTilesAsync();
            // An empty DisplayName is passed as null.
            await Replacement.OpenMediaAsync(Target, Options.Token, Replacement.DisplayName.Length > 0 ? Replacement.DisplayName : null);
            CameraConfig updated = Target with { ProfileToken = Options.Token };
            // Saves the camera list with the entry matching Target's Id replaced, then repeats the
            // change in memory.
            Window.cameraStore.Save(Window.cameras.Select(camera => camera.Id == Target.Id ? updated : camera));
            // An index of -1 means the id is not in the live list, and the write is skipped.
            int index = Window.cameras.ToList().FindIndex(MatchesTarget);
            if (index >= 0)
            {
                Window.cameras[index] = updated;
            }

            Window.RefreshDeviceTree();
        }

        internal bool MatchesTarget(CameraConfig camera)
        {
            return camera.Id == Target.Id;
        }
    }

    private sealed class ContextMenuClosure
    {
        public MainWindow Window;
        public DeviceTreeItem Tile;

        internal async Task AssignTileAsync()
        {
            // Without a selection the first tile is used, which requires at least one tile.
            await Window.MoveDeviceAsync(Tile, Window._selected ?? Window._tiles[0]);
        }

        internal async Task StopTileAsync()
        {
            await Window.ShowDeviceDetailsAsync(Tile);
        }

        internal async Task StartTileAsync()
        {
            await Window.ExpandDeviceAsync(Tile, 0);
        }

        internal async Task ShowTileAsync()
        {
            Window.MainTabs.SelectedIndex = 1;
            // Awaiting a no-op at Background priority lets pending higher-priority dispatcher
            // work, such as layout for the new tab, run before PlaybackSelectionEnabled is read.
            await Window.Dispatcher.InvokeAsync(static () => { }, DispatcherPriority.Background);
            if (Window.PlaybackSelectionEnabled)
            {
                await Window.ConnectDeviceAsync(Tile);
            }
        }

        internal async Task RemoveTileAsync()
        {
            await Window.PinDeviceAsync(Tile);
        }

        internal async Task ExportClipAsync()
        {
            await Window.ExportChannelClipAsync(Tile);
        }

        /// <summary>
        /// This method and HandleTileActivated call the window's handlers directly, passing the
        /// window as sender. Returning a completed task keeps them in the same Task shape as the
        /// other actions.
        /// </summary>
        internal Task HandleTileClick()
        {
            Window.OnCommandClicked(Window, new RoutedEventArgs());
            return Task.CompletedTask;
        }

        internal Task HandleTileActivated()
        {
            Window.OnWindowLoaded(Window, new RoutedEventArgs());
            return Task.CompletedTask;
        }
    }

    private sealed partial class AddDeviceContext
    {
        public int Index;
        public ContextMenuClosure Tile;

        /// <summary>
        /// Places a new tree item for the same camera, with a new profile whose name embeds Index,
        /// in the selected tile or else the first one.
        /// </summary>
        internal async Task DuplicateAsync()
        {
            MainWindow window = Tile.Window;
            CameraConfig camera = Tile.Tile.Camera;
            await window.MoveDeviceAsync(new DeviceTreeItem(camera, new CameraProfile($"{StringTable.ajc()}{Index}{StringTable.ajJ()}", StringTable.FW(), StringTable.PK(), 0, 0, true, StringTable.StringAt2(), 0), Tile.Tile.Name, null, true, false, true, default(bool?)), window._selected ?? window._tiles[0]);
        }
    }
}
