/*
 * Restarts cameras and the recorder they are attached to, and removes device entries, from the
 * main camera window. Each action asks the user to confirm first, then talks to the recorder
 * through ConnectAsync, and reports in the status or header text. Single and batch camera restarts
 * re-read the devices through ValidateAsync afterwards, and only a device found in its Confirmed
 * set counts as restarted. The recorder restart runs inside a notice window that receives this
 * page's callbacks, and ends by releasing the page's resources and raising Restarted.
 */
using App.Licensing;
using CaltaRio.App;
using D;
using d;
using Localization;
using Playback;
using Support;
using Camera = Devices.DeviceUser;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace App.Cameras
{
    public sealed partial class MainWindow2 : Window
    {
        private async Task RestartDeviceAsync(CameraDevice device)
        {
            AssignContext context = new();
            context.Owner = this;
            context.Target = device;
            // The prefix and slot are always shown, and the name is appended only when it is
            // non-empty.
            string label = context.Target.Name.Length <= 0
                ? $"{StringTable.StringAt58()}{context.Target.Slot}"
                : $"{StringTable.StringAt58()}{context.Target.Slot}{StringTable.StringAt11()}{context.Target.Name}";
            if (MessageDialog.Show(DialogOwner,
                $"{StringTable.RestartConfirmStart()}{label}{StringTable.RestartConfirmMiddle()}{camera.Name}{StringTable.RestartConfirmEnd()}",
                StringTable.RestartConfirmTitle(), MessageBoxButton.YesNo, MessageBoxImage.Warning) !=
                MessageBoxResult.Yes)
                return;
            // The guarded run gets a 60-second limit, and its boolean result is used below
            // together with the validation result.
            bool ok = await RunGuardedAsync(StringTable.RestartAction(), context.RunAsync, TimeSpan.FromSeconds(60.0));
            // If the page's token was cancelled during the run, the method stops here and neither
            // validates nor touches the status.
            if (cancellation.IsCancellationRequested)
                return;
            // This is captured after the run and before validation, so the failure branch re-shows
            // that text with the failure tone.
            string savedText = statusLabel.Text;
            CheckResult result = await ValidateAsync(new Dictionary<int, Func<CameraDevice, bool>>()
            {
                [context.Target.Slot] = context.IsOutsideProtocol
            }, null);
            // A device confirmed by validation counts as restarted even when the run reported
            // failure.
            if (ok || result.Confirmed.Contains(context.Target.Slot))
                ShowCameraStatus(result, context.Target.Slot, string.Concat(StringTable.RestartedPrefix(), label), false);
            else
                StatusText.SetStatus(statusLabel, savedText, StatusTone.Failure);
        }

        private async Task RestartSelectedAsync()
        {
            // This state is passed by ref to AppendLog, so changes it makes, such as setting
            // Outcome, are seen by this method.
            DeviceRunState state = default;
            state.Owner = this;
            state.Devices = GetCameraRows()
                .Where(DelegateCache.Instance.IsCameraTickedWithDevice)
                .Select(DelegateCache.Instance.GetCameraDevice)
                .ToArray();
            // When no ticked row has a device, a neutral message is shown and no dialog opens.
            if (state.Devices.Length == 0)
            {
                StatusText.SetStatus(headerText, StringTable.NoSelectionText(), StatusTone.Neutral);
                return;
            }
            // The confirmation lists at most 12 device keys; with 15 devices it shows 12 keys and
            // then the "more" text with 3.
            string list = string.Join(StringTable.StringAt198(), state.Devices.Take(12)
                .Select(DelegateCache.Instance.GetDeviceKey)) +
                (state.Devices.Length <= 12
                    ? StringTable.StringAt2()
                    : $"{StringTable.MoreItemsStart()}{state.Devices.Length - 12}{StringTable.MoreItemsEnd()}");
            if (MessageDialog.Show(DialogOwner,
                $"{StringTable.RestartAllConfirmStart()}{state.Devices.Length}{StringTable.RestartAllConfirmMiddle()}{camera.Name}{StringTable.RestartAllConfirmList()}{list}{StringTable.RestartAllConfirmEnd()}",
                StringTable.RestartConfirmTitle(), MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            extraPanel.Children.Clear();
            UIElement focus = activeElement ?? (UIElement)this;
            // The active element, or the whole window when there is none, stays disabled until the
            // finally block below.
            focus.IsEnabled = false;
            int restarted = 0;
            List<CameraDevice> completed = [];
            Dictionary<int, string> failures = [];
            state.Outcome = null;
            try
            {
                try
                {
                    // A failed permission check is caught by the outer catch, so no device is
                    // contacted.
                    AccessGuard.Demand(StringTable.RestartPermission());
                    StatusText.SetStatus(headerText, StringTable.StringAt2(), StatusTone.Neutral);
                    foreach (CameraDevice device in state.Devices)
                    {
                        try
                        {
                            // Each device gets its own token that is linked to the page's token
                            // and expires after 60 seconds.
                            using (CancellationTokenSource operation = CancellationTokenSource
                                .CreateLinkedTokenSource(cancellation.Token))
                            {
                                operation.CancelAfter(TimeSpan.FromSeconds(60.0));
                                global::CaltaRio.App.App.Audit.Record(StringTable.RestartAction(), StringTable.AuditStarted(), camera.Id);
                                // A connection is opened for each device instead of being shared
                                // across the loop.
                                ProbeResult probe = await ConnectAsync(operation.Token);
                                await probe.RestartAsync(device.Slot, operation.Token);
                                global::CaltaRio.App.App.Audit.Record(StringTable.RestartAction(), StringTable.AuditSucceeded(), camera.Id);
                                completed.Add(device);
                            }
                        }
                        catch (Exception ex) when (ex is not OutOfMemoryException)
                        {
                            global::CaltaRio.App.App.Audit.Record(StringTable.RestartAction(), StringTable.StringAt299(),
                                camera.Id, ErrorFormatter.Format(ex));
                            // Once the page is cancelled, the device is logged as failed and the
                            // loop stops; that device and any later ones are not added to
                            // completed and are not validated.
                            if (cancellation.IsCancellationRequested)
                            {
                                AppendLog(false, string.Concat(DescribeDevice(device),
                                    StringTable.StringAt297(), global::CaltaRio.App.MainWindow.DescribeException(ex)),
                                    ref state);
                                break;
                            }
                            // The error is kept by slot, but the device still goes on to
                            // validation, so the error only shows if the device is not confirmed.
                            failures[device.Slot] =
                                global::CaltaRio.App.MainWindow.DescribeException(ex);
                            completed.Add(device);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // This reports the error in the header and returns, skipping validation; the
                    // finally block still re-enables the focus element.
                    StatusText.SetStatus(headerText, global::CaltaRio.App.MainWindow.DescribeException(ex),
                        StatusTone.Failure);
                    return;
                }
            }
            finally
            {
                focus.IsEnabled = true;
            }
            if (completed.Count > 0)
            {
                // All attempted devices are validated in one call, with a key and a matcher built
                // for each device.
                CheckResult result = await ValidateAsync(
                    completed.ToDictionary(
                        DelegateCache.Instance.GetDeviceSlotAlt,
                        DelegateCache.Instance.GetDeviceMatcher), null);
                foreach (CameraDevice device in completed)
                {
                    // A confirmed device counts as restarted. Otherwise the log shows the stored
                    // error if there is one, or the not-back-online text.
                    if (result.Confirmed.Contains(device.Slot))
                    {
                        restarted++;
                        AppendLog(true,
                            string.Concat(StringTable.RestartedPrefix(), DescribeDevice(device), StringTable.RestartedSuffix()),
                            ref state);
                    }
                    else if (failures.TryGetValue(device.Slot, out string failure))
                        AppendLog(false, string.Concat(DescribeDevice(device), StringTable.StringAt297(), failure),
                            ref state);
                    else
                        AppendLog(false, string.Concat(DescribeDevice(device), StringTable.NotBackOnlineSuffix()),
                            ref state);
                }
            }
            StatusText.SetStatus(statusLabel, StringTable.StringAt2(), StatusTone.Neutral);
            // An Outcome set while logging takes precedence over the count summary.
            if (state.Outcome.HasValue)
            {
                (bool flag, string text) =
                    state.Outcome.GetValueOrDefault();
                StatusText.SetStatus(headerText, text, flag
                    ? StatusTone.Success
                    : StatusTone.Failure);
            }
            else
                StatusText.SetStatus(headerText,
                    $"{StringTable.RestartSummaryStart()}{restarted}{StringTable.StringAt283()}{state.Devices.Length}{StringTable.RestartSummaryEnd()}",
                    restarted == state.Devices.Length
                        ? StatusTone.Success
                        : restarted > 0
                            ? StatusTone.Neutral
                            : StatusTone.Failure);
            headerText.BringIntoView();
        }

        /// <summary>True from the recorder's restart until the page reads the device again.</summary>
        private bool recorderRestarting;

        /// <summary>Restarts the recorder itself; its window lists the channels to enable or leave first.</summary>
        private async Task RestartRecorderAsync()
        {
            // The window gets loading, applying and status callbacks that read and change this
            // page's state.
            RestartNoticeWindow window = new(camera.Name, LoadEnabledChannelsAsync, ApplyChannelsAndRebootAsync, IsRecorderRestarting) { Owner = DialogOwner };
            await global::App.Charting.DialogHost.ShowOwnedDialogAsync(window, DialogOwner);
        }

        /// <summary>
        /// Connects, reads the enabled channels, and returns them as (number, name, configured)
        /// tuples.
        /// </summary>
        private async Task<IReadOnlyList<(int Channel, string Name, bool Enabled)>> LoadEnabledChannelsAsync(CancellationToken token)
            => (await (await ConnectAsync(token)).GetEnabledChannelsAsync(token))
                .Select(channel => (channel.Number, channel.Name, channel.Configured)).ToArray();

        /// <summary>
        /// Enables the chosen channels and restarts the recorder; the page then lets the device go
        /// (the next use logs in again) and tells the program it is restarting.
        /// </summary>
        private async Task ApplyChannelsAndRebootAsync(IReadOnlyList<(int Channel, string Name, bool Enabled)> channels, CancellationToken token)
        {
            // The permission check comes before any connection is made.
            AccessGuard.Demand(StringTable.RestartPermission());
            ProbeResult probe = await ConnectAsync(token);
            global::CaltaRio.App.App.Audit.Record(StringTable.RestartAction(), StringTable.AuditStarted(), camera.Id);
            // Only entries marked Enabled are sent, as a map from channel number to name. A
            // repeated channel number would make ToDictionary throw before anything is applied.
            await probe.ApplyEnabledChannelsAsync(channels.Where(channel => channel.Enabled).ToDictionary(channel => channel.Channel, channel => channel.Name), token);
            await probe.RebootAsync(token);
            global::CaltaRio.App.App.Audit.Record(StringTable.RestartAction(), StringTable.AuditSucceeded(), camera.Id);
            // These steps run only if the reboot call returned without throwing; on an exception
            // the flag stays false and resources are kept.
            recorderRestarting = true;
            ReleaseResources();
            Restarted?.Invoke();
        }

        /// <summary>
        /// This is passed as a delegate so the window reads the current flag each time it calls it.
        /// </summary>
        private bool IsRecorderRestarting() => recorderRestarting;

        private async Task RemoveDeviceAsync(Camera item)
        {
            DeleteContext context = new();
            context.Owner = this;
            context.Item = item;
            // A name that HasUsername accepts blocks removal with a failure status before any
            // confirmation is shown.
            if (HasUsername(context.Item.Name))
            {
                StatusText.SetStatus(statusLabel,
                    string.Concat(StringTable.DeleteBlockedStart(), context.Item.Name, StringTable.DeleteBlockedEnd()),
                    StatusTone.Failure);
                return;
            }
            if (!MessageDialog.Confirm(DialogOwner,
                string.Concat(StringTable.DeleteConfirmStart(), context.Item.Name, StringTable.DeleteConfirmEnd()),
                StringTable.DeleteConfirmTitle()))
                return;
            // Unlike the restart, this guarded run is called without a timeout argument.
            await RunGuardedAsync(StringTable.DeleteAction(), context.RemoveItemAsync);
        }
    }
}
