using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using App.Charting;
using App.Licensing;
using CaltaRio.App;
using CaltaRio.Core;
using D;
using d;
using Localization;
using Support;
using LibVLCSharp.Shared;

namespace App.Cameras;

public sealed partial class MainWindow2 : Window
{
    private async Task TestCameraAsync(CameraDevice device)
    {
        CameraSlotContext context = new CameraSlotContext();
        context.Endpoint = device;
        context.Owner = this;
        // An existing camera with an empty name takes the name of the first status entry whose
        // endpoint number matches, if one has a non-empty name.
        if (context.Endpoint != null && context.Endpoint.Name == "")
        {
            string name = cameraStatuses.FirstOrDefault(context.MatchesEndpointNumber)?.Name;
            if (!string.IsNullOrEmpty(name))
            {
                context.Endpoint = context.Endpoint with { Name = name };
            }
        }
        // Editing limits the dialog to the camera's own slot; adding offers every free slot found
        // by a channel scan.
        int[] slots;
        if (context.Endpoint != null)
        {
            slots = new[] { context.Endpoint.Slot };
        }
        else
        {
            slots = (await ScanChannelsAsync(cancellation.Token)).Item1.ToArray();
        }
        // With no slot available the dialog is never opened.
        if (slots.Length == 0)
        {
            StatusText.SetStatus(statusLabel, currentKey, StatusTone.Failure, true);
            return;
        }
        IReadOnlyList<DeviceText.CustomProtocol> profiles = Array.Empty<DeviceText.CustomProtocol>();
        // Profiles are read only for ONVIF cameras. A failed probe is recorded in the audit log
        // and the dialog opens with an empty profile list, so setup can go on without profiles.
        if (camera.Transport == CameraTransport.Onvif)
        {
            try
            {
                ProbeResult probe = await ConnectAsync(cancellation.Token);
                profiles = await probe.GetProfilesAsync(cancellation.Token);
            }
            catch (Exception ex) when (!(ex is OutOfMemoryException))
            {
                CaltaRio.App.App.Audit.Record(StringTable.StringAt4111(), StringTable.StringAt299(), camera.Id, ErrorFormatter.Describe(ex), null, null);
            }
        }
        CameraSetupWindow setupWindow = new CameraSetupWindow(camera.Transport, context.Endpoint, slots, KnownCameras(), profiles, cameras ?? Array.Empty<CameraDevice>(), context.ResolveAddress);
        setupWindow.Owner = DialogOwner;
        bool? confirmed = await DialogHost.ShowOwnedDialogAsync(setupWindow, DialogOwner);
        // Cancelling the dialog, or closing it without a result, leaves the camera unchanged.
        if (confirmed != true)
        {
            return;
        }
        context.Settings = setupWindow.Result;
        if (context.Settings == null)
        {
            return;
        }
        // Cleared before the save so that only an address produced by ResolveAddressAsync during
        // this save can be appended to the status text afterwards.
        context.ResolvedAddress = null;
        string title = context.Endpoint == null ? StringTable.StringAt4113() : StringTable.StringAt4112();
        string note = $"{StringTable.StringAt58()}{context.Settings.Slot}{StringTable.StringAt3840()}"
            + (context.Settings.Password.Length > 0 ? StringTable.StringAt4115() : StringTable.StringAt4114());
        // The save runs with a 60 second limit; a false result covers both a failed save and one
        // that did not finish in time.
        bool saved = await RunGuardedAsync(title, context.ResolveAddressAsync, TimeSpan.FromSeconds(60), note);
        int slot = context.Settings.Slot;
        // A new camera whose save reported failure may still have been stored, so the slot is
        // checked directly. If it answers, the save is treated as effective and its credentials
        // are allowed.
        if (!saved && context.Endpoint == null)
        {
            string previousStatus = statusLabel.Text;
            CheckResult check = await ValidateAsync(
                new Dictionary<int, Func<CameraDevice, bool>> { [slot] = context.MatchesEndpoint },
                new SingleItemList<int>(slot));
            if (check.Confirmed.Contains(slot))
            {
                ConnectionGate.Allow(context.Settings.Address, context.Settings.User, context.Settings.Password);
                ShowCameraStatus(check, slot, $"{StringTable.StringAt4116()}{slot}", true);
            }
            else if (check.Failure == null && previousStatus.Contains(StringTable.StringAt4117(), StringComparison.Ordinal))
            {
                StatusText.SetStatus(statusLabel, $"{StringTable.StringAt4118()}{slot}{StringTable.StringAt380()}", StatusTone.Failure, true);
            }
            else
            {
                StatusText.SetStatus(statusLabel, previousStatus, StatusTone.Failure, true);
            }
            return;
        }
        if (!saved)
        {
            return;
        }
        // Credentials are allowed before validation so that the check can connect with them.
        ConnectionGate.Allow(context.Settings.Address, context.Settings.User, context.Settings.Password);
        CheckResult result = await ValidateAsync(
            new Dictionary<int, Func<CameraDevice, bool>> { [slot] = context.MatchesEndpointSettings },
            new SingleItemList<int>(slot));
        string message = context.Endpoint != null
            ? $"{StringTable.StringAt4119()}{slot}"
            : $"{StringTable.StringAt4116()}{slot}";
        ShowCameraStatus(result, slot, message, true);
        // The resolved address is appended only when every checked camera confirmed; a trailing
        // period is trimmed first so the result reads as one sentence.
        if (context.ResolvedAddress != null && result.All)
        {
            StatusText.SetStatus(statusLabel, string.Concat(statusLabel.Text.TrimEnd('.'), StringTable.StringAt11(), context.ResolvedAddress), StatusTone.Neutral, true);
        }
    }

    /// <summary>
    /// Runs as async void, so faults after the load's try block are not caught here.
    /// </summary>
    private async void ProcessEditorAsync(IReadOnlyList<SettingsPanel> editors, string title)
    {
        BatchCheckHandlers handlers = new BatchCheckHandlers();
        handlers.Owner = this;
        handlers.Source = editors;
        handlers.Title = title;
        try
        {
            // The linked source stops the status load after 20 seconds or when the window's token
            // is cancelled, whichever comes first. It is disposed once the load ends.
            using (CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation.Token))
            {
                linked.CancelAfter(TimeSpan.FromSeconds(20.0));
                IReadOnlyList<ChannelInfo> result = await LoadCameraStatusesAsync(linked.Token);
                UpdateModels(result);
            }
        }
        catch (Exception ex)
        {
            StatusText.SetStatus(statusLabel, MainWindow.DescribeException(ex), StatusTone.Failure, true);
            return;
        }
        handlers.Cameras = new ObservableCollection<TickableItem>(from arg in BuildRowItems(handlers.Source, 0)
            select new TickableItem(arg));
        // Rows numbered 1 start ticked, while the select-all box starts checked.
        foreach (TickableItem item in from row in handlers.Cameras
            where row.Number == 1
            select row)
        {
            item.Ticked = true;
        }
        DataGrid grid = CreateCameraGrid(handlers.Cameras);
        handlers.SelectAllBox = new CheckBox
        {
            Content = StringTable.StringAt471(),
            IsChecked = true,
            Margin = new Thickness(0.0, 0.0, 0.0, 8.0),
            FontWeight = FontWeights.SemiBold
        };
        handlers.SelectAllBox.Click += handlers.OnSelectAllChecked;
        handlers.CheckButton = new Button
        {
            Content = StringTable.StringAt4131(),
            Style = (Style)FindResource(StringTable.StringAt309()),
            Margin = new Thickness(0.0, 8.0, 0.0, 0.0),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        handlers.StatusText3 = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0.0, 8.0, 0.0, 0.0)
        };
        StackPanel top = new StackPanel
        {
            Children = { handlers.SelectAllBox }
        };
        StackPanel bottom = new StackPanel
        {
            Children = { handlers.CheckButton, handlers.StatusText3 }
        };
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(bottom, Dock.Bottom);
        Window dialog = new Window
        {
            Title = StringTable.StringAt4132(),
            Width = 820.0,
            Height = Math.Min(640.0, SystemParameters.WorkArea.Height - 40.0),
            Content = new DockPanel
            {
                Margin = new Thickness(14.0, 14.0, 14.0, 14.0),
                Children = { top, bottom, grid }
            },
            Owner = DialogOwner,
            Style = (Style)FindResource(typeof(Window))
        };
        WindowRegistry.Register(dialog, null, null);
        // The check handler is attached only after the window is registered.
        handlers.CheckButton.Click += handlers.OnCheckClick;
        await DialogHost.ShowOwnedDialogAsync(dialog, DialogOwner);
    }

    private async Task RefreshAsync()
    {
        ResetCancellation();
        // The first refresh only performs the initial load and counts the attempt. The task is
        // stored so that later refreshes wait for it.
        if (!isLoaded)
        {
            isLoaded = true;
            loadAttempts = loadAttempts + 1;
            await (pendingTask = ApplyChangesAsync2());
            return;
        }
        // A refresh arriving while an earlier load is still running waits for that load before
        // choosing what to reload.
        Task pending = pendingTask;
        if (pending != null && !pending.IsCompleted)
        {
            await pending;
        }
        // After a save, the flag is cleared and devices are rescanned once; otherwise the view is
        // initialised again.
        if (isSaved)
        {
            isSaved = false;
            await ScanDevicesAsync();
        }
        else
        {
            await InitializeAsync2();
        }
    }
}
