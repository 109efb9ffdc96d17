namespace App.Cameras;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using App.Licensing;
using global::D;
using Device = global::D.SlotListItem;
using App.Charting;
using CaltaRio.App;
using Localization;
using Playback;
using Support;

public sealed partial class MainWindow2 : Window
{
    private sealed partial class ConfirmContext
    {
        internal async Task RunAsync(CancellationToken token)
        {
            ProbeResult client = await Window.ConnectAsync(token);
            await client.RemoveUserAsync(CameraService.Id, token);
        }
    }

    private sealed class CredentialFilter
    {
        public string[] AllowedSdkHosts;
        public string Username;

        internal bool IsSdkHostAllowed(global::CaltaRio.Core.CameraConfig config)
        {
            // Host matching ignores case; a null host matches only if the list itself contains
            // null.
            return ((ReadOnlySpan<string>)AllowedSdkHosts).Contains(config.SdkHost, StringComparer.OrdinalIgnoreCase);
        }

        internal bool IsValidCredential(global::CaltaRio.Core.CameraConfig config)
        {
            // A credential counts as valid only when the username matches and the password is
            // non-empty; a null Password would throw here.
            return config != null && AccountNames.Matches(config.Username, Username) && config.Password.Length > 0;
        }
    }

    private sealed class AddressFilter
    {
        public string ExpectedAddress;

        internal bool MatchesAddress(string value)
        {
            // A null value never matches, whatever ExpectedAddress holds.
            return value != null && AccountNames.Matches(value, ExpectedAddress);
        }
    }

    private sealed class SlotIdFilter
    {
        public int SlotNumber;

        internal bool MatchesSlot(CameraDevice device)
        {
            return device.Slot == SlotNumber;
        }
    }

    private sealed class ResultSets
    {
        public HashSet<int> ActiveSlots;
        public HashSet<int> ReservedSlots;
    }

    private sealed class OnlineSlotPredicate
    {
        public IReadOnlyList<CameraDevice> Slots;
        public ResultSets SlotSets;

        internal bool IsSlotAvailableOnline(int slot)
        {
            SlotKeyFilter filter = new SlotKeyFilter();
            filter.SlotValue = slot;
            // A slot counts as available only if it is active, not reserved, present in the device
            // list and reported offline; a slot missing from the list is treated as unavailable.
            if (SlotSets.ActiveSlots.Contains(filter.SlotValue) && !SlotSets.ReservedSlots.Contains(filter.SlotValue))
            {
                CameraDevice device = Slots.FirstOrDefault(new Func<CameraDevice, bool>(filter.HasSlotValue));
                if (device == null)
                    return false;
                // Comparing against false means a device whose Online value is unknown does not
                // count as offline.
                return device.Online == false;
            }
            return false;
        }
    }

    private sealed class DeviceMatcher
    {
        public int TargetSlot;

        internal bool MatchesTargetSlot(CameraDevice device)
        {
            return device.Slot == TargetSlot;
        }
    }

    private sealed class IdMatcher
    {
        public int WantedSlot;

        internal bool IsWantedSlot(CameraDevice device)
        {
            return device.Slot == WantedSlot;
        }
    }

    private sealed class SlotKeyFilter
    {
        public int SlotValue;

        internal bool HasSlotValue(CameraDevice device)
        {
            return device.Slot == SlotValue;
        }
    }

    private sealed class SlotRefFilter
    {
        public int SlotCode;

        internal bool HasSlotCode(CameraDevice device)
        {
            return device.Slot == SlotCode;
        }
    }

    private sealed class DateValidationContext
    {
        public MainWindow2 Recorder;
        public DateTime LastSyncTime;

        internal async Task SyncTimeAsync(CancellationToken token)
        {
            ProbeResult client = await Recorder.ConnectAsync(token);
            await client.SetTimeAsync(new DateTimeOffset(LastSyncTime), token);
        }
    }

    private sealed class CameraReplaceHandler
    {
        public int Number2;
        public MainWindow2 Owner;
        public ChannelInfo Target;
        public InputDialog NewName;
        public Predicate<ChannelInfo> FindPredicate;

        internal bool MatchesNumber(ChannelInfo channel)
        {
            return channel.Number == Number2;
        }

        internal async Task RenameCameraAsync(CancellationToken token)
        {
            ProbeResult client = await Owner.ConnectAsync(token);
            await client.RenameChannelAsync(Target.Number, NewName.Value.Trim(), token);
            // The channel is located again after the awaited rename, since the list may have
            // changed meanwhile; the lookup predicate is cached after the first use.
            int index = Owner.cameraStatuses.ToList().FindIndex(FindPredicate ??= new Predicate<ChannelInfo>(MatchesTarget));
            // If the channel was removed while the rename was pending, the local list is left
            // unchanged even though the recorder was renamed.
            if (index >= 0)
            {
                // A copy is updated and written back into the list rather than changing the stored
                // item in place, so anything observing the collection sees a replaced entry.
                ChannelInfo updated = Owner.cameraStatuses[index].Copy();
                updated.Name = NewName.Value.Trim();
                Owner.cameraStatuses[index] = updated;
            }
        }

        internal bool MatchesTarget(ChannelInfo channel)
        {
            return channel.Number == Target.Number;
        }
    }

    private sealed class ExportDialogContext
    {
        public SaveFileDialog SaveDialog;
        public global::CamDiscovery.RecorderExport Recorder;
        public PasswordDialog Password;

        internal void SaveExport()
        {
            string fileName = SaveDialog.FileName;
            string sheetName = StringTable.FO();
            IReadOnlyList<string> header =
            [
                $"{StringTable.amO()}{Recorder.RecorderName}{StringTable.StringAt300()}{Recorder.RecorderAddress}{StringTable.amo()}{Recorder.Cameras.Count}{StringTable.amP()}",
                $"{StringTable.amp()}{Recorder.ExportedAt.ToString(StringTable.QR())}{StringTable.amQ()}",
            ];
            ExcelFile.ExportToExcel(fileName, sheetName, header, global::CamDiscovery.CameraCsvImporter.ColumnNames, global::CamDiscovery.CameraCsvImporter.Flatten(Recorder));
        }

        internal byte[] EncryptRecorderData()
        {
            // Produces the password-protected form of the whole project using the password entered
            // in the dialog.
            return global::CamDiscovery.RecorderExportFile.Serialize(Recorder, Password.Value);
        }
    }

    private sealed class ImportContext
    {
        public OpenFileDialog OpenDialog;
        public Dictionary<string, int> ExistingAddresses;
        public Func<global::CamDiscovery.CameraEntry, bool> NewCameraFilter;

        internal IReadOnlyList<IReadOnlyList<string>> ReadImportRows()
        {
            return ExcelFile.ImportFromExcel(OpenDialog.FileName);
        }

        internal bool IsNewAddress(global::CamDiscovery.CameraEntry device)
        {
            // Imported cameras are split by address: ones whose address is not yet known are new,
            // the rest update existing entries. Address lookup uses the dictionary's own comparer.
            return !ExistingAddresses.ContainsKey(device.Address);
        }

        internal bool IsExistingAddress(global::CamDiscovery.CameraEntry device)
        {
            return ExistingAddresses.ContainsKey(device.Address);
        }
    }

    private sealed class CameraSelection
    {
        public PasswordDialog Password;
        public byte[] EncryptedData;

        internal global::CamDiscovery.RecorderExport DecryptRecorder()
        {
            return global::CamDiscovery.RecorderExportFile.Deserialize(EncryptedData, Password.Value);
        }
    }

    private sealed class CameraContext
    {
        public global::CamDiscovery.CameraEntry Camera4;

        /// <summary>A camera of the program at the same address whose sign-in is known.</summary>
        internal bool MatchesKnownCamera(global::CaltaRio.Core.CameraConfig config)
            => config.Password.Length > 0 && AccountNames.Matches(config.Host, Camera4.Address);
    }

    private sealed class ChannelMatchFilter
    {
        public KeyValuePair<int, (string, string)> Channel2;

        internal bool MatchesChannel(CameraDevice device)
        {
            // Matches on address alone; port 0 and a fixed protocol are passed, so a device
            // differing only in port or protocol still matches.
            return MatchesCamera(device, Channel2.Value.Item1, 0, StringTable.fq());
        }
    }

    private sealed class UnconfirmedIndexFilter
    {
        public IReadOnlyList<int> ConfirmedIds;

        internal bool IsUnconfirmed(int index)
        {
            // Lookup is a linear scan of the list, so checking n indexes against m confirmed ones
            // costs about n times m.
            return !ConfirmedIds.Contains(index);
        }
    }

    private sealed class ConfirmedIndexFilter
    {
        public CheckResult Confirmation;

        internal bool IsNotConfirmed(int index)
        {
            return !Confirmation.Confirmed.Contains(index);
        }
    }

    private sealed class AddressValueFilter
    {
        public KeyValuePair<int, string> Pair;

        internal bool MatchesAddressValue(CameraDevice device)
        {
            return MatchesCamera(device, Pair.Value, 0, StringTable.fq());
        }
    }

    private sealed class CameraConnector
    {
        public MainWindow2 Owner;
        public HashSet<int> ConnectedSlots;
        public Func<int, bool> SlotFilter;

        internal async Task<string> ConnectAsync(Device target, string address, string password, CancellationToken token)
        {
            // Scan results are only consulted for their slot list; the second element of the tuple
            // is ignored here.
            IReadOnlyList<int> slots = (await Owner.ScanChannelsAsync(token)).Item1;
            // Picks the first scanned slot not already claimed by this connector, so two
            // concurrent links never target the same slot. The predicate is cached in SlotFilter
            // so later calls reuse one delegate.
            int slot = slots.FirstOrDefault(SlotFilter ??= new Func<int, bool>(IsNotConnectedSlot));
            // A result of 0 from FirstOrDefault means no free slot was found, so slot 0 can never
            // be handed out as a real channel.
            if (slot == 0)
                throw new ArgumentException(Owner.currentKey);
            ConnectionSettings settings = DeviceCatalog.BuildDeviceEntry(Owner.camera, target, slot, address, password);
            ProtocolMapper.ValidateEndpoint(Owner.camera.Transport, settings);
            // The slot is claimed before the network call so an overlapping ConnectAsync skips it;
            // the catch block releases it again if linking fails.
            ConnectedSlots.Add(slot);
            try
            {
                using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(token, Owner.cancellation.Token);
                // Linking a camera is given at most 40 seconds in total, covering both the
                // recorder connection and the add request.
                timeout.CancelAfter(TimeSpan.FromSeconds(40));
                ProbeResult client = await Owner.ConnectAsync(timeout.Token);
                string detail = await client.AddDeviceAsync(settings, timeout.Token);
                // The success audit entry is written only after the recorder accepted the
                // settings, so a failed attempt never leaves a success record.
                CaltaRio.App.App.Audit.Record(StringTable.anc(), StringTable.dy(), Owner.camera.Id, null, StringTable.BBf(), null);
                // Caches the camera address under its slot number for later display; this happens
                // only on success.
                Owner.indexLabels[slot] = settings.Address;
                ConnectionGate.Remember(settings.Address, settings.User, settings.Password);
                // The message always starts with the slot number; the detail from the recorder is
                // appended only when one was returned.
                return string.Concat($"{StringTable.BBG()}{slot}", detail == null ? StringTable.StringAt2() : string.Concat(StringTable.StringAt11(), detail));
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                ConnectedSlots.Remove(slot);
                CaltaRio.App.App.Audit.Record(StringTable.anc(), StringTable.StringAt299(), Owner.camera.Id, global::d.ErrorFormatter.SafeMessage(ex), null, null);
                throw;
            }
        }

        internal bool IsNotConnectedSlot(int slot)
        {
            return !ConnectedSlots.Contains(slot);
        }

        internal Task<IReadOnlyList<Device>> FetchCamerasAsync(IProgress<IReadOnlyList<Device>> progress, CancellationToken token)
        {
            return DeviceCatalog.ScanDevicesAsync(Owner.camera, new Func<CancellationToken, Task<ProbeResult>>(Owner.ConnectAsync), token, progress);
        }

        internal string ResolveAddress(string address, string user)
        {
            return Owner.ResolvePassword(address, user);
        }
    }

    private sealed class CameraSlotContext
    {
        public CameraDevice Endpoint;
        public MainWindow2 Owner;
        public ConnectionSettings Settings;
        public string ResolvedAddress;

        internal bool MatchesEndpointNumber(ChannelInfo channel)
        {
            return channel.Number == Endpoint.Slot;
        }

        internal string ResolveAddress(string address, string user)
        {
            return Owner.ResolvePassword(address, user);
        }

        internal async Task ResolveAddressAsync(CancellationToken token)
        {
            ProbeResult client = await Owner.ConnectAsync(token);
            ResolvedAddress = await client.AddDeviceAsync(Settings, token);
        }

        internal bool MatchesEndpoint(CameraDevice device)
        {
            return MatchesCamera(device, Settings.Address, Settings.Port, Settings.Protocol);
        }

        internal bool MatchesEndpointSettings(CameraDevice device)
        {
            return MatchesCamera(device, Settings.Address, Settings.Port, Settings.Protocol);
        }
    }

    private sealed class AsyncHolder
    {
        public MainWindow2 Owner;
        public List<RecordRange> Devices;
        public string ResolvedAddress;

        internal string ResolveEndpointAddress(CameraDevice device)
        {
            return Owner.ResolvePassword(device.Address, device.User);
        }

        internal async Task ResolveAddressesAsync(CancellationToken token)
        {
            ProbeResult client = await Owner.ConnectAsync(token);
            ResolvedAddress = await client.MoveDevicesAsync((IReadOnlyList<RecordRange>)Devices, token);
        }
    }
}
