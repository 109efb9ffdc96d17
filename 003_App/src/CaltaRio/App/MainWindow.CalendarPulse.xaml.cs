/*
 * Animates the selected calendar day, stops playback, builds device sessions and handles refresh
 * and connect-all actions for the main window. When a date is chosen, the matching day button
 * shrinks and springs back before the date popup closes, and a shared version counter decides
 * which call may close it. Session creation cleans the search terms, takes allowed cameras
 * directly, scans eligible cameras under a four-slot gate, and returns naturally sorted targets
 * and names.
 */
using App.Charting;
using App.Licensing;
using App.Recovery;
using CaltaRio.Core;
using Localization;
using Playback;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace CaltaRio.App;

public partial class MainWindow : Window, IMainView
{
    #region private

    async Task PulseSelectedCalendarDayAsync()
    {
        var matcher = new DayButtonMatcher();
        // Incremented before any await, so each call holds a distinct version to compare once its
        // wait ends.
        var version = ++calendarPulseVersion;

        CalendarDayButton? dayButton = null;
        // The pulse runs only with motion enabled, the popup open and a date selected; otherwise
        // the yield branch runs.
        if (ElementMotion.Enabled && datePickerPopup.IsOpen && dateCalendar.SelectedDate is DateTime selected)
        {
            matcher.Date = selected;
            dayButton = FindVisualChildren<CalendarDayButton>(dateCalendar).FirstOrDefault(matcher.IsSameDay);
        }

        if (dayButton != null)
        {
            var scale = new ScaleTransform(1d, 1d);
            // A centered origin makes the scale shrink around the button's middle rather than its
            // top-left corner.
            dayButton.RenderTransformOrigin = new Point(0.5, 0.5);
            dayButton.RenderTransform = scale;

            var pulse = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromMilliseconds(200) };
            // Scale eases down to 0.9 by 80 ms, then back to 1 at 200 ms; the same timeline drives
            // both axes.
            pulse.KeyFrames.Add(new EasingDoubleKeyFrame(0.9, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(80)), new QuadraticEase { EasingMode = EasingMode.EaseOut }));
            pulse.KeyFrames.Add(new EasingDoubleKeyFrame(1d, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(200)), new QuadraticEase { EasingMode = EasingMode.EaseInOut }));
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, pulse);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, pulse);

            // Waiting 220 ms outlasts the 200 ms animation before the transform is reset.
            await Task.Delay(220);
            dayButton.RenderTransform = Transform.Identity;
        }
        else
        {
            // Without a pulse, yielding at input priority still defers closing the popup until
            // pending input is handled.
            await Dispatcher.Yield(DispatcherPriority.Input);
        }

        // Closes the popup only if no later call bumped calendarPulseVersion while this one awaited,
        // so an older pulse cannot close a popup reopened or re-pulsed since.
        if (version == calendarPulseVersion)
        {
            datePickerPopup.IsOpen = false;
        }
    }

    async Task<bool> StopPlaybackAndCheckFramesAsync(CameraTile deviceId, long threshold)
    {
        await StopPlaybackAsync(deviceId);
        // A camera with no recorded tick reads as 0, so with threshold 0 this returns false.
        return lastFrameTickByCamera.GetValueOrDefault(deviceId) > threshold;
    }

    async Task<SessionResult> CreateSessionAsync(IReadOnlyList<string> searchTerms, string folder, bool includeHidden, Guid? since)
    {
        var filter = new DeviceFilter2();
        filter.Exclusions = searchTerms;
        filter.Username = folder;
        filter.AllowLegacy = includeHidden;
        filter.ExcludedId = since;
        filter.Owner = this;
        // Terms are filtered, trimmed and deduplicated ignoring case, so "Cam" followed by "CAM"
        // keeps only "Cam".
        filter.Exclusions = filter.Exclusions
            .Where(DelegateCache2.Instance.HasTrimmedText)
            .Select(DelegateCache2.Instance.TrimText)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        var targets = cameras
            .Where(filter.IsAllowedCamera)
            .Select(DelegateCache2.Instance.BuildDeviceSlot)
            .ToList();
        // NormalizedExclusions is filled before IsEligibleCamera runs over the cameras.
        filter.NormalizedExclusions = filter.Exclusions.Select(NameNormalizer.Normalize).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var candidates = cameras.Where(filter.IsEligibleCamera).ToArray();
        filter.Names = new List<string>();
        filter.Results = new List<ChannelAssignWindow.ChannelTarget>();
        filter.Gate = new SemaphoreSlim(4);

        // The gate is disposed only after every scan has completed.
        using (filter.Gate)
        {
            await Task.WhenAll(candidates.Select(filter.ScanCameraAsync));
            // Scanned results follow the directly allowed targets, ordered by device in natural
            // order, then by slot index.
            targets.AddRange(filter.Results
                .OrderBy(DelegateCache2.Instance.GetSlotDevice, NaturalOrder.Instance)
                .ThenBy(DelegateCache2.Instance.GetSlotIndex));
            return new SessionResult(targets, filter.Names.OrderBy(DelegateCache2.Instance.PassThroughText, NaturalOrder.Instance).ToArray());
        }
    }

    async void OnRefreshButtonClick(object sender, RoutedEventArgs e)
    {
        // Only the controllers section refreshes status; any other section shows all devices.
        if (CurrentSection == StringTable.ControllersSection())
        {
            using (ButtonActivity.Begin(sender as Button, true))
            {
                await RunGuarded(RefreshStatusAsync, StringTable.RefreshStatusOperation());
            }
            return;
        }

        await ShowAllDevicesAsync();
    }

    async Task ConnectAllDevicesAsync()
    {
        // A failure is reported, but connecting still continues.
        var failure = await CollectSupportReportAsync(managedNodes.Where(IsLeafSelectable), true);
        if (failure != null)
        {
            ShowStatusLine(failure, StatusTone.Failure);
        }

        var items = managedNodes.SelectMany<DeviceTreeItem, DeviceTreeItem>(GetSelectableItems).ToArray();
        if (items.Length == 0)
        {
            // The message differs depending on whether any cameras exist at all.
            ShowInfoStatus(cameras.Count == 0 ? StringTable.ResourceText5774() : StringTable.ResourceText5773());
            return;
        }

        await ApplySourcesAsync(items, true, true);
    }

    #endregion
}
