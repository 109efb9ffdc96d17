/*
 * Small nested context classes that hold captured state for MainWindow's async handlers, LINQ
 * predicates and selectors. The caller fills each instance's public fields before passing one of
 * its methods along, and the methods read only those fields plus the owning window. The preset,
 * profile and discovery contexts check a permission through AccessGuard before contacting a camera
 * or opening the dialog. The segment contexts query recorded usage for a time range, then filter
 * and clip the results, and the progress reporter maps scan progress onto a DownloadItem.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using App.Cameras;
using App.Charting;
using App.Licensing;
using App.Recovery;
using CaltaRio.Core;
using Localization;
using Playback;
using Support;

namespace CaltaRio.App;

public partial class MainWindow
{
    private sealed partial class ProfileLoadContext
    {
        public MainWindow Window = null!;
        public CameraTile Camera16 = null!;
        public global::Core.ICameraControl? Control;
        public CameraEntry? Channel;
        public string Token5 = null!;

        /// <summary>Deletes the chosen preset from the camera, then lists the presets again.</summary>
        internal async Task ReloadAsync()
        {
            // The permission check comes before any camera traffic, and the 10 second timeout
            // covers only the delete, not the reload that follows.
            AccessGuard.Demand(StringTable.PtzPermission());
            using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
            {
                // Control and Channel are nullable, so the caller must set both. Channel.Token
                // names the preset to remove from the tile's profile.
                await Control!.DeletePresetAsync(Camera16.ProfileToken, Channel!.Token, timeout.Token);
            }
            await Window.ReloadProfilesAsync(Camera16, Control);
        }

        /// <summary>Lists the presets of the tile again, after the PTZ tile changed.</summary>
        internal async Task SyncChannelsAsync()
        {
            // Unlike ReloadAsync, this makes no permission check and passes no camera control.
            await Window.LoadPtzPresetsAsync(Camera16);
        }
    }

    private sealed partial class ProfileCommandContext
    {
        public MainWindow Window = null!;
        public CameraTile Profile = null!;
        public CameraEntry Camera12 = null!;
        public global::Core.ICameraControl Media = null!;

        /// <summary>
        /// Re-lists presets for the tile through the Media control, with no permission check.
        /// </summary>
        internal async Task LoadCamerasAsync()
        {
            await Window.ReloadProfilesAsync(Profile, Media);
        }

        /// <summary>
        /// Stores the current position as the preset named by Camera12. The status line is reached
        /// only if the save returns without throwing within the timeout.
        /// </summary>
        internal async Task SyncCameraAsync()
        {
            AccessGuard.Demand(StringTable.ProfileChangePermission());
            using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
            {
                await Media.SavePresetAsync(Profile.ProfileToken, Camera12.Token, timeout.Token);
            }

            Window.SetStatus(string.Concat(StringTable.ProfileAppliedPrefix(), Camera12.Name, StringTable.StatusSuffix()), StatusTone.Success);
        }
    }

    private sealed class DiscoveryDialogContext
    {
        public object? Sender;
        public MainWindow Owner = null!;

        internal async Task ShowDiscoveryDialogAsync()
        {
            AccessGuard.Demand(StringTable.DiscoveryPermission());
            // A missing sender, a sender that is not a FrameworkElement, or a null Tag all give a
            // null tag.
            var tag = (Sender as FrameworkElement)?.Tag?.ToString();
            DiscoveryScanMode mode;
            if (tag == StringTable.OnvifScanTag())
            {
                mode = DiscoveryScanMode.Onvif;
            }
            else if (tag == StringTable.VendorScanTag())
            {
                mode = DiscoveryScanMode.Vendor;
            }
            else
            {
                // Any tag that matches neither scan tag falls through to the deep scan.
                mode = DiscoveryScanMode.Deep;
            }

            // ExistingCameras is an array copy, so the dialog sees the camera list as it was when
            // it opened. ScanOnOpen starts the scan at once.
            var window = new ProvisioningWindow(mode, false)
            {
                Owner = Owner,
                ExistingCameras = Owner.cameras.ToArray(),
                ScanOnOpen = true,
                AddDevices = Owner.AddDevicesAndReport
            };
            window.NetworkChanged += Owner.ProcessSelectedDeviceAsync;
            window.PasswordChanged += Owner.ApplyDeviceCredentialsAsync;
            await DialogHost.ShowOwnedDialogAsync(window, Owner);
        }
    }

    private sealed class DeviceUrlRewriteContext
    {
        public string HostToReplace = null!;
        public string ReplacementHost = null!;

        internal bool MatchesHost(CameraConfig device)
        {
            return DeviceMatchesHost(device, HostToReplace);
        }

        internal CameraConfig ReplaceHost(CameraConfig device)
        {
            // The with-expression builds a new record and leaves the passed device unchanged.
            // SdkHost is replaced only when it equals HostToReplace ignoring case, while both URLs
            // go through ReplaceUriHost.
            var copy = device with
            {
                SdkHost = device.SdkHost.Equals(HostToReplace, StringComparison.OrdinalIgnoreCase) ? ReplacementHost : device.SdkHost,
                DeviceUrl = ReplaceUriHost(device.DeviceUrl, HostToReplace, ReplacementHost),
                RtspUrl = ReplaceUriHost(device.RtspUrl, HostToReplace, ReplacementHost),
            };
            return copy;
        }
    }

    private sealed class DeviceAccountContext
    {
        public IReadOnlyList<string> ExpectedUsernames = null!;
        public string ExpectedUsername = null!;
        public Func<CameraConfig, bool>? FilterPredicate;
        public string Password = null!;

        internal bool MatchesAccount(CameraConfig device)
        {
            // A device passes only if its host matches any expected host and its username matches.
            // Only then is the optional filter applied, and a null filter accepts.
            if (ExpectedUsernames.Any(host => DeviceMatchesHost(device, host)) && AccountNames.Matches(device.Username, ExpectedUsername))
            {
                return FilterPredicate?.Invoke(device) ?? true;
            }

            return false;
        }

        internal CameraConfig ApplyPassword(CameraConfig device)
        {
            // Only Password differs in the copy. The passed record is left as it was.
            var copy = device with { Password = Password };
            return copy;
        }
    }

    private sealed class HostMatchContext
    {
        public string Host = null!;

        internal bool IsSameHost(string url)
        {
            // A relative or unparsable URL yields false. Port, scheme and path are ignored, and
            // the host compares case-insensitively.
            return Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Host.Equals(Host, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class TaskMatchContext
    {
        public DownloadItem ScanTask = null!;

        internal bool MatchesTask(CameraSourceKey key)
        {
            return key.Task == ScanTask;
        }
    }

    private sealed class CanStartMatcher
    {
        public CameraSourceKey Target = null!;

        internal bool MatchesCamera((CameraSourceKey, CancellationTokenSource) running)
        {
            // Only the camera Id is compared, so a running entry for any channel or task of the
            // same camera matches. The token in Item2 is not read.
            return running.Item1.Source.Camera.Id == Target.Source.Camera.Id;
        }
    }

    private sealed class ActivePopupClearHandler
    {
        public MainWindow Window = null!;
        public ScheduleDialog Dialog = null!;

        internal void ClearActivePopup(object sender, EventArgs e)
        {
            // The field is cleared only while it still holds this dialog, so a dialog opened later
            // keeps its reference.
            if (Window.playbackController == Dialog)
            {
                Window.playbackController = null;
            }
        }
    }

    private sealed class SegmentQueryContext
    {
        public IReadOnlyList<DeviceTreeItem> Items = null!;
        public DateTimeOffset From;
        public DateTimeOffset To;

        internal async Task<(DeviceTreeItem, TimeRange[], string?)> QueryItemAsync(DeviceTreeItem item)
        {
            try
            {
                // Each item gets its own timeout that grows with the batch size, 30 s plus 3 s per
                // item. With 10 items that gives 60 s.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30 + 3 * Items.Count));
                var usage = await UsageQueries.GetSegmentUsage(item.Camera, new SingleItemList<int>(GetChannelNumber(item)), From, To, timeout.Token);
                // Keeps event segments that overlap the range, clips them to it, then drops the
                // ones IsLongEnough rejects.
                return (item, usage.Segments
                    .Where(IsEventInRange)
                    .Select(ClipToRange)
                    .Where(DelegateCache2.Instance.IsLongEnough)
                    .ToArray(), null);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Any failure except OutOfMemoryException is logged, and the item is still
                // returned, with no segments and the error text.
                App.Audit.Record(StringTable.SegmentAuditCategory(), StringTable.ResourceText5995(), item.Camera.Id, global::d.ErrorFormatter.Describe(ex), null, null);
                return (item, Array.Empty<TimeRange>(), DescribeException(ex));
            }
        }

        internal bool IsEventInRange(TimeRange segment)
        {
            // The overlap test is strict, so a segment ending exactly at From or starting exactly
            // at To is excluded.
            return segment.Event && segment.End > From && segment.Start < To;
        }

        internal TimeRange ClipToRange(TimeRange segment)
        {
            // Example: with a range of 10:00–11:00, a segment from 09:50 to 10:20 becomes
            // 10:00–10:20. The event flag is set because only event segments reach this step.
            return new TimeRange(segment.Start < From ? From : segment.Start, segment.End > To ? To : segment.End, true);
        }
    }

    private sealed class ScanProgressReporter
    {
        public MainWindow Window = null!;
        public DownloadItem ScanTask = null!;

        internal void ReportProgress(int percent)
        {
            // Progress that arrives after the task stops is dropped, so a finished or cancelled
            // item keeps its values.
            if (!ScanTask.Running)
            {
                return;
            }

            ScanTask.Status = StringTable.ProcessingStatus();
            // The first phase maps 0–100 onto 0–90: 50 gives 45, and values above 100 cap at 90.
            ScanTask.Progress = Math.Min(90, percent * 9 / 10);
            Window.OnRefreshRequested(ScanTask);
        }

        internal void ReportFinalProgress(int percent)
        {
            if (!ScanTask.Running)
            {
                return;
            }

            // The final phase adds at most 9 with integer division: 50 gives 94, and 100 gives 99,
            // so this never reports 100.
            ScanTask.Progress = 90 + Math.Min(9, percent * 9 / 100);
            Window.OnRefreshRequested(ScanTask);
        }
    }

    private sealed class SegmentFetchContext
    {
        public DateTimeOffset From;
        public DateTimeOffset To;
        public CancellationTokenSource Cancellation = null!;

        internal async Task<IReadOnlyList<TimeRange>> FetchSegmentsAsync((CameraConfig, int[]) device)
        {
            try
            {
                // Every exception is caught here, OutOfMemoryException included, and a failing
                // device contributes an empty list.
                return (await UsageQueries.GetSegmentUsage(device.Item1, device.Item2, From, To, Cancellation.Token)).Segments;
            }
            catch (Exception ex)
            {
                App.Audit.Record(
                    StringTable.ResourceText5996(),
                    ex is global::App.Devices.PlateException ? StringTable.ExpectedFailureText() : StringTable.StringAt299(),
                    device.Item1.Id,
                    global::d.ErrorFormatter.Describe(ex),
                    null,
                    null);
                return Array.Empty<TimeRange>();
            }
        }
    }

    private sealed class DeviceKeyContext
    {
        public (CameraConfig, int[]) Device;

        internal (Guid, int) MakeKey(int channel)
        {
            // Pairs the device Id with a channel, so the same channel number on different devices
            // gives distinct keys.
            return (Device.Item1.Id, channel);
        }
    }

    private sealed class EventSegmentFilterContext
    {
        public bool ShowEvents;
        public bool ShowOtherSegments;

        internal bool Accepts(TimeRange segment)
        {
            // Non-event segments are controlled by ShowOtherSegments and event segments by
            // ShowEvents.
            if (!segment.Event)
            {
                return ShowOtherSegments;
            }

            return ShowEvents;
        }
    }

    private sealed class BorderFlashContext
    {
        public DispatcherTimer Timer = null!;
        public Control Target = null!;
        public Brush Brush = null!;

        internal void ResetBorder(object sender, EventArgs e)
        {
            // Stopping the timer makes the flash reset happen once.
            Timer.Stop();
            // The border is cleared only if it still shows the flash brush, so a brush set in the
            // meantime stays.
            if (Target.BorderBrush == Brush)
            {
                Target.ClearValue(Control.BorderBrushProperty);
            }
        }
    }

    private sealed class RangeTextContext
    {
        public NumberWheel? FirstPart;
        public NumberWheel? SecondPart;
        public NumberWheel? ThirdPart;
        public TextBox TextBox = null!;
        public Popup Popup = null!;

        internal void UpdateText()
        {
            // If any wheel is missing, the text is left unchanged. Otherwise each value is
            // formatted with the two-digit format and joined with the separator.
            if (FirstPart != null && SecondPart != null && ThirdPart != null)
            {
                TextBox.Text = string.Concat(
                    FirstPart.Value.ToString(StringTable.TwoDigitFormat()),
                    StringTable.TimeSeparator(),
                    SecondPart.Value.ToString(StringTable.TwoDigitFormat()),
                    StringTable.TimeSeparator(),
                    ThirdPart.Value.ToString(StringTable.TwoDigitFormat()));
            }
        }

        internal void OnApplyClick(object sender, RoutedEventArgs e)
        {
            // Writes the text before closing the popup, then returns focus to the box.
            UpdateText();
            Popup.IsOpen = false;
            TextBox.Focus();
        }
    }

    private sealed class TimeWindowContext
    {
        public TimeSpan Tolerance;

        internal bool IsBeforeWindow(TimeSpan value)
        {
            // The window spans Tolerance ± 1 s, with both ends inclusive. With a 5 s tolerance,
            // 3.9 s is before the window and 4 s is not.
            return value < Tolerance - TimeSpan.FromSeconds(1);
        }

        internal bool IsAfterWindow(TimeSpan value)
        {
            return value > Tolerance + TimeSpan.FromSeconds(1);
        }
    }

    private sealed class CameraTitleContext
    {
        public int Channel;

        internal bool IsSameChannel(DeviceTreeItem item)
        {
            // Only channel nodes can match, and the node's channel number must equal Channel.
            return item.IsChannel && GetChannelNumber(item) == Channel;
        }
    }

    private sealed partial class PanelContext
    {
        public MainWindow Owner = null!;
        public Panel DragArea = null!;
    }
}
