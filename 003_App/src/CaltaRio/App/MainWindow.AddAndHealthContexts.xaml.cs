/*
 * Nested helper classes for MainWindow, each holding the state that one callback, predicate or
 * background task needs. Callers fill the public fields first, then pass an instance method as a
 * delegate to LINQ, Task.Run, a click event or an async runner. Several classes store their own
 * method group in a delegate field with ??=, so repeated calls reuse one delegate instead of
 * building a new one each time. Between them they cover exporting reports, adding devices from a
 * file, the device context menu, health cards and rows, health scans, tile activity, tree search
 * and resolving channels into page tiles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using CaltaRio.Core;
using App.Cameras;
using App.Charting;
using App.Licensing;
using App.Recovery;
using Localization;
using Playback;
using D;
using Support;

namespace CaltaRio.App
{
    public partial class MainWindow : Window, IMainView
    {
        private sealed partial class ExportContext
        {
            /// <summary>
            /// Runs BuildReport on the thread pool, caching the delegate in Callback on first use.
            /// Only after the export finishes does it record the audit entry with the camera count
            /// and show the success line with the bare file name. If BuildReport throws, the
            /// exception leaves the await, so no audit or status is written.
            /// </summary>
            internal async Task ExportReportAsync()
            {
                await Task.Run(Callback ??= BuildReport);
                App.Audit.Record(StringTable.ResourceText5723(), StringTable.ResourceText4139(), null, null, Cameras.Length.ToString(), null);
                Window.ShowStatusLine($"{StringTable.ResourceText3843()}{Cameras.Length}{StringTable.ResourceText3844()}{Path.GetFileName(SaveDialog.FileName)}{StringTable.StringAt380()}", StatusTone.Success);
            }

            /// <summary>
            /// Builds the spreadsheet entirely from the path chosen in SaveDialog and the current
            /// Cameras array. It passes two summary lines (camera count, and local time in the
            /// table's format), nine column headers, and one row per camera from
            /// BuildCameraRowValues, in Cameras order.
            /// </summary>
            internal void BuildReport()
            {
                string fileName = SaveDialog.FileName;
                string format = StringTable.StringAt257();
                string[] summaryLines = new string[2]
                {
                    $"{StringTable.ResourceText5643()}{Cameras.Length}{StringTable.StringAt284()}",
                    $"{StringTable.ResourceText4035()}{DateTime.Now.ToString(StringTable.StringAt1698())}"
                };
                string[] columns = new string[9]
                {
                    StringTable.StringAt941(), StringTable.StringAt225(), StringTable.StringAt236(), StringTable.StringAt502(), StringTable.ResourceText5644(), StringTable.StringAt317(), StringTable.StringAt504(), StringTable.ResourceText5645(), StringTable.ResourceText5646()
                };
                ExcelFile.ExportToExcel(fileName, format, [.. summaryLines], [.. columns], Cameras.Select(DelegateCache2.Instance.BuildCameraRowValues));
            }

            /// <summary>
            /// Produces the file bytes off the UI thread through BuildReportBytes, cached in
            /// Loader, then writes them asynchronously to the chosen path, replacing any existing
            /// file. The audit and status steps run only after the write has completed.
            /// </summary>
            internal async Task ExportFileAsync()
            {
                byte[] bytes = await Task.Run(Loader ??= BuildReportBytes);
                await File.WriteAllBytesAsync(SaveDialog.FileName, bytes);
                App.Audit.Record(StringTable.ResourceText5723(), StringTable.StringAt1123(), null, null, Cameras.Length.ToString(), null);
                Window.ShowStatusLine($"{StringTable.ResourceText3843()}{Cameras.Length}{StringTable.ResourceText3844()}{Path.GetFileName(SaveDialog.FileName)}{StringTable.StringAt380()}", StatusTone.Success);
            }
        }

        private sealed class CameraMatcher
        {
            public CameraConfig TargetCamera;

            /// <summary>
            /// Compares Id only, so two configs that differ in every other field still match.
            /// </summary>
            internal bool Matches(CameraConfig camera)
            {
                return camera.Id == TargetCamera.Id;
            }
        }

        /// <summary>
        /// State for importing devices from a file picked in OpenDialog and adding them to the
        /// window's tree.
        /// </summary>
        private sealed class DeviceAddContext
        {
            public OpenFileDialog OpenDialog;

            public PasswordDialog Repository;

            public MainWindow Window;

            public Func<(CameraConfig Camera, DeviceAddOutcome Outcome, string Password), DeviceTreeItem> ToTreeItem;

            /// <summary>
            /// Reads the file, parses it on the thread pool through ScanState.ImportCameras, then
            /// gives each camera a new Id via CloneCameraWithNewId before confirming with the
            /// window. Cloning with new Ids means an imported camera is added as a new device and
            /// does not clash with an existing one.
            /// </summary>
            internal async Task AddDevicesAsync()
            {
                ScanState scanState = new ScanState();
                scanState.Context = this;
                byte[] result = await File.ReadAllBytesAsync(OpenDialog.FileName);
                scanState.FileBytes = result;
                IReadOnlyList<CameraConfig> cameras = await Task.Run<IReadOnlyList<CameraConfig>>(scanState.ImportCameras);
                IReadOnlyList<(CameraConfig Camera, DeviceAddOutcome Outcome, string Password)> results = Window.ConfirmStopStreams(cameras.Select(DelegateCache2.Instance.CloneCameraWithNewId), StringTable.ResourceText5971());
                (string, StatusTone) tuple = MainWindow.BuildAddResultSummary(results);
                string summary = tuple.Item1;
                StatusTone tone = tuple.Item2;
                // Lowercases the summary's first character so it reads on after the prefix, e.g.
                // "Added 3 devices" becomes prefix + "added 3 devices". The summary must be
                // non-empty, since summary[0] throws on an empty string.
                char first = char.ToLower(summary[0]);
                Window.ShowStatusLine(string.Concat(StringTable.ResourceText5972(), first.ToString(), summary.Substring(1)), tone);
                Window.ShowScanResults(StringTable.ResourceText5973(), results.Select(DelegateCache2.Instance.BuildOutcomeSummary).ToArray());
                // Projects each kept result to the tree item that now carries its camera Id.
                // OfType drops null entries, so results without a tree item are skipped rather
                // than passed on.
                DeviceTreeItem[] items = results
                    .Where(DelegateCache2.Instance.GetName)
                    .Select(ToTreeItem ??= CreateTreeItem)
                    .OfType<DeviceTreeItem>()
                    .ToArray();
                // The page is reloaded only when at least one tree item was found.
                if (items.Length != 0) {
                    Window.LoadPageAsync(items, false);
                }
            }

            /// <summary>
            /// Looks up an existing tree item by camera Id rather than creating one, and may return
            /// null when none is found.
            /// </summary>
            internal DeviceTreeItem CreateTreeItem((CameraConfig Camera, DeviceAddOutcome Outcome, string Password) result)
            {
                return Window.FindTreeItem(result.Camera.Id);
            }
        }

        private sealed partial class ScanState
        {
            /// <summary>
            /// Raw contents of the chosen file, filled before ImportCameras runs on the background
            /// thread.
            /// </summary>
            public byte[] FileBytes;

            public DeviceAddContext Context;
        }

        private sealed class DeviceMenuHandlers
        {
            public ContextMenu Menu;

            public DeviceTreeItem Device;

            public MainWindow Window;

            /// <summary>
            /// Creates the item, wires the click handler and appends it, so entries appear in the
            /// order this is called. The item is returned so the caller can change it later. An
            /// empty gesture shows no shortcut text.
            /// </summary>
            internal MenuItem AddMenuItem(string header, RoutedEventHandler onClick, bool isEnabled = true, string gesture = "")
            {
                MenuItem item = new MenuItem {
                    Header = header,
                    IsEnabled = isEnabled,
                    InputGestureText = gesture
                };
                item.Click += onClick;
                Menu.Items.Add(item);
                return item;
            }

            internal bool MatchesDeviceCamera(CameraConfig camera)
            {
                return camera.Id == Device.Camera.Id;
            }

            /// <summary>
            /// Moves the device one position up (offset -1); OnMoveDownClick uses +1.
            /// </summary>
            internal void OnMoveUpClick(object sender, RoutedEventArgs e)
            {
                Window.MoveItem(Device, -1);
            }

            internal void OnMoveDownClick(object sender, RoutedEventArgs e)
            {
                Window.MoveItem(Device, 1);
            }
        }

        private sealed class DeviceCameraMatchers
        {
            public DeviceTreeItem FirstDevice;

            public DeviceTreeItem SecondDevice;

            /// <summary>
            /// Each matcher compares only the camera Id of its stored device. MatchesSecondCamera
            /// and MatchesSecondCameraId make the same comparison.
            /// </summary>
            internal bool MatchesFirstCamera(CameraConfig camera)
            {
                return camera.Id == FirstDevice.Camera.Id;
            }

            internal bool MatchesSecondCamera(CameraConfig camera)
            {
                return camera.Id == SecondDevice.Camera.Id;
            }

            internal bool MatchesSecondCameraId(CameraConfig camera)
            {
                return camera.Id == SecondDevice.Camera.Id;
            }
        }

        private sealed class HealthCardBuilder
        {
            public MainWindow Window;

            public HealthProblem? ProblemFilter;

            /// <summary>
            /// Toggles the filter. Clicking the card of the already selected problem passes null
            /// and clears the filter; any other card applies its own problem. Example: selected
            /// Offline with this card Offline gives null; selected null with this card Offline
            /// gives Offline.
            /// </summary>
            internal void OnProblemFilterClick(object sender, RoutedEventArgs e)
            {
                Window.ApplyHealthFilter(Window.selectedHealthProblem == ProblemFilter ? null : ProblemFilter);
            }
        }

        private sealed class HealthFilterState
        {
            public HealthProblem Problem;

            internal bool MatchesProblem(object item)
            {
                // Items that are not ProblemDetail never match.
                return item is ProblemDetail detail && detail.Problem == Problem;
            }
        }

        private sealed class DeviceHealthMapper
        {
            public MainWindow Window;

            public DeviceHealthDetail[] Rows;

            public HealthProblem Problem;

            /// <summary>
            /// Builds one health row from the window's cached health for the camera. The offline
            /// and auth-failed flags both come from the single State value, so at most one of them
            /// is true. Channel samples are attached only when the state is Online. Any other
            /// state, or an Online camera with no entry in recordingsByCamera, gets an empty list,
            /// never null.
            /// </summary>
            internal DeviceHealthDetail CreateHealthRow(CameraConfig camera)
            {
                DeviceHealth health = Window.GetDeviceHealth(camera.Id);
                Guid id = camera.Id;
                string name = camera.Name;
                bool offline = health.State == DeviceHealthState.Offline;
                bool authFailed = health.State == DeviceHealthState.AuthFailed;
                string error = health.Error;
                DateTime? lastChecked = health.CheckedAt;
                IReadOnlyList<ChannelInfo> sample;
                if (health.State != DeviceHealthState.Online) {
                    IReadOnlyList<ChannelInfo> empty = Array.Empty<ChannelInfo>();
                    sample = empty;
                }
                else {
                    sample = Window.recordingsByCamera!.GetValueOrDefault(camera.Id) ?? Array.Empty<ChannelInfo>();
                }

                return new DeviceHealthDetail(id, name, offline, authFailed, error, lastChecked, sample);
            }

            internal bool IsOnline(DeviceTreeItem item)
            {
                return Window.GetDeviceHealth(item.Camera.Id).State == DeviceHealthState.Online;
            }

            /// <summary>
            /// Scans Rows linearly for a row with the status's device Id, so each call costs one
            /// pass over Rows.
            /// </summary>
            internal bool HasRow(DeviceStatus status)
            {
                DeviceRowMatcher matcher = new DeviceRowMatcher();
                matcher.HealthItem = status;
                return Rows.Any(matcher.MatchesDeviceId);
            }

            internal bool IsSameProblem(ProblemDetail occurrence)
            {
                return occurrence.Problem == Problem;
            }
        }

        private sealed class DeviceRowMatcher
        {
            public DeviceStatus HealthItem;

            internal bool MatchesDeviceId(DeviceHealthDetail row)
            {
                return row.Id == HealthItem.DeviceId;
            }
        }

        /// <summary>
        /// Shared state for one health scan: the optional Id filter, the cameras and result array,
        /// and the processed counter shown in the status bar.
        /// </summary>
        private sealed class RecordingOptions
        {
            public IReadOnlySet<Guid> IncludedIds;

            public MainWindow Window;

            public int ProcessedCount;

            public CameraConfig[] Cameras;

            public int Index;

            public DeviceStatus[] Results;

            /// <summary>
            /// A null IncludedIds means every camera is eligible. Restricted Ids are always
            /// skipped. A camera with the default transport is scanned only if it has a non-blank
            /// DeviceUrl; other transports need no URL. Example: an included, unrestricted
            /// default-transport camera with DeviceUrl "  " is skipped.
            /// </summary>
            internal bool ShouldScan(CameraConfig camera)
            {
                if (IncludedIds == null || IncludedIds.Contains(camera.Id)) {
                    if (!AccessCheck.IsGuidRestricted(camera.Id)) {
                        if (camera.Transport == default(CameraTransport)) {
                            return !string.IsNullOrWhiteSpace(camera.DeviceUrl);
                        }

                        return true;
                    }

                    return false;
                }

                return false;
            }

            internal void UpdateProgressText()
            {
                // Shows progress as processed count, separator, total camera count.
                Window.statusText.Text = $"{ProcessedCount}{StringTable.StringAt283()}{Cameras.Length}";
            }

            /// <summary>
            /// Gives the scanner this object as Owner and the cancellation token, then runs
            /// ScanCameraAsync over every camera through RunAllAsync, passing 4.
            /// </summary>
            internal async Task ScanAsync(CancellationToken token)
            {
                CameraScanner scanner = new CameraScanner();
                scanner.Owner = this;
                scanner.Token7 = token;
                await TaskExtensions2.RunAllAsync(Cameras, scanner.ScanCameraAsync, 4);
            }

            internal void NotifyResultsReady()
            {
                // If no health monitor is attached, nothing happens.
                Window.healthMonitor?.Update(Results);
            }
        }

        private sealed partial class CameraScanner
        {
            public CancellationToken Token7;

            public RecordingOptions Owner;
        }

        /// <summary>
        /// Predicates over flat tile indices in a grid that is Columns wide. Slots holds the live
        /// tiles of the row numbered Row.
        /// </summary>
        private sealed class ChannelTileFilter
        {
            public IReadOnlyList<PageItem> Tiles4;

            public int Columns;

            public int Row;

            public CameraTile[] Slots;

            public Func<int, bool> Fallback;

            internal bool HasTile(int index)
            {
                // The index must lie within Tiles4. A null entry means an empty position.
                return Tiles4[index] != null;
            }

            /// <summary>
            /// Indices outside Row are decided by Fallback. Inside it, the column selects a slot,
            /// and a slot that is out of range, empty or without Config counts as inactive. Idle
            /// and Stopped count as inactive, and every other state as active. Example: Columns 4,
            /// Row 1, index 6 gives row 1 and column 2, so Slots[2] decides; index 2 gives row 0
            /// and goes to Fallback.
            /// </summary>
            internal bool IsTileActive(int index)
            {
                if (index / Columns != Row) {
                    return Fallback(index);
                }

                int num = index % Columns;
                CameraTile tile = ((num < Slots.Length) ? Slots[num] : null);
                if (tile is { Config: not null }) {
                    TileState state = tile.State;
                    if (state is not (TileState.Idle or TileState.Stopped)) {
                        return state != TileState.Stopped;
                    }

                    return false;
                }

                return false;
            }
        }

        private sealed class DeviceTreeFilter
        {
            public string SearchText;

            public Predicate<object> ObjectPredicate;

            public Func<DeviceTreeItem, bool> ChildPredicate;

            public Func<DeviceTreeItem, bool> DescendantPredicate;

            public Func<DeviceTreeItem, bool> NodePredicate;

            internal bool MatchesItem(object item)
            {
                return item is DeviceTreeItem node && MainWindow.MatchesTreeFilter(node, SearchText);
            }

            /// <summary>
            /// An item passes if it matches the search itself or if any direct child matches.
            /// Grandchildren are not examined.
            /// </summary>
            internal bool MatchesItemOrChildren(object item)
            {
                if (item is DeviceTreeItem deviceTreeItem) {
                    if (!MainWindow.MatchesTreeFilter(deviceTreeItem, SearchText)) {
                        return deviceTreeItem.Children.Any(ChildPredicate ??= MatchesNode);
                    }

                    return true;
                }

                return false;
            }

            internal bool MatchesNode(DeviceTreeItem node)
            {
                return MainWindow.MatchesTreeFilter(node, SearchText);
            }

            /// <summary>
            /// Same one-level rule as MatchesItemOrChildren, for nodes that are already typed.
            /// </summary>
            internal bool MatchesNodeOrChildren(DeviceTreeItem node)
            {
                if (!MainWindow.MatchesTreeFilter(node, SearchText)) {
                    return node.Children.Any(DescendantPredicate ??= MatchesNodeText);
                }

                return true;
            }

            internal bool MatchesNodeText(DeviceTreeItem child)
            {
                return MainWindow.MatchesTreeFilter(child, SearchText);
            }
        }

        private sealed class FirstPlayableState
        {
            public string SearchText;

            public Func<DeviceTreeItem, bool> PlayablePredicate;

            /// <summary>
            /// Both conditions must hold: the item can play, and it matches the search text.
            /// </summary>
            internal bool IsPlayableMatch(DeviceTreeItem item)
            {
                if (item.CanPlay) {
                    return MainWindow.MatchesTreeFilter(item, SearchText);
                }

                return false;
            }
        }

        private sealed class CameraFilterState
        {
            public bool ShowAll;

            public string SearchText;

            public HashSet<Guid> AllowedCameraIds;

            internal bool MatchesAllowedCamera(object item)
            {
                // ShowAll bypasses only the text match. When AllowedCameraIds is set it still
                // limits items to those camera Ids; null means no Id limit.
                if (item is DeviceTreeItem deviceTreeItem && (ShowAll || MainWindow.MatchesTreeFilter(deviceTreeItem, SearchText))) {
                    if (AllowedCameraIds != null) {
                        return AllowedCameraIds.Contains(deviceTreeItem.Camera.Id);
                    }

                    return true;
                }

                return false;
            }
        }

        private sealed class NameMatcher
        {
            public string Name6;

            internal bool MatchesName(CameraGroup group)
            {
                // Ordinal and case-insensitive, so "Lobby" matches "LOBBY".
                return string.Equals(group.Name, Name6, StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class ChannelMismatchFilter
        {
            public CameraChannel Channel;

            internal bool IsDifferentChannel((CameraChannel cameraChannel, int channel) item)
            {
                // Reference or operator comparison with the stored channel, used to keep every
                // entry except that channel.
                return item.cameraChannel != Channel;
            }
        }

        private sealed class ChannelResolver
        {
            public MainWindow Window;

            /// <summary>
            /// Pairs the channel with the first window camera whose Id equals the channel's
            /// CameraId. The camera element is the default value when no camera matches.
            /// </summary>
            internal (CameraChannel cameraChannel, int channel, CameraConfig camera) ResolveChannel(CameraChannel cameraChannel, int channel)
            {
                ChannelCameraMatcher matcher = new ChannelCameraMatcher();
                matcher.Channel = cameraChannel;
                return (matcher.Channel, channel, Window.cameras.FirstOrDefault(matcher.MatchesChannelCamera));
            }

            internal bool IsChannelAllowed((CameraChannel cameraChannel, int channel, CameraConfig camera) x)
            {
                // Keeps an entry only if the resolved camera is the channel's own camera and that
                // device reports the channel number.
                return x.Item3.Id == x.Item1.CameraId && x.Item3.HasChannelOnDevice(x.Item1.Channel);
            }

            /// <summary>
            /// Cameras with a non-default transport get a subtitle built around the channel number
            /// and a true flag. Default-transport cameras get a null subtitle and false. The second
            /// tuple value is carried through unchanged.
            /// </summary>
            internal (PageItem, int) CreateTile((CameraChannel cameraChannel, int channel, CameraConfig camera) x)
            {
                CameraConfig item = x.camera;
                string sub = ((x.Item3.Transport != default(CameraTransport)) ? $"{StringTable.ResourceText3697()}{x.Item1.Channel}{StringTable.ResourceText3710()}" : null);
                return (new PageItem(item, sub, Window.DescribeCamera(x.Item3, x.Item1.Channel), x.Item3.Transport != default(CameraTransport)), x.Item2);
            }
        }

        private sealed class ChannelCameraMatcher
        {
            public CameraChannel Channel;

            internal bool MatchesChannelCamera(CameraConfig camera)
            {
                return camera.Id == Channel.CameraId;
            }
        }
    }
}
