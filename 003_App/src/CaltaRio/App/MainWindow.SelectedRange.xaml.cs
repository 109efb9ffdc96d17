/*
 * Part of the main window: turning the recorded ranges of the chosen devices into a start time in
 * the date and time controls, restoring a saved startup group, and handling several toolbar
 * buttons. ComputeSelectedRangeAsync queries device groups concurrently and writes the earliest
 * result into the calendar and time boxes. RestoreStartupGroupAsync waits for video to be ready
 * before it activates the saved layout, and falls back to LoadStateAsync when there is no usable
 * group. The click handlers check permissions, then open owned dialogs or run camera work through
 * RunGuarded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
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

public partial class MainWindow
{
    /// <summary>
    /// Groups devices by the cache's camera key and resolves one range per group in parallel. It
    /// returns null when no group yields a range, when any range matches query.IsBeforeLimit, when
    /// the earliest value is later than now, or when TryGetTimeRange fails. Otherwise it sets the
    /// UI fields and returns what TryGetTimeRange gives, not the raw ranges.
    /// </summary>
    private async Task<(DateTimeOffset, DateTimeOffset)?> ComputeSelectedRangeAsync(IReadOnlyList<DeviceTreeItem> devices, DateTimeOffset requestedStart, DateTimeOffset end)
    {
        DateRangeQuery query = new DateRangeQuery();
        query.Start3 = requestedStart;
        query.Limit = end;
        // The token cancels the lookups after 20 seconds, and the using block disposes it once the
        // method leaves this scope.
        query.Cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        using (query.Cancellation)
        {
            (DateTime, DateTime)?[] results = await Task.WhenAll(devices.GroupBy(DelegateCache2.Instance.GetItemCameraKey).Select(query.ResolveRangeAsync));
            (DateTime, DateTime)[] ranges = results.Where(DelegateCache2.Instance.HasRange).Select(DelegateCache2.Instance.GetRange).ToArray();
            if (ranges.Length == 0 || ranges.Any(query.IsBeforeLimit))
            {
                return null;
            }

            DateTime earliest = ranges.Min(new Func<(DateTime, DateTime), DateTime>(DelegateCache2.Instance.CreateBookmark));
            // This compares against local DateTime.Now, so an earliest value still in the future
            // shows a status line and selects nothing.
            if (earliest > DateTime.Now)
            {
                ShowStatusLine(StringTable.ResourceText5758() + query.Start3.LocalDateTime.ToString(StringTable.RangeStartFormat()) + StringTable.ResourceText5759() + earliest.ToString(StringTable.RangeFirstFormat()) + StringTable.ResourceText5760(), StatusTone.Neutral);
                return null;
            }

            // The date and time fields are set before TryGetTimeRange is called, and the end box
            // is reset to its default text.
            dateCalendar.SelectedDate = earliest.Date;
            dateCalendar.DisplayDate = earliest.Date;
            // The invariant culture keeps the time text independent of the user's regional
            // settings.
            startTimeTextBox.Text = earliest.ToString(StringTable.TimeTextFormat(), CultureInfo.InvariantCulture);
            endTimeTextBox.Text = StringTable.EndTimeDefaultText();
            if (!TryGetTimeRange(out DateTimeOffset from, out DateTimeOffset to))
            {
                return null;
            }

            App.Audit.Record(StringTable.ResourceText5761(), StringTable.RangeAuditTarget(), null, null, earliest.ToString(StringTable.RangeAuditFormat(), CultureInfo.InvariantCulture), null);
            ShowStatusLine(StringTable.StringAt269() + query.Start3.LocalDateTime.ToString(StringTable.RangeStartFormat()) + StringTable.ResourceText5762() + earliest.ToString(StringTable.RangeFirstFormat()) + StringTable.RangeStatusSuffix(), StatusTone.Neutral);
            return (from, to);
        }
    }

    private async Task RestoreStartupGroupAsync()
    {
        DeviceFilter filter = new DeviceFilter();
        Guid? startupGroup = UserSettings.Current.StartupGroup;
        if (startupGroup.HasValue)
        {
            filter.GroupId = startupGroup.GetValueOrDefault();
            CameraGroup startupLayout = alertItems.FirstOrDefault(filter.MatchesGroup);
            if (startupLayout != null && AccessGuard.IsAllowed(StringTable.StartupGroupPermission()))
            {
                int elapsedMs = 0;
                // Polls every 100 ms for up to 30000 ms, at most 300 waits. If VideoReady turns
                // true after 250 ms, checks happen at 0, 100, 200 and 300, and the loop exits with
                // elapsedMs at 300.
                while (!VideoReady && elapsedMs < 30000)
                {
                    await Task.Delay(100);
                    elapsedMs += 100;
                }

                // Gives up quietly here without falling back to LoadStateAsync.
                if (!VideoReady || isDragInProgress)
                {
                    return;
                }

                // Any failure except OutOfMemoryException is shown through ShowError. An
                // out-of-memory error propagates.
                try
                {
                    await ActivateLayoutAsync(startupLayout);
                    App.Audit.Record(StringTable.ResourceText5763(), StringTable.ResourceText5764(), null, null, startupLayout.Id.ToString(StringTable.StringAt104()), null);
                }
                catch (Exception ex) when (!(ex is OutOfMemoryException))
                {
                    ShowError(ex);
                }

                return;
            }
        }

        // Reached when no startup group is saved, when no group in alertItems matches it, or when
        // permission is denied.
        await LoadStateAsync();
    }

    private async void OnRecorderListClick(object sender, RoutedEventArgs e)
    {
        if (!AccessGuard.IsAllowed(StringTable.RecorderListPermission()))
        {
            ShowNeutralStatus(AccessGuard.DescribeDenial(StringTable.RecorderListPermission()));
            return;
        }

        // Only cameras that pass CanUseCamera go to the dialog, and with none an info status is
        // shown instead.
        CameraConfig[] configs = cameras.Where(CanUseCamera).ToArray();
        if (configs.Length == 0)
        {
            ShowInfoStatus(StringTable.ResourceText5765());
            return;
        }

        // The HashSet collapses duplicate camera ids from the ticked nodes.
        HashSet<Guid> tickedIds = TickedManagedNodes.Select(DelegateCache2.Instance.GetCameraIdForFilter).ToHashSet();
        await DialogHost.ShowOwnedDialogAsync(new RecorderListWindow(configs, tickedIds, GetChannelCount, FindCameraName) { Owner = this }, this);
    }

    private async void OnShowSecondTabClick(object sender, RoutedEventArgs e)
    {
        using (ButtonActivity.Begin(sender as Button, true))
        {
            // Index 1 is the second tab. The awaited completed task finishes at once, so the
            // button activity scope ends right after the switch.
            MainTabs.SelectedIndex = 1;
            await Task.CompletedTask;
        }
    }

    private async Task FocusProblemDeviceAsync(ProblemDetail detail)
    {
        DeviceTreeItem item = FindTreeItem(detail.DeviceId);
        if (item == null)
        {
            return;
        }

        // Yielding lets pending dispatcher work run before the device is selected.
        await Dispatcher.Yield();
        SelectDevice(item);
    }

    private async void OnCameraButtonClick(object sender, RoutedEventArgs e)
    {
        ButtonContext context = new ButtonContext();
        context.Window = this;
        using (ButtonActivity.Begin(sender as Button, true))
        {
            context.Camera5 = GetCameraFromContext(sender);
            if (context.Camera5 == null)
            {
                ShowInfoStatus(StringTable.ResourceText5770());
                return;
            }

            // If the user declines to stop the current streams, the camera operation is not
            // started.
            if (!ConfirmStopStreams(layoutAnimator.entries, StringTable.ResourceText5771() + context.Camera5.Name + StringTable.ConfirmStopSuffix()))
            {
                return;
            }

            // The context carries both the window and the camera into ProcessCameraAsync.
            await RunGuarded(context.ProcessCameraAsync, StringTable.ResourceText5763());
        }
    }

    private async void OpenSettingsWindow(object sender, RoutedEventArgs e)
    {
        if (!EnsureAllowed(StringTable.SettingsPermission()))
        {
            return;
        }

        // The value is taken before the dialog so that tiles in both collections are updated only
        // when the overlay setting actually changed.
        bool overlayBefore = UserSettings.Current.ShowSmartOverlay;
        await DialogHost.ShowOwnedDialogAsync(new SettingsWindow(ResolveTitleAsync, ImportSessionAsync, GetCameraList, ResolveNameAsync) { Owner = this }, this);
        ApplySettingsChanges();
        if (UserSettings.Current.ShowSmartOverlay != overlayBefore)
        {
            foreach (CameraTile tile in layoutAnimator.entries.Concat<CameraTile>(drawerState.entries))
            {
                tile.RunSdkOperation(UserSettings.Current.ShowSmartOverlay);
            }
        }
    }

    private async void OnContactClick(object sender, RoutedEventArgs e)
    {
        await DialogHost.ShowOwnedDialogAsync(new ContactDialog(this) { Owner = this }, this);
    }

    private async void OnSectionRefreshClick(object sender, RoutedEventArgs e)
    {
        // Refresh acts only in the wall section and does nothing in any other section.
        if (CurrentSection == StringTable.WallSectionKey())
        {
            await RunGuarded(ShowDefaultTileAsync, StringTable.ResourceText5772());
        }
    }
}
