/*
 * Small helper classes of MainWindow that carry state into menu handlers, LINQ predicates and
 * asynchronous per-item workers. GroupMenuBuilder and LayoutMenuState build context menus and save
 * the startup group and the tour interval. Each save clones UserSettings.Current, changes the copy
 * and saves it. ChannelScanner, DeviceFilter2, GroupPasswordProcessor and DeviceProbe run once per
 * item, possibly in parallel, and record results in shared counters, lists or sets. ExportBuilder
 * and BackupImporter convert between cameras and backup bytes through BackupFiles. Every class has
 * an empty constructor and reads its public fields directly, so callers must set those fields
 * before any method runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using Microsoft.Win32;
using App.Cameras;
using App.Charting;
using App.Licensing;
using App.Recovery;
using CaltaRio.Core;
using D;
using d;
using Localization;
using Playback;
using Support;

#pragma warning disable CS8618
namespace CaltaRio.App
{
    public partial class MainWindow : Window, IMainView, IComponentConnector, IStyleConnector
    {
        /// <summary>
        /// Carries one camera and one channel number into two predicates over device tree items.
        /// </summary>
        private sealed class CameraChannelFilter
        {
            public CameraConfig Camera18;

            public int Channel;

            public CameraChannelFilter()
            {
            }

            /// <summary>
            /// Compares by Id, so a tree item matches even when it holds a different CameraConfig
            /// instance with the same Id.
            /// </summary>
            internal bool IsSameCamera(DeviceTreeItem item)
            {
                Guid id = item.Camera.Id;
                Guid id2 = Camera18.Id;
                return id == id2;
            }

            /// <summary>
            /// An item that is not a channel never matches, whatever number GetChannelNumber would
            /// give.
            /// </summary>
            internal bool IsSameChannel(DeviceTreeItem item)
            {
                return item.IsChannel && MainWindow.GetChannelNumber(item) == Channel;
            }
        }

        /// <summary>
        /// Holds one group Id for a predicate that matches a CameraGroup by Id only.
        /// </summary>
        private sealed class DeviceFilter
        {
            public Guid GroupId;

            public DeviceFilter()
            {
            }

            internal bool MatchesGroup(CameraGroup group)
            {
                return group.Id == GroupId;
            }
        }

        /// <summary>
        /// Handlers for the layout menu. The selection in Owner's DeviceGrid decides which group
        /// they act on.
        /// </summary>
        private sealed class LayoutMenuState
        {
            public MenuItem StartupMenuItem;

            public MainWindow Owner;

            public LayoutMenuState()
            {
            }

            /// <summary>
            /// Checked only when the selection is a CameraGroup whose Id equals the saved startup
            /// group. Any other selection, or none, leaves the item unchecked.
            /// </summary>
            internal void UpdateStartupChecked(object sender, RoutedEventArgs e)
            {
                StartupMenuItem.IsChecked = Owner.DeviceGrid.SelectedItem is CameraGroup cameraGroup && UserSettings.Current.StartupGroup == cameraGroup.Id;
            }

            /// <summary>
            /// Works as a toggle. Example: the startup group is A and A is selected, so makeStartup
            /// is false, StartupGroup is saved as null and the status reports it as cleared. With
            /// group B selected instead, B's Id is saved.
            /// </summary>
            internal void ToggleStartupGroup(object sender, RoutedEventArgs e)
            {
                if (Owner.DeviceGrid.SelectedItem is not CameraGroup cameraGroup)
                {
                    return;
                }
                bool makeStartup = UserSettings.Current.StartupGroup != cameraGroup.Id;
                try
                {
                    // Edits a clone and saves it whole, so Current is not changed in place if Save
                    // fails.
                    UserSettings.SettingsValues values = UserSettings.Current.Clone();
                    values.StartupGroup = makeStartup ? cameraGroup.Id : null;
                    UserSettings.Save(values);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // IO and access errors are shown and the method returns before the success
                    // status. Other exceptions propagate.
                    Owner.ShowError(ex);
                    return;
                }
                Owner.SetStatus(makeStartup ? StringTable.StartupGroupPrefix() + cameraGroup.Name + StringTable.StartupGroupSetSuffix() : StringTable.StartupGroupPrefix() + cameraGroup.Name + StringTable.StartupGroupClearedSuffix(), StatusTone.Success);
            }
        }

        /// <summary>
        /// Builds a tile's context menu: one item per group in Owner.alertItems, then the tour
        /// interval choices, then visibility from permission and tracking.
        /// </summary>
        private sealed class GroupMenuBuilder
        {
            public MainWindow Owner;

            public CameraTile Device;

            public MenuItem GroupsMenu;

            public MenuItem DetailsMenu;

            public GroupMenuBuilder()
            {
            }

            /// <summary>
            /// The details item stops the running task of this builder's tile.
            /// </summary>
            internal void OnDetailsClick(object sender, RoutedEventArgs e)
            {
                Owner.StopTileTask(Device);
            }

            internal void BuildMenu(object sender, RoutedEventArgs e)
            {
                // The menu is rebuilt on every call. Clearing first keeps repeated opens from
                // stacking duplicate items.
                GroupsMenu.Items.Clear();
                foreach (CameraGroup group in Owner.alertItems)
                {
                    // A new handler per group holds that group. Each item then starts the task
                    // with its own group, not the group of the last loop pass.
                    GroupMenuItemHandler handler = new GroupMenuItemHandler();
                    handler.Parent = this;
                    handler.Group = group;
                    MenuItem groupItem = new MenuItem
                    {
                        Header = handler.Group.Name
                    };
                    groupItem.Click += handler.OnGroupClick;
                    GroupsMenu.Items.Add(groupItem);
                }
                // A disabled placeholder keeps the groups part from being empty when no groups
                // exist.
                if (Owner.alertItems.Count == 0)
                {
                    GroupsMenu.Items.Add(new MenuItem
                    {
                        Header = StringTable.NoGroupsText(),
                        IsEnabled = false
                    });
                }
                GroupsMenu.Items.Add(new Separator());
                // Each interval gets its own handler holding its value, as the group items do.
                int[] array = MainWindow.IntervalChoices;
                foreach (int num in array)
                {
                    TourSecondsHandler tourHandler = new TourSecondsHandler();
                    tourHandler.Parent = this;
                    tourHandler.Seconds = num;
                    // Only the choice equal to the saved TourSeconds is checked. If the saved
                    // value is not in IntervalChoices, no item is checked. The state is read at
                    // build time, so a new choice shows on the next open.
                    MenuItem tourItem = new MenuItem
                    {
                        Header = StringTable.TourIntervalPrefix() + tourHandler.Seconds + StringTable.TourIntervalSuffix(),
                        IsCheckable = true,
                        IsChecked = (UserSettings.Current.TourSeconds == tourHandler.Seconds)
                    };
                    tourItem.Click += tourHandler.OnTourSecondsClick;
                    GroupsMenu.Items.Add(tourItem);
                }
                // The permission check hides the whole submenu, including the tour interval items.
                GroupsMenu.Visibility = (AccessGuard.IsAllowed(StringTable.GroupsPermission()) ? Visibility.Visible : Visibility.Collapsed);
                // The details item is shown only while the tile is tracked.
                DetailsMenu.Visibility = ((!Owner.IsTileTracked(Device)) ? Visibility.Collapsed : Visibility.Visible);
            }
        }

        /// <summary>
        /// Ties one group to its menu item. A click starts a tile task for the parent builder's
        /// Device with that group.
        /// </summary>
        private sealed class GroupMenuItemHandler
        {
            public CameraGroup Group;

            public GroupMenuBuilder Parent;

            public GroupMenuItemHandler()
            {
            }

            internal void OnGroupClick(object sender, RoutedEventArgs e)
            {
                Parent.Owner.BeginTileTask(Parent.Device, Group);
            }
        }

        /// <summary>
        /// Ties one interval in seconds to its menu item.
        /// </summary>
        private sealed class TourSecondsHandler
        {
            public int Seconds;

            public GroupMenuBuilder Parent;

            public TourSecondsHandler()
            {
            }

            /// <summary>
            /// Saves the chosen interval. Unlike ToggleStartupGroup it sets no status message. IO
            /// and access errors are shown; others propagate.
            /// </summary>
            internal void OnTourSecondsClick(object sender, RoutedEventArgs e)
            {
                try
                {
                    UserSettings.SettingsValues values = UserSettings.Current.Clone();
                    values.TourSeconds = Seconds;
                    UserSettings.Save(values);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    Parent.Owner.ShowError(ex);
                }
            }
        }

        /// <summary>
        /// Opens streams on tiles from page items paired with slot indexes. FailureCount totals
        /// failures across calls that may run at the same time.
        /// </summary>
        private sealed class ChannelScanner
        {
            public IReadOnlyList<PageItem> Items;

            public CameraTile[] Devices;

            public bool SkipExisting;

            public MainWindow Owner;

            public int FailureCount;

            public ChannelScanner()
            {
            }

            internal bool IsSlotEmpty(CameraTile tile, int index)
            {
                // Example: with three items, index 4 is empty. Index 1 is empty only when Items[1]
                // is null.
                return index >= Items.Count || Items[index] == null;
            }

            /// <summary>
            /// Filters pairs before ProcessItemAsync. A null item or an index past the last tile is
            /// dropped. Example: with four tiles, index 4 gives false, so Devices is not read out
            /// of range later.
            /// </summary>
            internal bool HasCameraInSlot((PageItem Item1, int Item2) item)
            {
                if (item.Item1 == null)
                {
                    return false;
                }
                return item.Item2 < Devices.Length;
            }

            /// <summary>
            /// Expects a pair that passed HasCameraInSlot, because pageItem.Camera and
            /// Devices[index] are read without checks.
            /// </summary>
            internal async Task ProcessItemAsync((PageItem Item1, int Item2) item)
            {
                PageItem pageItem = item.Item1;
                int index = item.Item2;
                // With SkipExisting, a tile already showing the same camera and token is left
                // alone instead of being reopened.
                if (SkipExisting && MainWindow.MatchesTile(Devices[index], pageItem.Camera.Id, pageItem.Token))
                {
                    return;
                }
                try
                {
                    await Devices[index].OpenMediaAsync(pageItem.Camera, Owner.GetStreamUrl(pageItem), pageItem.Name);
                }
                catch (Exception)
                {
                    // Any open failure is counted instead of thrown, so one bad tile does not stop
                    // the others. Interlocked keeps the count correct under concurrent calls.
                    Interlocked.Increment(ref FailureCount);
                }
            }
        }

        private sealed partial class CameraMatcher2
        {
            public MainWindow Owner;

            public CameraMatcher2()
            {
            }

            /// <summary>
            /// Resolves a snapshot to a PageItem. It returns null when the snapshot is null, when
            /// no camera in Owner.cameras has its CameraId, or when the access restriction rejects
            /// that camera and channel.
            /// </summary>
            internal PageItem FindMatchingCamera(CameraSnapshot snapshot)
            {
                // The filter holds the snapshot so its method can serve as the FirstOrDefault
                // predicate.
                CameraIdFilter2 filter = new CameraIdFilter2();
                filter.Request = snapshot;
                if (filter.Request == null)
                {
                    return null;
                }
                CameraConfig cameraConfig = Owner.cameras.FirstOrDefault(filter.MatchesCameraId);
                if (cameraConfig == null || !AccessCheck.CurrentRestriction().A(cameraConfig.Id, Owner.ResolveChannel(cameraConfig, filter.Request.Token)))
                {
                    return null;
                }
                return new PageItem(cameraConfig, filter.Request.Token, filter.Request.Name, filter.Request.AutoQuality);
            }
        }

        /// <summary>
        /// Predicate holder that compares a camera's Id with the snapshot's CameraId. Request must
        /// be non-null when it runs.
        /// </summary>
        private sealed class CameraIdFilter2
        {
            public CameraSnapshot Request;

            public CameraIdFilter2()
            {
            }

            internal bool MatchesCameraId(CameraConfig camera)
            {
                return camera.Id == Request.CameraId;
            }
        }

        /// <summary>
        /// State shared by the recorder scan: host entries, account name, legacy flag, an Id to
        /// skip, a normalized host set and a gate. Results collects targets and Names collects
        /// recorders that could not be read. Predicate caches the device filter delegate.
        /// </summary>
        private sealed class DeviceFilter2
        {
            public IReadOnlyList<string> Exclusions;

            public string Username;

            public bool AllowLegacy;

            public Guid? ExcludedId;

            public MainWindow Owner;

            public HashSet<string> NormalizedExclusions;

            public SemaphoreSlim Gate;

            public List<ChannelAssignWindow.ChannelTarget> Results;

            public List<string> Names;

            public Func<CameraDevice, bool> Predicate;

            public DeviceFilter2()
            {
            }

            /// <summary>
            /// Passes a camera whose host matches at least one Exclusions entry, whose Username
            /// matches per AccountNames, and which streams, or has a local device when AllowLegacy
            /// is set.
            /// </summary>
            internal bool IsAllowedCamera(CameraConfig camera)
            {
                CameraNameFilter nameFilter = new CameraNameFilter();
                nameFilter.Camera20 = camera;
                return Exclusions.Any(nameFilter.MatchesName) && AccountNames.Matches(nameFilter.Camera20.Username, Username) && (MainWindow.UsesStreaming(nameFilter.Camera20) || (AllowLegacy && MainWindow.HasLocalDevice(nameFilter.Camera20)));
            }

            /// <summary>
            /// Requires all of these: an Id other than ExcludedId, an Sdk or Hybrid transport, an
            /// active camera, no Guid restriction, health not AuthFailed, a host matching no
            /// Exclusions entry, and a normalized SdkHost in NormalizedExclusions. When ExcludedId
            /// is null, no camera is skipped by Id. The checks short-circuit, so the health lookup
            /// runs only for cameras that pass the earlier ones.
            /// </summary>
            internal bool IsEligibleCamera(CameraConfig camera)
            {
                CameraNameMatcher2 nameMatcher = new CameraNameMatcher2();
                nameMatcher.Camera21 = camera;
                bool eligible = nameMatcher.Camera21.Id != ExcludedId;
                if (eligible)
                {
                    CameraTransport transport = nameMatcher.Camera21.Transport;
                    eligible = transport == CameraTransport.Sdk || transport == CameraTransport.Hybrid;
                }
                return eligible && Owner.IsCameraActive(nameMatcher.Camera21) && !AccessCheck.IsGuidRestricted(nameMatcher.Camera21.Id) && Owner.GetDeviceHealth(nameMatcher.Camera21.Id).State != DeviceHealthState.AuthFailed && !Exclusions.Any(nameMatcher.MatchesName) && NormalizedExclusions.Contains(NameNormalizer.Normalize(nameMatcher.Camera21.SdkHost));
            }

            /// <summary>
            /// Keeps a device whose trimmed address equals an Exclusions entry, ignoring case,
            /// whose user matches, and whose protocol ProtocolMapper does not know. The protocol
            /// must also differ from StringAt3 unless AllowLegacy is set. The final | evaluates
            /// both sides and gives the same result as ||.
            /// </summary>
            internal bool IsAllowedDevice(CameraDevice device)
            {
                DeviceAddressFilter addressFilter = new DeviceAddressFilter();
                addressFilter.Device = device;
                return Exclusions.Any(addressFilter.MatchesAddress) && AccountNames.Matches(addressFilter.Device.User, Username) && !ProtocolMapper.IsKnownProtocol(addressFilter.Device.Protocol) && ((addressFilter.Device.Protocol != StringTable.StringAt3()) | AllowLegacy);
            }

            /// <summary>
            /// Reads the recorder's slots and keeps the devices the filter allows as targets; a
            /// recorder that cannot be read is listed by name instead. The gate limits how many
            /// recorders are read at once.
            /// </summary>
            internal async Task ScanCameraAsync(CameraConfig camera)
            {
                // The wait sits before the try, so the Release in finally always pairs with a
                // completed wait.
                await Gate.WaitAsync();
                try
                {
                    using CancellationTokenSource cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(60L));
                    using ProbeResult client = new ProbeResult(camera);
                    // Connect and the lineup read share one 60-second timeout. A timeout lands in
                    // the catch, like any other failure.
                    await client.ConnectAsync(cancellation.Token);
                    IReadOnlyList<CameraDevice> slots = await client.GetLineupAsync(false, cancellation.Token);
                    TargetFactory factory = new TargetFactory();
                    factory.Camera22 = camera;
                    // ??= creates the predicate and converter delegates once and reuses them
                    // afterwards. AddRange runs only after the whole lineup is read, so a failed
                    // recorder adds no partial targets.
                    Results.AddRange(slots.Where(Predicate ??= IsAllowedDevice).Select(factory.Converter ??= factory.ToTarget));
                }
                catch (Exception ex) when (!(ex is OutOfMemoryException))
                {
                    // Any failure except OutOfMemoryException lists the recorder by name instead
                    // of stopping the scan.
                    Names.Add(camera.Name);
                }
                finally
                {
                    Gate.Release();
                }
            }
        }

        /// <summary>
        /// Predicate holder that tests the set camera against one host string.
        /// </summary>
        private sealed class CameraNameFilter
        {
            public CameraConfig Camera20;

            public CameraNameFilter()
            {
            }

            internal bool MatchesName(string host)
            {
                return MainWindow.DeviceMatchesHost(Camera20, host);
            }
        }

        private sealed class CameraNameMatcher2
        {
            public CameraConfig Camera21;

            public CameraNameMatcher2()
            {
            }

            internal bool MatchesName(string host)
            {
                return MainWindow.DeviceMatchesHost(Camera21, host);
            }
        }

        /// <summary>
        /// Turns a lineup device into a target labelled with the recorder name and the slot. The
        /// target keeps the address, the recorder and the slot number.
        /// </summary>
        private sealed class TargetFactory
        {
            public CameraConfig Camera22;

            public Func<CameraDevice, ChannelAssignWindow.ChannelTarget> Converter;

            public TargetFactory()
            {
            }

            internal ChannelAssignWindow.ChannelTarget ToTarget(CameraDevice device)
            {
                return new ChannelAssignWindow.ChannelTarget(StringTable.ChannelTargetPrefix() + Camera22.Name, StringTable.StringAt58() + device.Slot.ToString(), device.Address, null, Camera22, device.Slot);
            }
        }

        private sealed class DeviceAddressFilter
        {
            public CameraDevice Device;

            public DeviceAddressFilter()
            {
            }

            internal bool MatchesAddress(string address)
            {
                // Only the device address is trimmed; the compared entry is used as given.
                return Device.Address.Trim().Equals(address, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Holds a password and passes it, with the rows and the reporter, to
        /// Owner.ApplyToItemsAsync.
        /// </summary>
        private sealed class PasswordCopyJob
        {
            public MainWindow Owner;

            public string Password;

            public PasswordCopyJob()
            {
            }

            internal Task ProcessAsync(IReadOnlyList<ChannelAssignWindow.ChannelRow> rows, Action<ChannelAssignWindow.ChannelRow, string> report)
            {
                return Owner.ApplyToItemsAsync(rows, Password, report);
            }
        }

        /// <summary>
        /// Pushes one password to every row of a recorder group over a single connection. Gate
        /// limits how many recorders are handled at once. OnError receives each row's status text,
        /// on success as well as failure.
        /// </summary>
        private sealed class GroupPasswordProcessor
        {
            public string Password;

            public SemaphoreSlim Gate;

            public Action<ChannelAssignWindow.ChannelRow, string> OnError;

            public Func<CameraConfig, CameraConfig> Transform;

            public GroupPasswordProcessor()
            {
            }

            internal CameraConfig ApplyPassword(CameraConfig camera)
            {
                // The with expression yields a new value with only Password replaced, so the
                // argument keeps its old password.
                CameraConfig cameraConfig = camera with { Password = Password };
                return cameraConfig;
            }

            internal async Task ProcessGroupAsync(IGrouping<Guid, ChannelAssignWindow.ChannelRow> group)
            {
                await Gate.WaitAsync();
                // The recorder is taken from the first row, so every row in the group is sent to
                // that recorder. The group must not be empty.
                CameraConfig camera = group.First().Target.Recorder;
                try
                {
                    try
                    {
                        using CancellationTokenSource cancellationTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(60L));
                        using ProbeResult client = new ProbeResult(camera);
                        try
                        {
                            await client.ConnectAsync(cancellationTokenSource.Token);
                            foreach (ChannelAssignWindow.ChannelRow item in group)
                            {
                                // A try per row lets one failed slot leave the rest unaffected.
                                // The audit log records both outcomes.
                                try
                                {
                                    await client.ChangePasswordAsync(new PasswordChange(item.Target.Slot, Password), cancellationTokenSource.Token);
                                    App.Audit.Record(StringTable.ResourceText5974(), StringTable.PasswordPushedDetail(), camera.Id, null, item.Target.Channel, null);
                                    OnError(item, StringTable.SyncedStatus());
                                    // The password is remembered only for rows with a non-empty
                                    // address.
                                    if (item.Target.Address.Length > 0)
                                    {
                                        ConnectionGate.Remember(item.Target.Address, StringTable.StringAt2(), Password);
                                    }
                                }
                                catch (Exception ex2) when (!(ex2 is OutOfMemoryException))
                                {
                                    App.Audit.Record(StringTable.ResourceText5974(), StringTable.StringAt299(), camera.Id, ErrorFormatter.Describe(ex2), item.Target.Channel, null);
                                    OnError(item, StringTable.StringAt285() + MainWindow.DescribeException(ex2));
                                }
                            }
                        }
                        finally
                        {
                            // Disconnect always runs. The listed errors are ignored, so they
                            // neither hide the row results nor reach the outer catch.
                            try
                            {
                                await client.DisconnectAsync();
                            }
                            catch (Exception ex4) when (ex4 is InvalidOperationException || ex4 is IOException || ex4 is OperationCanceledException)
                            {
                            }
                        }
                    }
                    catch (Exception ex5) when (!(ex5 is OutOfMemoryException))
                    {
                        // A failure at connection level, such as connect, timeout or client setup,
                        // marks every row that IsProbeNotFailed keeps with the error text.
                        foreach (ChannelAssignWindow.ChannelRow current in group.Where(DelegateCache2.Instance.IsProbeNotFailed))
                        {
                            OnError(current, StringTable.StringAt285() + MainWindow.DescribeException(ex5));
                        }
                    }
                }
                finally
                {
                    Gate.Release();
                }
            }
        }

        /// <summary>
        /// Connects one device tree item per call. Count3 counts the connects that succeed.
        /// </summary>
        private sealed class DeviceProbe
        {
            public int Count3;

            public MainWindow Owner;

            public DeviceProbe()
            {
            }

            internal async Task ProbeDeviceAsync(DeviceTreeItem device)
            {
                // HashSet.Add returns false when the Id is already present, so a second call for a
                // camera still in progress returns without connecting.
                if (!Owner.pendingDeviceIds.Add(device.Camera.Id))
                {
                    return;
                }
                try
                {
                    try
                    {
                        await Owner.ConnectDeviceAsync(device, false);
                        Count3++;
                    }
                    catch (Exception ex)
                    {
                        // Failures are written to the audit log instead of thrown, so a batch of
                        // probes keeps going.
                        App.Audit.Record(StringTable.ConnectErrorEvent(), StringTable.ResourceText5976(), device.Camera.Id, ErrorFormatter.Describe(ex), null, null);
                    }
                }
                finally
                {
                    // Removal in finally frees the Id after success or failure, so later probes of
                    // the camera can run.
                    Owner.pendingDeviceIds.Remove(device.Camera.Id);
                }
            }
        }

        private sealed class CameraKeyFilter
        {
            public string Key;

            public CameraKeyFilter()
            {
            }

            /// <summary>
            /// Exact string equality between the info Key and the stored key.
            /// </summary>
            internal bool MatchesKey(DeviceInfo info)
            {
                return info.Key == Key;
            }
        }

        private sealed partial class ExportBuilder
        {
            public CameraConfig[] Cameras;

            public string GroupName;

            public string RulesPath;

            public string OutputPath;

            public IReadOnlyList<global::Devices.CameraCredential> Credentials;

            public IReadOnlyList<global::Attendance.FaceProfile> Faces;

            public ExportBuilder()
            {
            }

            /// <summary>
            /// Builds backup bytes from a snapshot of Cameras and GroupName taken from App.DataRoot
            /// at the current time. Credentials, rules text, faces and attendance text are added
            /// before BackupFiles.Serialize runs with OutputPath.
            /// </summary>
            internal byte[] BuildExport()
            {
                global::Devices.BackupSnapshot archive = global::Devices.BackupFiles.CreateSnapshot(App.DataRoot, Cameras, GroupName, DateTime.Now) with { };
                archive.Credentials = Credentials;
                string rulesPath = RulesPath;
                // Rules text is read only when RulesPath is non-empty and the file exists;
                // otherwise it is null. RulesPath must not be null, because its Length is read.
                archive.AiRules = ((rulesPath.Length > 0 && File.Exists(rulesPath)) ? File.ReadAllText(rulesPath) : null);
                archive.AiFaces = Faces;
                string rulesPath2 = RulesPath;
                // Attendance text comes from a fixed file under StoragePaths.Data. It is read only
                // when RulesPath is non-empty and that file exists.
                archive.AiAttendance = ((rulesPath2.Length > 0 && File.Exists(Path.Combine(StoragePaths.Data, StringTable.AttendanceFileName()))) ? File.ReadAllText(Path.Combine(StoragePaths.Data, StringTable.AttendanceFileName())) : null);
                return global::Devices.BackupFiles.Serialize(archive, OutputPath);
            }
        }

        private sealed class BackupImporter
        {
            public OpenFileDialog Dialog;

            public PasswordDialog Password;

            public BackupImporter()
            {
            }

            /// <summary>
            /// Reads the chosen file and deserializes it with the entered password. Both dialogs
            /// must be completed first. File and format errors reach the caller.
            /// </summary>
            internal global::Devices.BackupSnapshot ImportBackup()
            {
                return global::Devices.BackupFiles.Deserialize(File.ReadAllBytes(Dialog.FileName), Password.Value);
            }
        }

        private sealed class TabAdornerHandlers
        {
            public MainWindow Owner;

            public TabItem Tab;

            public TabAdornerHandlers()
            {
            }

            /// <summary>
            /// The count adorner is added once per window: the method returns when cachedTabState
            /// is already set. If the tab has no adorner layer yet, nothing is cached, so a later
            /// Loaded event can try again. Dot records whether selectedDeviceName was set at that
            /// moment.
            /// </summary>
            internal void OnTabLoaded(object sender, RoutedEventArgs e)
            {
                if (Owner.cachedTabState != null)
                {
                    return;
                }
                AdornerLayer adornerLayer = AdornerLayer.GetAdornerLayer(Tab);
                if (adornerLayer == null)
                {
                    return;
                }
                Owner.cachedTabState = new CountAdorner(Tab)
                {
                    Dot = (Owner.selectedDeviceName != null)
                };
                adornerLayer.Add(Owner.cachedTabState);
            }

            /// <summary>
            /// Forwards each new header text to ApplyVersionTooltip for this tab.
            /// </summary>
            internal void OnTabHeaderChanged(string header)
            {
                Owner.ApplyVersionTooltip(Tab, header);
            }
        }

        private sealed partial class CameraFilter
        {
            public string[] Names;

            public string[] Addresses;

            public MainWindow Owner;

            public CameraFilter()
            {
            }
        }
    }
}
#pragma warning restore CS8618
