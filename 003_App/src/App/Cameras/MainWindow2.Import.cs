/*
 * Imports cameras from a chosen file and adds the new ones to free channels, then reloads the
 * settings view. ImportCamerasAsync picks a path by file extension: it either reads spreadsheet
 * rows or decrypts a recorder export with a password, and both paths produce a registry of
 * cameras. Addresses that are already configured are logged and dropped, and the rest are paired
 * with free channels. Each pairing goes through credentials, a probe with a time limit and an
 * identity check, and the successful ones are confirmed in one final validation. Both methods
 * share the window's camera, its cancellation source and the header and status labels.
 * ReloadViewAsync runs its steps while the editors are suspended and then restores the selected
 * tab.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using App.Charting;
using App.Licensing;
using App.Recovery;
using CaltaRio.App;
using CaltaRio.Core;
using Devices;
using d;
using Diagnostics;
using CameraRegistry = CamDiscovery.RecorderExport;
using RegistryCamera = CamDiscovery.CameraEntry;
using RegistryReader = CamDiscovery.CameraCsvImporter;
using ChannelPlanner = CamDiscovery.RecorderExportFile;
using Localization;
using Support;

namespace App.Cameras
{
    public sealed partial class MainWindow2 : Window
    {
        #region 发现(导入摄像头)

        /// <summary>
        /// Imports cameras from a spreadsheet or from an encrypted recorder
        /// export, asks for missing credentials, probes every camera and
        /// reports the channels that were confirmed.
        /// </summary>
        private async Task ImportCamerasAsync()
        {
            // The context holds the dialog and the existing-address map, so that its
            // ReadImportRows, IsNewAddress and IsExistingAddress can be passed as method groups.
            // The extra panel is cleared first.
            ImportContext importContext = new();
            this.extraPanel.Children.Clear();
            // The transport check comes before any dialog, so an unsupported camera ends with a
            // status message and no file is opened.
            if (!DeviceCatalog.IsSupportedTransport(this.camera)) { StatusText.SetStatus(this.headerText, StringTable.IV(), null, true); return; }
            Microsoft.Win32.OpenFileDialog openFileDialog = new()
            {
                Title = StringTable.hS(),
                Filter = StringTable.anW(),
            };
            importContext.OpenDialog = openFileDialog;
            // A closed or cancelled dialog yields null, which GetValueOrDefault turns into false,
            // so the import ends without a message.
            if (!importContext.OpenDialog.ShowDialog(this.DialogOwner).GetValueOrDefault()) { return; }
            CameraRegistry registry;
            // A file name ending in the StringAt76 entry, compared ignoring case, is read as rows;
            // every other file is treated as an encrypted recorder export.
            if (importContext.OpenDialog.FileName.EndsWith(StringTable.StringAt76(), StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // Rows are read on the thread pool and passed to RegistryReader.Import, and
                    // the registry is stamped with this camera's name and the local time. Any of
                    // the five listed exception types ends the import with a failure status.
                    IReadOnlyList<IReadOnlyList<string>> rows = await Task.Run(importContext.ReadImportRows);
                    registry = new CameraRegistry(this.camera.Name, StringTable.StringAt2(), DateTime.Now, RegistryReader.Import(rows));
                }
                catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
                {
                    StatusText.SetStatus(this.headerText, MainWindow.DescribeException(exception), StatusTone.Failure, true);
                    return;
                }
            }
            else
            {
                // Recorder export: the password dialog supplies the key, the
                // decryption runs off the UI thread
                CameraSelection manualScanVar = new();
                // The password dialog is shown owned by the window, and a null or false result
                // ends the import before the file is read.
                manualScanVar.Password = new PasswordDialog(StringTable.hS(), false, 1, StringTable.anR(), null) { Owner = this.DialogOwner, };
                bool? accepted = await DialogHost.ShowOwnedDialogAsync(manualScanVar.Password, this.DialogOwner);
                if (!accepted.GetValueOrDefault()) return;
                try
                {
                    // This path catches three exception types, fewer than the row path above.
                    byte[] raw = await File.ReadAllBytesAsync(importContext.OpenDialog.FileName);
                    manualScanVar.EncryptedData = raw;
                    // DecryptRecorder runs off the UI thread and uses the password and bytes
                    // stored on manualScanVar just before.
                    registry = await Task.Run(manualScanVar.DecryptRecorder);
                }
                catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException)
                {
                    StatusText.SetStatus(this.headerText, MainWindow.DescribeException(exception), StatusTone.Failure, true);
                    return;
                }
            }
            // Configured cameras are grouped by address ignoring case, so one address yields one
            // entry and ToDictionary sees no duplicate keys. A null camera list gives an empty
            // map.
            importContext.ExistingAddresses = ((IEnumerable<CameraDevice>?)this.cameras ?? Array.Empty<CameraDevice>())
                .GroupBy(DelegateCache.Instance.GetDeviceAddressKey, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(DelegateCache.Instance.GetChannelGroupKey, DelegateCache.Instance.GetChannelGroupName, StringComparer.OrdinalIgnoreCase);
            // Only cameras whose address is not registered yet are imported
            RegistryCamera[] newCameras = registry.Cameras.Where(importContext.IsNewAddress).ToArray();
            // Each imported address that is already registered is logged as a success along with
            // its mapped value, and it stays out of newCameras.
            foreach (RegistryCamera existing in registry.Cameras.Where(importContext.IsExistingAddress)) { this.AppendLog(true, $"{existing.Address}{StringTable.anw()}{importContext.ExistingAddresses[existing.Address]}{StringTable.StringAt301()}"); }
            // When nothing is new, the status tells an empty registry apart from one whose cameras
            // all exist already.
            if (newCameras.Length == 0) { StatusText.SetStatus(this.headerText, registry.Cameras.Count == 0 ? StringTable.anx() : StringTable.anX(), StatusTone.Neutral, true); return; }
            // Only the first item of the scan tuple is used, and AssignSlots pairs each new camera
            // with a channel or with null.
            IReadOnlyList<int> freeChannels = (await this.ScanChannelsAsync(this.cancellation.Token)).Item1;
            IReadOnlyList<(RegistryCamera, int?)> plans = ChannelPlanner.AssignSlots(newCameras, freeChannels);
            // confirmed counts successful probes; cancelled makes every later row only log;
            // rowIndex is the 1-based position passed to the prompt; pending maps each channel to
            // its address and identity for the final validation.
            int confirmed = 0;
            bool cancelled = false;
            int rowIndex = 0;
            Dictionary<int, (string Address, string? Key)> pending = new();
            foreach ((RegistryCamera planCamera, int? reservedChannel) in plans)
            {
                CameraContext cameraContext = new();
                cameraContext.Camera4 = planCamera;
                RegistryCamera row = cameraContext.Camera4;
                rowIndex++;
                // After Stop, the remaining rows are logged one by one without being prompted or
                // probed.
                if (cancelled) { this.AppendLog(false, row.Address + StringTable.anY()); continue; }
                // A camera that received no channel is logged along with currentKey and skipped.
                if (!reservedChannel.HasValue) { this.AppendLog(false, row.Address + StringTable.StringAt297() + this.currentKey); continue; }
                int channel = reservedChannel.GetValueOrDefault();
                try
                {
                    string protocol = ProtocolMapper.ResolveProtocol(this.camera.Transport, row.Protocol);
                    (string host, int onvifPort, string onvifPath)? onvif = protocol == StringTable.fq() ? StreamParser.ParseAddress(row.MainStream) : null;
                    // If MainStream does not parse for the URL-based protocol, the protocol falls
                    // back to the StringAt3 entry and onvif stays null, so host and port come from
                    // the row columns.
                    if (protocol == StringTable.fq() && onvif is null) { protocol = StringTable.StringAt3(); }
                    // A blank name is replaced by the aEU entry followed by the channel number
                    // formatted with Mz.
                    string name = row.Name.Trim().Length > 0 ? row.Name.Trim() : StringTable.aEU() + channel.ToString(StringTable.Mz());
                    // ONVIF-URL camera: the port comes from the main URL.
                    // Otherwise the port column wins, else the protocol default.
                    int port = onvif is { } varO93 ? varO93.onvifPort : (ProtocolMapper.ResolveProtocol(this.camera.Transport, row.Protocol) == row.Protocol && row.Port > 0 ? row.Port : ProtocolMapper.GetDefaultPort(this.camera.Transport, protocol));
                    string user = row.User.Length > 0 ? row.User : StringTable.rP(), password = row.Password;
                    if (password.Length == 0)
                    {
                        // Look the credential up in the known cameras before
                        // prompting
                        CameraConfig? known = this.KnownCameras().FirstOrDefault(cameraContext.MatchesKnownCamera);
                        string title = name + StringTable.StringAt11() + row.Address;
                        string detail = $"{StringTable.fp()}{channel}{StringTable.StringAt11()}{ProtocolMapper.NormalizeProtocol(protocol)}" + (row.Maker.Length > 0 ? (StringTable.StringAt11() + row.Maker + StringTable.StringAt132() + row.Model).TrimEnd() : StringTable.StringAt2()) + StringTable.any();
                        string? knownUser = known?.Username;
                        string? knownPassword = known?.Password;
                        CredentialsWindow prompt = new(title, detail, !string.IsNullOrEmpty(knownUser) ? knownUser : user, !string.IsNullOrEmpty(knownPassword) ? knownPassword : ConnectionGate.RecallPassword(row.Address, user), protocol != StringTable.fq(), rowIndex, plans.Count) { Owner = this.DialogOwner, };
                        // Stop sets cancelled and skips this row, Skip skips only this row, and
                        // any other result takes the entered user and password.
                        await DialogHost.ShowOwnedDialogAsync(prompt, this.DialogOwner);
                        if (prompt.Result == CredentialsWindow.Choice.Stop) { cancelled = true; this.AppendLog(false, row.Address + StringTable.anY()); continue; }
                        if (prompt.Result == CredentialsWindow.Choice.Skip) { this.AppendLog(false, row.Address + StringTable.anZ()); continue; }
                        user = prompt.User; password = prompt.Password;
                    }
                    // The name is cut to 32 characters. Host and port come from the parsed URL
                    // when one exists, and only then are the stream fields filled.
                    ConnectionSettings probe = new(channel, name.Length > 32 ? name.Substring(0, 32) : name, protocol, onvif?.host ?? row.Address, port, user, password, onvif.HasValue ? row.MainStream : StringTable.StringAt2(), onvif.HasValue ? row.SubStream : StringTable.StringAt2(), 0, StringTable.StringAt2(), 0, 0);
                    ProtocolMapper.ValidateEndpoint(this.camera.Transport, probe);
                    // The linked source ends the probe when the window's token fires or after 40
                    // seconds. It is disposed in finally however the probe ends.
                    CancellationTokenSource probeCts = CancellationTokenSource.CreateLinkedTokenSource(this.cancellation.Token);
                    try
                    {
                        probeCts.CancelAfter(TimeSpan.FromSeconds(40));
                        ProbeResult driver = await this.ConnectAsync(probeCts.Token);
                        // Only after IdentifyAsync returns is the row counted, written into
                        // pending by channel (replacing any earlier entry for that channel) and
                        // its credentials passed to Remember.
                        string identity = await driver.IdentifyAsync(probe, probeCts.Token);
                        confirmed++;
                        pending[channel] = (row.Address, identity);
                        ConnectionGate.Remember(probe.Address, probe.User, probe.Password);
                        CaltaRio.App.App.Audit.Record(StringTable.anc(), StringTable.dy(), this.camera.Id, null, StringTable.anz());
                    }
                    finally { probeCts.Dispose(); }
                }
                catch (Exception exception) when (exception is not OutOfMemoryException)
                {
                    this.AppendLog(false, row.Address + StringTable.StringAt297() + (exception is ArgumentException ? StringTable.aOA() : MainWindow.DescribeException(exception)));
                    CaltaRio.App.App.Audit.Record(StringTable.anc(), StringTable.StringAt299(), this.camera.Id, ErrorFormatter.Format(exception), null);
                }
            }
            if (pending.Count > 0)
            {
                // Lock in only the channels the device confirmed
                CheckResult probeResult = await this.ValidateAsync(pending.ToDictionary(DelegateCache.Instance.GetSectionKey, DelegateCache.Instance.GetSectionMatcher), pending.Keys.ToArray());
                // The count restarts so the final status reports validated channels and not
                // probes. For example, 3 successful probes with 2 confirmed gives 2.
                confirmed = 0;
                foreach ((int entryChannel, (string entryAddress, string? entryKey)) in pending.OrderBy(DelegateCache.Instance.GetSectionIndex))
                {
                    // Entries are logged in GetSectionIndex order. A confirmed channel missing
                    // from Connected gets the aOB entry, and a non-null identity is appended.
                    if (!probeResult.Confirmed.Contains(entryChannel)) { this.AppendLog(false, $"{entryAddress}{StringTable.aOb()}{entryChannel}{StringTable.aOC()}"); continue; }
                    confirmed++; this.AppendLog(true, $"{entryAddress}{StringTable.aOa()}{entryChannel}{StringTable.iB()}" + (probeResult.Connected.Contains(entryChannel) ? StringTable.StringAt2() : StringTable.aOB()) + (entryKey is null ? StringTable.StringAt2() : StringTable.StringAt11() + entryKey));
                }
            }
            StatusText.SetStatus(this.statusLabel, StringTable.StringAt2(), StatusTone.Neutral, true);
            // The status is Success when every planned camera is confirmed, Neutral when only some
            // are, and Warning when none are; for example, 2 of 5 gives Neutral. plans.Count
            // includes skipped rows.
            StatusText.SetStatus(this.headerText, $"{StringTable.KN()}{confirmed}{StringTable.StringAt283()}{plans.Count}{StringTable.aOc()}", confirmed == plans.Count ? StatusTone.Success : confirmed > 0 ? StatusTone.Neutral : StatusTone.Warning, true);
        }

        #endregion

        /// <summary>
        /// Reloads the settings view while the editors are suspended and
        /// restores the tab that was selected before.
        /// </summary>
        private async Task ReloadViewAsync()
        {
            // The tab is captured before reloading so it can be selected again at the end; it is
            // null when the selection is not a TabItem.
            TabItem? selectedTab = this.mainTabs.SelectedItem as TabItem;
            // The disposable wraps every step, so the editors resume even if a step throws.
            using (this.SuspendEditors())
            {
                this.statusLabel.Text = StringTable.StringAt2();
                // With UsesOnvif the settings are saved; otherwise the draft is reset to the
                // current camera and the first item is selected.
                if (this.UsesOnvif)
                {
                    await this.SaveSettingsAsync();
                }
                else
                {
                    this.draftCamera = this.camera;
                    await this.SelectFirstAsync();
                }
                this.RefreshVisibility();
                this.statusLabel.Text = StringTable.StringAt2();
                if (!this.HasConfigurationBackend)
                {
                    // Initialization runs only when no configuration backend exists.
                    await this.InitializeAsync2();
                }
                // The first apply passes false, then RememberInputs receives an empty array, and
                // then the second apply uses its default argument.
                await this.ApplyChangesAsync(false);
                this.RememberInputs(Array.Empty<FrameworkElement>());
                await this.ApplyChangesAsync();
                this.SelectCameraTab(selectedTab);
            }
        }
    }
}
