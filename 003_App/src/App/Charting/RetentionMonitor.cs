/*
 * Moves loose recordings into per-day folders and opens footage searches and detection playback
 * for a main view host. StartWatching runs only when the feature flag is on and no monitor exists
 * yet. It builds a UsageMonitor from host delegates and starts a background scan. The scan filters
 * recordings by parsed name and root, moves each one by its last-write time, raises a moved event,
 * audits the count and refreshes the panel. The diagnostics panel is created on first read of
 * Page, and the null-conditional uses elsewhere avoid creating it. ChooseCameraWindow is a dialog
 * that probes a chosen camera's channels and returns the camera and channel pair.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using App.Cameras;
using App.Licensing;
using App.Recovery;
using CaltaRio.App;
using CaltaRio.Core;
using Localization;
using Playback;
using Support;

namespace App.Charting;

internal sealed partial class RetentionMonitor {
    private IMainView host;

    /// <summary>
    /// Null until StartWatching runs and null again after Stop, which lets a later StartWatching
    /// build a fresh monitor.
    /// </summary>
    private UsageMonitor watch;

    private DiagnosticsPanel page;

    public RetentionMonitor(IMainView host) {
        this.host = host;
    }

    public UsageMonitor Watch {
        get {
            return watch;
        }
        private set {
            watch = value;
        }
    }

    /// <summary>
    /// Built on first read with this monitor and the host; later reads return the same panel.
    /// </summary>
    public DiagnosticsPanel Page => page ?? (page = new DiagnosticsPanel(this, host));

    /// <summary>
    /// False when the panel has not been created or has no scan.
    /// </summary>
    public bool Searching => page?.Scan?.Running ?? false;

    public void StartWatching() {
        // Returning here when a monitor already exists keeps repeated calls from creating a second
        // monitor and a second scan.
        if (!FeatureFlags.IsEnabled || Watch != null) {
            return;
        }
        Watch = new UsageMonitor(host.GetDevices, host.GetTiles, host.FindDeviceForTile, host.BuildStreamUrl, ReportStatus);
        // Not awaited: the scan runs synchronously up to its first await and then continues on its
        // own, catching I/O and access errors itself.
        ScanAsync();
    }

    private async Task ScanAsync() {
        try {
            DataFolder folder = new DataFolder(CaltaRio.App.App.DataRoot);
            // A candidate file must lie under one of these two absolute roots, compared
            // case-insensitively.
            string[] roots = new string[2] {
                Path.GetFullPath(CaltaRio.App.App.DataRoot),
                Path.GetFullPath(folder.Folder)
            };
            // Listing and filtering run on the thread pool; ConfigureAwait(true) brings the rest
            // of the method back to the captured context before it touches the host and the panel.
            string[] files = await Task.Run(() => folder.ListRecordings(new HashSet<string>())
                .Select(entry => entry.Path)
                .Where(delegate (string path) {
                    var parsed = ClipNaming.ParseRecordingName(Path.GetFileName(path));
                    // A file qualifies only if its name parses and the fourth parsed element is
                    // non-empty; a name that does not parse is dropped.
                    if (parsed.HasValue && !string.IsNullOrEmpty(parsed.Value.Item4)) {
                        return roots.Any(root => Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase));
                    }
                    return false;
                })
                .ToArray()).ConfigureAwait(continueOnCapturedContext: true);
            if (files.Length != 0) {
                IReadOnlyList<CameraConfig> cameras = host.GetDevices();
                // The UTC last-write time is read before the move because it chooses the target
                // day folder.
                List<(string, DateTime, string)> moves = files.Select((string file) => (file, File.GetLastWriteTimeUtc(file), Path.GetFileName(file))).ToList();
                // Moves run on the thread pool one file at a time; an I/O or access failure is
                // audited and that file is skipped, so one bad file does not stop the rest.
                int moved = await Task.Run(delegate {
                    Dictionary<string, string> dictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var (source, modified, fileName) in moves) {
                        try {
                            // The target comes from GetUniquePath for the same file name inside
                            // the day folder of that UTC write time.
                            string target = ClipNaming.GetUniquePath(StoragePaths.DayFolder(modified), fileName);
                            System.IO.File.Move(source, target);
                            // Added only after a successful move, so the map and the returned
                            // count hold successes only.
                            dictionary[source] = target;
                        } catch (System.Exception ex2) when (ex2 is System.IO.IOException || ex2 is System.UnauthorizedAccessException) {
                            CaltaRio.App.App.Audit.Record(StringTable.le(), StringTable.aRS(), null, ex2.GetType().Name);
                        }
                    }
                    // Raised once after the loop, even with an empty map when every move failed.
                    Events.RaiseMoved(dictionary);
                    return dictionary.Count;
                });
                // The success count is written with invariant culture, for example "3".
                CaltaRio.App.App.Audit.Record(StringTable.le(), StringTable.PP(), null, null, moved.ToString(System.Globalization.CultureInfo.InvariantCulture));
                page?.Refresh();
            }
        } catch (System.Exception ex) when (ex is System.IO.IOException || ex is System.UnauthorizedAccessException) {
            CaltaRio.App.App.Audit.Record(StringTable.le(), StringTable.aRS(), null, ex.GetType().Name);
        }
    }

    public void Refresh() {
        host.Refresh();
        // Reading Page creates the panel if needed before its second tab is selected.
        Page.SelectTab(DiagnosticsPanel.TabHeaders[1]);
    }

    public async Task ProcessEntryAsync(CameraTile tile) {
        (CameraConfig, int)? match = host.FindDeviceForTile(tile);
        // Tiles with no matching device are ignored; a match opens the search without starting it.
        if (match.HasValue) {
            (CameraConfig camera, int channel) = match.Value;
            await ShowFootageSearchAsync(camera, channel, tile, false);
        }
    }

    /// <summary>
    /// Opens the recording around a stored detection: the camera's playback from ten seconds
    /// before to twenty after, the moment marked, with the detection's saved picture and the rule
    /// shape it crossed.
    /// </summary>
    public Task ProcessEntryAsync(Attendance.Detection2 entry) {
        // An unknown camera id throws, with the entry's camera name as the message.
        CameraConfig camera = host.GetDevices().FirstOrDefault(c => c.Id == entry.Camera)
            ?? throw new InvalidOperationException(entry.CameraName);
        // The access check throws before any window is built, so a restricted channel never opens.
        AccessCheck.ThrowIfRestricted(camera, entry.Channel);
        // The offset follows the DateTime's Kind: UTC gives a zero offset, Local or Unspecified
        // the local one.
        DateTimeOffset at = new DateTimeOffset(entry.At);
        global::Core.GeometryText.Polyline? shape = global::Core.GeometryText.ParseShape(entry.Shape);
        (bool, IReadOnlyList<NormalizedPoint>)[] marks = shape == null ? [] : [(shape.IsLine, shape.Points)];
        // For a detection at 12:00:00 the range is 11:59:50 to 12:00:20.
        var window = new global::App.ImageLoading.ImageLoader(camera, entry.Channel, at.AddSeconds(-10), at.AddSeconds(20), entry.CameraName, entry.Text, entry.CameraName, at, entry.Picture, marks) {
            Owner = host.Window
        };
        window.Show();
        return Task.CompletedTask;
    }

    /// <summary>Lets the user choose a camera and channel, then opens the footage search on it.</summary>
    public async Task PickAsync() {
        var window = new ChooseCameraWindow(host, new HashSet<string>());
        // Goes on only when the dialog returns true and Chosen is set; cancelling leaves
        // everything as it was.
        if (await DialogHost.ShowOwnedDialogAsync(window, host.Window) == true && window.Chosen is { } chosen) {
            await ShowFootageSearchAsync(chosen.Camera, chosen.Channel, null, false);
        }
    }

    /// <summary>Stops the live watch and any footage search that runs.</summary>
    public void Stop() {
        Watch?.Stop();
        // Clearing the field lets StartWatching create a new monitor later.
        Watch = null;
        // Only an existing panel's scan is stopped; no panel is created here.
        page?.Scan.Stop();
    }

    /// <summary>
    /// Shows the footage search for the camera and channel over the last hour (a playing tile's
    /// range is not known here), and starts it when <paramref name="start"/> is set.
    /// </summary>
    private Task ShowFootageSearchAsync(CameraConfig camera, int channel, CameraTile? tile, bool start) {
        // At 14:30 the selection covers 13:30 to 14:30, with automatic mode.
        DateTimeOffset now = DateTimeOffset.Now;
        Page.SelectTab(DiagnosticsPanel.TabHeaders[0]);
        Page.Scan.ApplySelection(camera.Id, channel, now.AddHours(-1), now, ClipAnalyzer.Way.Auto);
        if (start) {
            Page.Scan.TriggerSearch();
        }
        return Task.CompletedTask;
    }

    private void ReportStatus(string message) {
        // Passed to UsageMonitor as its status callback; messages always show in neutral tone.
        host.SetStatus(message, StatusTone.Neutral);
    }
}
internal sealed class ChooseCameraWindow : Window {
    /// <summary>
    /// ToString returns Text so the combo boxes show it without a template; Value holds a
    /// CameraConfig or an int channel.
    /// </summary>
    private sealed record PickerItem(object Value, string Text) {
        public override string ToString() {
            return Text;
        }
    }

    private readonly ComboBox cameraBox;

    private readonly ComboBox channelBox;

    private readonly TextBlock statusText;

    /// <summary>
    /// Set only after the confirm click passes the access check.
    /// </summary>
    private (CameraConfig Camera, int Channel)? chosen;

    public (CameraConfig Camera, int Channel)? Chosen {
        get {
            return chosen;
        }
        private set {
            chosen = value;
        }
    }

    public ChooseCameraWindow(IMainView host, HashSet<string> watched) {
        ComboBox comboBox = new ComboBox();
        comboBox.Width = 360.0;
        comboBox.HorizontalAlignment = HorizontalAlignment.Left;
        this.cameraBox = comboBox;
        ComboBox comboBox2 = new ComboBox();
        comboBox2.Width = 360.0;
        comboBox2.HorizontalAlignment = HorizontalAlignment.Left;
        this.channelBox = comboBox2;
        this.statusText = new TextBlock {
            TextWrapping = TextWrapping.Wrap,
            Margin = new System.Windows.Thickness(0.0, 8.0, 0.0, 0.0),
            MinHeight = 18.0
        };
        // FindResource throws if a key is missing, so both styles must exist in the resources.
        base.Style = (System.Windows.Style)FindResource((object)typeof(Window));
        global::System.Windows.Style style = (global::System.Windows.Style)FindResource((object)StringTable.StringAt309());
        base.Title = StringTable.Pp();
        base.SizeToContent = System.Windows.SizeToContent.WidthAndHeight;
        base.ResizeMode = System.Windows.ResizeMode.NoResize;
        // Restricted cameras are left out of the list, so they cannot be picked.
        CameraConfig[] source = host.GetDevices()
            .Where(f => !AccessCheck.IsGuidRestricted(f.Id))
            .OrderBy(f => f.Name, NaturalOrder.Instance)
            .ToArray();
        this.cameraBox.ItemsSource = source.Select((CameraConfig f) => new PickerItem(f, f.Name)).ToArray();
        // Disabled until a channel list has loaded with a selection.
        System.Windows.Controls.Button confirmButton = new System.Windows.Controls.Button {
            Content = StringTable.PQ(),
            MinWidth = 96.0,
            Style = style,
            IsEnabled = false
        };
        System.Windows.Controls.Button cancelButton = new System.Windows.Controls.Button {
            Content = StringTable.eU(),
            IsCancel = true,
            MinWidth = 82.0,
            Margin = new global::System.Windows.Thickness(0.0, 0.0, 8.0, 0.0)
        };
        // Shared by the handlers below; each camera change takes a new number, and async results
        // apply only while theirs is still the latest.
        int generation = 0;
        cameraBox.SelectionChanged += OnCameraChanged;
        channelBox.SelectionChanged += OnChannelChanged;
        confirmButton.Click += delegate {
            // Both selections must be present with the expected value types; otherwise the click
            // does nothing.
            if (cameraBox.SelectedItem is PickerItem cameraItem && cameraItem.Value is CameraConfig camera && channelBox.SelectedItem is PickerItem channelItem && channelItem.Value is int channel) {
                try {
                    // Access is checked again for the exact channel; a failure shows in the status
                    // line and the dialog stays open.
                    AccessCheck.ThrowIfRestricted(camera, channel);
                } catch (Exception ex) when (!(ex is OutOfMemoryException)) {
                    StatusText.SetStatus(this.statusText, CaltaRio.App.MainWindow.DescribeException(ex), StatusTone.Failure, true);
                    return;
                }
                Chosen = (camera, channel);
                DialogHost.CloseWithResult(this, true);
            }
        };
        base.Content = new System.Windows.Controls.StackPanel {
            Margin = Typography.DialogPadding,
            Children = { new System.Windows.Controls.TextBlock {
                    Text = StringTable.Pp(),
                    FontSize = 20.0,
                    FontWeight = FontWeights.SemiBold
                }, WrapWithLabel(StringTable.StringAt257(), cameraBox), WrapWithLabel(StringTable.Pq(), channelBox), this.statusText, new System.Windows.Controls.StackPanel {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new global::System.Windows.Thickness(0.0, 14.0, 0.0, 0.0),
                    Children = { cancelButton, confirmButton }
                } }
        };
        WindowRegistry.Register(this, () => false, null);
        async void OnCameraChanged(object sender, SelectionChangedEventArgs e) {
            if (!(cameraBox.SelectedItem is PickerItem selected) || !(selected.Value is CameraConfig device)) {
                return;
            }
            // Picking camera A (request 1), then B (request 2) before A's probe returns: A's
            // results see 1 ≠ 2 and are discarded, and A's finally leaves the button alone.
            int request = ++generation;
            // The old channels are cleared and confirm is disabled while the probe runs.
            channelBox.ItemsSource = null;
            confirmButton.IsEnabled = false;
            this.statusText.Text = StringTable.StringAt2();
            global::System.IDisposable activity = CaltaRio.App.ButtonActivity.Begin(confirmButton, true);
            try {
                IReadOnlyList<(int, string)> channels = await host.ProbeProfilesAsync(device);
                if (request == generation) {
                    channelBox.ItemsSource = channels.Select(((int Slot, string Name) slot) => new PickerItem(slot.Slot, slot.Name)).ToArray();
                    // Selecting the first channel raises OnChannelChanged, which sets the confirm
                    // button's state.
                    channelBox.SelectedIndex = 0;
                }
            } catch (Exception ex) when (!(ex is OutOfMemoryException)) {
                if (request == generation) {
                    StatusText.SetStatus(this.statusText, CaltaRio.App.MainWindow.DescribeException(ex), StatusTone.Failure, true);
                }
            } finally {
                if (request == generation) {
                    // An empty or failed probe leaves no channel selected, so confirm stays
                    // disabled.
                    confirmButton.IsEnabled = channelBox.SelectedItem != null;
                }
                // Disposed on every path, including stale and failed probes.
                activity?.Dispose();
            }
        }

        void OnChannelChanged(object sender, SelectionChangedEventArgs e) {
            confirmButton.IsEnabled = channelBox.SelectedItem != null;
        }
    }

    internal static StackPanel WrapWithLabel(string label, System.Windows.Controls.Control control) {
        // The label sits above the control, with 8 units above the group and 3 between label and
        // control.
        return new System.Windows.Controls.StackPanel {
            Margin = new System.Windows.Thickness(0.0, 8.0, 0.0, 0.0),
            Children = {
                new System.Windows.Controls.TextBlock {
                    Text = label,
                    Margin = new System.Windows.Thickness(0.0, 0.0, 0.0, 3.0)
                },
                control
            }
        };
    }
}
