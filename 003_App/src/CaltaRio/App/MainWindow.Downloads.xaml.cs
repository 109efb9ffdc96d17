/*
 * Handles several main-window jobs: PTZ button and key input, wrapping the settings PTZ area in a
 * scroller, device identity and host helpers, theme toggling, and a clip download queue. For
 * downloads, EnqueueDownload adds a DownloadItem at the top of videoTiles and a job to
 * tileHandlers (queued). ProcessDownloadQueue then starts jobs through InitializeAsync only while
 * pendingOperations (running work, each value carrying a cancellation source) is empty.
 * RefreshDownloadStatus mirrors both collections in the summary text, the cancel button and the
 * viewer's stop control. The viewer is a single ScheduleDialog that ShowViewerWindow creates on
 * demand and reuses until it closes.
 */
using App.Cameras;
using App.Charting;
using App.Licensing;
using App.Recovery;
using CaltaRio.Core;
using CaltaRio.Sdk;
using Localization;
using Playback;
using Support;
using System;
using System.Globalization;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace CaltaRio.App;

public partial class MainWindow : Window, IMainView
{
    /// <summary>The PTZ speed (0-1) chosen in the configuration view's selector; 0.4 when nothing is chosen.</summary>
    private float PtzSpeedValue => cameraComboBox.SelectedItem is ComboBoxItem item && item.Tag is string tag
        ? float.Parse(tag, CultureInfo.InvariantCulture) : 0.4f;

    /// <summary>The button's PTZ triple from its tag, each component scaled by <see cref="PtzSpeedValue"/>.</summary>
    private (float Pan, float Tilt, float Zoom) GetPtzMoveVector(Button button)
    {
        // The tag must hold at least three comma-separated numbers. For example, tag "1,0,-1" at
        // speed 0.4 yields (0.4, 0, -0.4).
        var tag = button.Tag.ToString()!;
        float[] numbers = [.. tag.Split(',').Select(float.Parse)];
        float speed = PtzSpeedValue;
        return (numbers[0] * speed, numbers[1] * speed, numbers[2] * speed);
    }

    private void OnPtzButtonMouseUp(object sender, MouseButtonEventArgs e)
    {
        // Cancels the source held in addCancelSource, which the mouse-leave handler and the wired
        // key handlers also cancel. The null check makes a release with no source a no-op.
        this.addCancelSource?.Cancel();
        (sender as Button)?.ReleaseMouseCapture();
    }

    /// <summary>
    /// Does nothing when the border's child is not a Grid or when no StackPanel sits in grid row 2.
    /// </summary>
    private void WrapStackPanelInScrollViewer()
    {
        if (this.settingsSurfaceBorder.Child is not Grid rootGrid)
        {
            return;
        }

        StackPanel? ptzArea = rootGrid.Children.OfType<StackPanel>().FirstOrDefault(p => Grid.GetRow(p) == 2);
        if (ptzArea is null)
        {
            return;
        }

        // The panel must leave the grid before it becomes the ScrollViewer's content, because a
        // WPF element can have only one logical parent.
        rootGrid.Children.Remove(ptzArea);

        ScrollViewer scrollViewer = new ScrollViewer
        {
            Content = ptzArea,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Focusable = false,
        };
        Grid.SetRow(scrollViewer, 2);
        rootGrid.Children.Add(scrollViewer);

        // Caps the viewer at the space left below its own top, so it scrolls instead of
        // overflowing. For example, a 600-high grid with the viewer's top at 420 gives MaxHeight
        // 180. Math.Max stops the value going negative.
        rootGrid.SizeChanged += (_, _) =>
        {
            double top = scrollViewer.TranslatePoint(new Point(0, 0), rootGrid).Y;
            scrollViewer.MaxHeight = Math.Max(0, rootGrid.ActualHeight - top);
        };
    }

    private void WireButtonKeyEvents()
    {
        // Only buttons with a string tag that sit in panels directly under eventsPanel are wired.
        foreach (Button button in this.eventsPanel.Children.OfType<Panel>().SelectMany(p => p.Children.OfType<Button>()).Where(candidate => candidate.Tag is string))
        {
            void OnPreviewKeyDown(object sender, KeyEventArgs e)
            {
                // Auto-repeat events are skipped so a held key triggers the press only once. Null
                // is passed as the mouse arguments.
                if (!e.IsRepeat)
                {
                    this.OnMouseDownAsync(sender, null!);
                }
            }

            button.PreviewKeyDown += OnPreviewKeyDown;
            // Key release and focus loss route to the cancel handlers, the keyboard counterpart of
            // mouse-up and mouse-leave.
            button.PreviewKeyUp += this.OnCancelKeyDown;
            button.LostKeyboardFocus += this.OnCancelFocusLost;
        }
    }

    private void OnMouseLeaveCancel(object sender, System.Windows.Input.MouseEventArgs e)
    {
        this.addCancelSource?.Cancel();
    }

    /// <summary>
    /// Tuple equality compares all three parts, so a match needs the same tile object, the same
    /// config Id (null without a config) and the same normalized token.
    /// </summary>
    private static (CameraTile, Guid?, string) GetDeviceKey(CameraTile tile)
    {
        return (tile, tile.Config?.Id, NormalizeProfileToken(tile.ProfileToken));
    }

    private static string NormalizeProfileToken(string token)
    {
        // A token carrying the prefix is reduced to the prefix plus the text between its first and
        // second colons, dropping anything after. A token without the prefix is returned
        // unchanged.
        if (token.StartsWith(StringTable.ProfileTokenPrefix(), StringComparison.Ordinal))
        {
            string[] parts = token.Split(':');
            if (parts != null && parts.Length >= 2)
            {
                return StringTable.ProfileTokenPrefix() + parts[1];
            }
        }
        return token;
    }

    private bool IsSameAsLastKey(CameraTile tile)
    {
        return this.pendingSwapRequest == GetDeviceKey(tile);
    }

    private void ResetCancellation()
    {
        // The field is copied and nulled before Cancel runs, so a repeated or re-entrant call
        // finds no source and returns early. The focused camera and the rewind label are reset
        // along with it.
        CancellationTokenSource? source = this.snapshotCancellation;
        if (source is null)
        {
            return;
        }
        this.snapshotCancellation = null;
        this.focusedCameraId = null;
        this.rewindButton.Content = StringTable.RewindButtonText();
        source.Cancel();
    }

    private static int ResolveThreadCount(string text, int fallback)
    {
        try
        {
            // The parser is capped at 256 and only Item1 is used. On ArgumentException or
            // InvalidOperationException the fallback is clamped to 1..256, so 0 becomes 1 and 500
            // becomes 256. Other exceptions propagate.
            return global::D.ChannelParser.Parse(text, 256).Item1;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            return Math.Clamp(fallback, 1, 256);
        }
    }

    private (IReadOnlyList<(CameraConfig, bool, string)>, string, StatusTone) AddDevicesAndReport(IReadOnlyList<CameraConfig> configs)
    {
        // Without permission nothing is attempted. Every config is reported as not added, with a
        // failure tone and a message naming the current permission holder.
        if (!PermissionGate.IsAllowed(StringTable.AddDevicesPermission()))
        {
            return (
                configs.Select(config => (config, false, StringTable.StringAt2())).ToArray(),
                StringTable.PermissionDeniedPrefix() + PermissionGate.Current?.Name + StringTable.PermissionDeniedSuffix(),
                StatusTone.Failure);
        }

        IReadOnlyList<(CameraConfig, DeviceAddOutcome, string)> results = this.ConfirmStopStreams(configs, StringTable.ImportSourceName());
        var (summary, tone) = BuildAddResultSummary(results);
        // The summary's first character is lower-cased to follow the prefix, so the summary must
        // be non-empty.
        this.ShowStatusLine(StringTable.AddResultPrefix() + char.ToLower(summary[0]) + summary.Substring(1), tone);

        // Only results marked Added are mapped to tree items, and OfType drops unmapped ones.
        // LoadPageAsync is started without awaiting.
        DeviceTreeItem[] added = results
            .Where(result => result.Item2 == DeviceAddOutcome.Added)
            .Select(this.GetItemForResult)
            .OfType<DeviceTreeItem>()
            .ToArray();
        if (added.Length != 0)
        {
            this.LoadPageAsync(added, false);
        }

        // The returned list flattens each outcome to a bool: true only for Added.
        return (
            results.Select(result => (result.Item1, result.Item2 == DeviceAddOutcome.Added, result.Item3)).ToArray(),
            summary,
            tone);
    }

    private static string[] GetDeviceHosts(CameraConfig config)
    {
        return new[] { config.SdkHost }
            .Concat(new[] { config.DeviceUrl, config.RtspUrl }.Select(url => Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) ? uri.Host : null))
            .Where(host => !string.IsNullOrWhiteSpace(host))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray()!;
    }

    private static bool DeviceMatchesHost(CameraConfig config, string host)
    {
        // SdkHost is checked first. The URL hosts are compared only when it differs, and a URL
        // that fails to parse never matches.
        if (config.SdkHost.Equals(host, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        return new[] { config.DeviceUrl, config.RtspUrl }.Any(url =>
            Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) && uri.Host.Equals(host, StringComparison.OrdinalIgnoreCase));
    }

    private static string ReplaceUriHost(string url, string oldHost, string newHost)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) || !uri.Host.Equals(oldHost, StringComparison.OrdinalIgnoreCase))
        {
            return url;
        }
        return new UriBuilder(uri) { Host = newHost }.Uri.AbsoluteUri;
    }

    private void OnThemeToggleClicked(object sender, RoutedEventArgs e)
    {
        // The theme is applied and audited before saving. An IOException from the save only shows
        // an info status, and the new theme stays in effect.
        ThemeManager.ApplyTheme(!ThemeManager.IsDark);

        this.UpdateThemeButton();
        this.ScheduleHeaderMeasure();
        App.Audit?.Record(StringTable.AuditThemeToggle(), ThemeManager.IsDark ? StringTable.ThemeDark() : StringTable.ThemeLight());
        try
        {
            ThemeManager.SaveTheme();
        }
        catch (IOException)
        {
            this.ShowInfoStatus(StringTable.ThemeNotSaved());
        }
    }

    private void UpdateThemeButton()
    {
        // fullscreenButton carries the theme toggle here. In symbol mode it shows the icon only,
        // at width 48 with a tooltip; otherwise it shows icon, separator and label at width 116
        // with no tooltip.
        if (this.fullscreenButton is null)
        {
            return;
        }

        bool dark = ThemeManager.IsDark;
        string icon = dark ? StringTable.ThemeIconWhenDark() : StringTable.ThemeIconWhenLight();
        string label = dark ? StringTable.ThemeLabelWhenDark() : StringTable.ThemeLabelWhenLight();
        this.fullscreenButton.Content = this.SymbolButtons ? icon : icon + StringTable.StringAt132() + label;
        this.fullscreenButton.Width = this.SymbolButtons ? 48 : 116;
        this.fullscreenButton.ToolTip = this.SymbolButtons ? StringTable.ThemeSwitchToPrefix() + label.ToLowerInvariant() : null;
    }

    /// <summary>
    /// Counts queued jobs plus running operations.
    /// </summary>
    private int PendingDownloads => this.tileHandlers.Count + this.pendingOperations.Count;

    private void EnqueueDownload(DeviceTreeItem device, DateTimeOffset from, DateTimeOffset to, string path)
    {
        var entry = new DownloadItem(Path.GetFileName(path), path);
        // The entry goes in at index 0 so the newest download is listed first. The job keeps a
        // reference to it so CancelDownload can find it.
        this.videoTiles.Insert(0, entry);
        this.tileHandlers.Add(new CameraSourceKey(device, from, to, path, entry));
        this.RefreshDownloadStatus();
        this.ProcessDownloadQueue();
    }

    private void CancelAllDownloads()
    {
        // Queued jobs are marked cancelled and cleared before any running ones are cancelled. The
        // running keys are snapshotted so the loop never enumerates the live dictionary.
        foreach (var job in this.tileHandlers)
        {
            job.Task.Status = StringTable.DownloadsCancelled();
        }
        this.tileHandlers.Clear();
        foreach (var entry in this.pendingOperations.Keys.ToArray())
        {
            this.CancelDownload(entry);
        }
        App.Audit.Record(StringTable.AuditDownloads(), StringTable.AuditCancelAllDownloads());
        this.RefreshDownloadStatus();
    }

    internal void CancelDownload(DownloadItem entry)
    {
        // Entries that are not running are ignored. A queued entry is removed and marked cancelled
        // at once. A running one only has its source signalled, and an already-disposed source is
        // tolerated.
        if (!entry.Running)
        {
            return;
        }
        if (this.tileHandlers.RemoveAll(job => ReferenceEquals(job.Task, entry)) > 0)
        {
            entry.Status = StringTable.DownloadsCancelled();
            this.RefreshDownloadStatus();
            return;
        }
        if (this.pendingOperations.TryGetValue(entry, out var worker))
        {
            try
            {
                worker.Item2.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }

    private void RefreshDownloadStatus()
    {
        // Only running entries count. The text shows nothing for none, the single progress for
        // one, and otherwise the count plus the rounded average; progress 40 and 65 average 52.5,
        // which Math.Round's banker's rounding makes 52.
        var active = this.pendingOperations.Keys.Where(e => e.Running).ToArray();
        int queued = this.tileHandlers.Count;
        bool working = active.Length > 0 || queued > 0;

        this.cancelDateButton.IsEnabled = working;
        this.cancelDateButton.FontWeight = working ? FontWeights.SemiBold : FontWeights.Normal;

        string statusText = active.Length switch
        {
            0 => StringTable.StringAt2(),
            1 => StringTable.StringAt11() + global::D.NumberFormatHolder.Format(active[0].Progress, StringTable.PercentFormat()),
            _ => string.Concat(
                StringTable.StringAt11(),
                active.Length,
                StringTable.DownloadsInProgressSuffix(),
                global::D.NumberFormatHolder.Format(
                    (int)Math.Round(active.Average(e => e.Progress)),
                    StringTable.PercentFormat())),
        };

        this.dateRangeText.Text = StringTable.DownloadSummaryPrefix()
            + statusText
            + (queued > 0 ? StringTable.DownloadsQueuedPrefix() + queued : StringTable.StringAt2());

        // The viewer's stop control follows the same working flag. It is skipped while no viewer
        // is open.
        this.playbackController?.SetStopEnabled(working);
    }

    private CameraSourceKey? DequeueNextPending()
    {
        // Takes the first queued job that CanStartOperation accepts; jobs it rejects keep their
        // queue order.
        var job = this.tileHandlers.FirstOrDefault(this.CanStartOperation);
        if (job is not null)
        {
            this.tileHandlers.Remove(job);
        }
        return job;
    }

    private void ProcessDownloadQueue()
    {
        while (true)
        {
            // Only one operation may run at a time: the loop stops as soon as pendingOperations
            // holds any entry.
            if (this.pendingOperations.Count >= 1)
            {
                break;
            }

            var job = this.DequeueNextPending();
            if (job is null)
            {
                break;
            }

            // The activity indicator on the cancel button is begun once for the first started job.
            // It is disposed below when nothing is pending.
            if (this.subscriptionHandle is null)
            {
                this.subscriptionHandle = ButtonActivity.Begin(this.cancelDateButton, false);
            }

            this.InitializeAsync(job);
        }
        if (this.pendingOperations.Count == 0)
        {
            this.subscriptionHandle?.Dispose();
            this.subscriptionHandle = null;
        }
        this.RefreshDownloadStatus();
    }

    private void OnScheduleClicked(object sender, RoutedEventArgs e)
    {
        // Checked devices win; otherwise the single target device is used; otherwise a toast asks
        // for a selection.
        var devices = this.GetAllDevices() is { Length: > 0 } checked_ ? checked_ : this.GetTargetDevice() is { } single ? new[] { single } : Array.Empty<DeviceTreeItem>();
        if (devices.Length == 0)
        {
            StatusToast.Show(this, StringTable.SelectDeviceFirst(), StatusTone.Neutral);
            return;
        }

        if (!this.TryGetTimeRange(out var from, out var to))
        {
            return;
        }

        // The devices and range are stored in pendingPlaybackRange before the viewer opens.
        this.pendingPlaybackRange = (devices, from, to);

        this.ShowViewerWindow();

        string rangeText;
        if (devices.Length == 1)
        {
            rangeText = GetDisplayName(devices[0]);
        }
        else
        {
            // For several devices the text gives the count, at most six names and a "more" suffix
            // past six. For example, nine devices list six names followed by the suffix.
            rangeText = devices.Length + StringTable.DevicesSuffix()
                      + string.Join(StringTable.ListSeparator(), devices.Take(6).Select(GetDisplayName))
                      + (devices.Length > 6 ? StringTable.MoreSuffix() : StringTable.StringAt2());
        }

        // The start is shown with the date-time format and the end with the time format only. The
        // duration passed along is to minus from.
        this.playbackController.ShowMessage(
            rangeText
            + StringTable.StringAt198() + from.LocalDateTime.ToString(StringTable.DateTimeFormat(), CultureInfo.CurrentCulture)
            + StringTable.RangeUntil() + to.LocalDateTime.ToString(StringTable.TimeFormat(), CultureInfo.CurrentCulture),
            to - from);
    }

    private void OnViewerClicked(object sender, RoutedEventArgs e)
    {
        // Read before ShowViewerWindow, which sets playbackController, so only a newly opened
        // viewer receives the empty message.
        bool wasOpen = this.playbackController is not null;

        this.ShowViewerWindow();

        if (!wasOpen)
        {
            this.playbackController.ShowMessage(null, TimeSpan.Zero);
        }
    }

    private void ShowViewerWindow()
    {
        // Only one viewer exists at a time: an open one is restored if minimized and activated
        // instead of being recreated.
        if (this.playbackController is { } existing)
        {
            if (existing.WindowState == WindowState.Minimized)
            {
                existing.WindowState = WindowState.Normal;
            }
            existing.Activate();
            return;
        }

        this.playbackController = new ScheduleDialog(this.videoTiles, this.PromptForFolderAsync, this.CancelDownload, this.CancelAllDownloads, this.activeRangeMode)
        {
            Owner = this,
        };
        // Clearing the field on Closed makes the next call build a fresh dialog.
        this.playbackController.Closed += (_, _) => this.playbackController = null;
        DialogHost.CenterOverOwner(this.playbackController, this);
        this.playbackController.Show();
        this.RefreshDownloadStatus();
    }

    private void StartDownloadJobs(IReadOnlyList<(DeviceTreeItem, DateTimeOffset, DateTimeOffset)> jobs, string folder)
    {
        // Seeded with the destinations of queued and running jobs and compared case-insensitively.
        // The same set is passed for every job in the batch.
        HashSet<string> usedNames = new(
            this.tileHandlers.Select(job => job.Destination)
                .Concat(this.pendingOperations.Values.Select(s => s.Item1.Destination)),
            StringComparer.OrdinalIgnoreCase);
        foreach (var job in jobs)
        {
            DeviceTreeItem device = job.Item1;
            DateTimeOffset from = job.Item2;
            DateTimeOffset to = job.Item3;
            var file = ClipNaming.MakeUniquePath(folder, this.BuildClipTitle(device, from, to), usedNames);
            this.EnqueueDownload(device, from, to, file);
        }
    }

    /// <summary>
    /// A clip of one channel of the device (ChannelPickerDialog: the channel, a range of at most a
    /// day): the channel's row joins the download queue, saved in the recordings folder, and the
    /// downloads viewer shows it. A channel the tree has no row for gets a detached one, as
    /// FindChannelDevice builds for a tile.
    /// </summary>
    private async Task ExportChannelClipAsync(DeviceTreeItem item)
    {
        if (!EnsureAllowed(StringTable.StringAt1586()))
        {
            return;
        }
        // The picker offers at least as many channels as the item's own channel number and
        // preselects that channel.
        var dialog = new ChannelPickerDialog(Math.Max(this.GetChannelCount(item.Camera), GetChannelNumber(item)), GetChannelNumber(item)) { Owner = this };
        if (await DialogHost.ShowOwnedDialogAsync(dialog, this) != true || dialog.Result is not { } picked)
        {
            return;
        }
        // When the camera-channel check fails, a neutral status is shown and nothing is queued.
        if (!AccessCheck.A().A(item.Camera.Id, picked.Channel))
        {
            ShowNeutralStatus(AccessCheck.A(AccessCheck.A()));
            return;
        }

        DeviceTreeItem device = this.FindTreeItem(item.Camera.Id) ?? item;
        // Prefers a tree child with the picked channel. Next it uses the item itself if its
        // channel matches; otherwise it builds a detached item for that channel.
        DeviceTreeItem source = device.Children.FirstOrDefault(child => child.IsChannel && GetChannelNumber(child) == picked.Channel)
            ?? (GetChannelNumber(item) == picked.Channel
                ? item
                : new DeviceTreeItem(item.Camera, DeviceSource.CameraForProfile(picked.Channel), FormatTileName(picked.Channel, null)));
        // Creates the recordings folder if missing, so unique-path naming and the download have a
        // target; CreateDirectory does nothing when it exists.
        string folder = new DataFolder(App.DataRoot).Folder;
        Directory.CreateDirectory(folder);
        this.StartDownloadJobs(new[] { (source, picked.Start, picked.End) }, folder);
        // Opens or raises the viewer so the newly queued download is visible.
        this.OnViewerClicked(this, new RoutedEventArgs());
    }
}
