/*
 * Small helper classes that hold captured state for MainWindow's device tree, tile, license and
 * playback handlers, each exposing methods used as predicates, event handlers or async callbacks.
 * DeviceLookupState turns a CameraConfig into a DeviceTreeItem, reusing the existing node when the
 * config is unchanged and filling children from MainWindow's per-camera dictionaries. ItemSelector
 * and CameraGroupFilter decide which tree items or group members get picked. Several classes store
 * a delegate in their own field with ??=, so repeated calls reuse one delegate instance instead of
 * allocating a new one per call.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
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
    private sealed partial class CameraFilter
    {
        internal bool IsAllowedDevice(CameraConfig camera)
        {
            if (Names.Contains(camera.SdkHost) || Names.Contains($"{camera.SdkHost}{StringTable.EN()}{camera.SdkPort}"))
                return true;

            if (Uri.TryCreate(camera.DeviceUrl, UriKind.Absolute, out var deviceUri) && Names.Contains(deviceUri.Host))
                return true;

            return Uri.TryCreate(camera.RtspUrl, UriKind.Absolute, out var rtspUri) && Names.Contains(rtspUri.Host);
        }

        /// <summary>
        /// Matches the camera's display Name exactly against Addresses, a different set from the
        /// Names used by the host checks.
        /// </summary>
        internal bool IsAllowedName(CameraConfig camera)
        {
            return Addresses.Contains(camera.Name);
        }
    }

    private sealed class NotifyContext
    {
        public LicensePlan Plan;
        public LicensePlan License;
        public MainWindow Owner;

        internal void ShowRevokeNotice()
        {
            // A non-empty revoke reason is wrapped between two table strings. An empty reason
            // falls back to a fixed table string.
            string reason = License.RevokedReason.Length > 0
                ? StringTable.StringAt300() + License.RevokedReason + StringTable.StringAt301()
                : StringTable.StringAt2();
            // The plan's display name comes from Plan, while the reason comes from License, so the
            // two fields can describe different plans.
            string message = $"{StringTable.BCs()}{LicenseFormatter.GetPlanDisplayName(Plan.Plan)}{StringTable.BCT()}{reason}{StringTable.dI()}";
            StatusToast.Show(Owner, message, StatusTone.Failure, null, TimeSpan.FromSeconds(15), false);
        }
    }

    private sealed class DeviceContextMenu
    {
        public CameraTile Device;
        public MainWindow Window;

        internal void OpenDevice()
        {
            Window.ShowTileMenu(Device);
        }

        /// <summary>
        /// Marking the event handled suppresses the context menu for tiles that cannot be edited.
        /// Editable tiles leave it unhandled, so the menu opens normally.
        /// </summary>
        internal void CanOpenContextMenu(object sender, ContextMenuEventArgs e)
        {
            if (!Window.CanEditTile(Device))
            {
                e.Handled = true;
            }
        }

        internal void SelectName(string text)
        {
            Window.UpdatePlaybackNotice(Device, text);
        }

        internal void SelectChannel(PlaybackStatus status)
        {
            Window.HandlePlaybackProgress(Device, status);
        }

        /// <summary>
        /// Shows the message on the window's status line and also records it on the tile's playback
        /// status with the flag set to true.
        /// </summary>
        internal void ReportFailure(string message)
        {
            Window.ShowStatusLine(message, StatusTone.Failure);
            Window.ApplyPlaybackStatus(Device, message, true);
        }

        /// <summary>
        /// An async void event handler. Handled is set before the await because event routing
        /// continues as soon as the method yields, so setting it afterwards would come too late.
        /// </summary>
        internal async void HandleDrop(object sender, DragEventArgs e)
        {
            e.Handled = true;
            await Window.HandleDropAsync(e.Data, Device);
        }
    }

    private sealed class DeviceLookupState
    {
        /// <summary>
        /// Holds tree nodes keyed by camera Id; BuildItem looks up the previous node here to reuse
        /// it or to copy its expansion state.
        /// </summary>
        public Dictionary<Guid, DeviceTreeItem> DeviceItems;
        public HashSet<Guid> SelectedIds;
        public MainWindow Window;
        /// <summary>
        /// Created once by BuildItem, so every node's Children collection shares the same handler
        /// instance.
        /// </summary>
        public NotifyCollectionChangedEventHandler ChildrenChangedHandler;

        internal DeviceTreeItem BuildItem(CameraConfig camera)
        {
            // Reuses the node when the stored config is the same reference or Equals the new one,
            // keeping its handlers and children. Any change to the config yields a fresh node.
            if (DeviceItems.TryGetValue(camera.Id, out var existing)
                && (ReferenceEquals(existing.Camera, camera) || existing.Camera.Equals(camera)))
            {
                return existing;
            }

            // existing can still be non-null here when the config changed; its IsExpanded is
            // carried over so a rebuilt node stays open. Selection state is taken from SelectedIds
            // instead.
            var item = new DeviceTreeItem(camera, null, null, null, true, false, true, null)
            {
                IsManagementSelected = SelectedIds.Contains(camera.Id),
                IsExpanded = existing?.IsExpanded ?? false
            };
            item.PropertyChanged += Window.OnSettingsPropertyChanged;
            // After this, any add or remove under the node triggers a window refresh through
            // OnChildrenChanged.
            item.Children.CollectionChanged += ChildrenChangedHandler ??= new NotifyCollectionChangedEventHandler(OnChildrenChanged);

            // The two sources are exclusive. When cameraStateById has an entry, recordingsByCamera
            // is ignored even if it also holds channels.
            if (Window.cameraStateById.TryGetValue(camera.Id, out var details))
            {
                Window.BuildChannelItems(item, details);
            }
            else if (Window.recordingsByCamera.TryGetValue(camera.Id, out var channels))
            {
                Window.BuildDeviceChildren(item, channels);
            }

            if (Window.snapshotsByDevice.TryGetValue(camera.Id, out var health))
            {
                ApplyHealthToTreeItem(item, health);
            }

            return item;
        }

        /// <summary>
        /// Ignores sender and the change kind; every collection change requests the same refresh.
        /// </summary>
        internal void OnChildrenChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            Window.RequestRefresh();
        }
    }

    private sealed class CameraMatchState
    {
        public CameraConfig Target;

        internal bool MatchesCamera(DeviceTreeItem item)
        {
            return item.Camera.Id == Target.Id;
        }
    }

    private sealed class ChannelGroupBuilder
    {
        public DeviceTreeItem ParentItem;
        public IReadOnlyList<ChannelInfo> Channels;

        /// <summary>
        /// The group holds profiles that share a channel number. Ordering by pixel area descending
        /// and taking the first picks the largest resolution. Example: key 2 with 1920x1080 and
        /// 640x360 profiles picks 1920x1080, and a channel with Number 2 named "Lobby" supplies the
        /// name. A missing channel passes null to FormatTileName.
        /// </summary>
        internal DeviceTreeItem BuildGroupItem(IGrouping<int, CameraProfile> group)
        {
            var matcher = new ChannelNumberMatcher { Group = group };
            CameraProfile profile = matcher.Group.OrderByDescending(DelegateCache2.Instance.GetPixelArea).First();
            string channelName = Channels.FirstOrDefault(matcher.MatchesNumber)?.Name;
            return new DeviceTreeItem(ParentItem.Camera, profile, FormatTileName(matcher.Group.Key, channelName), StringTable.StringAt2(), true, false, true, null);
        }
    }

    private sealed class ChannelNumberMatcher
    {
        public IGrouping<int, CameraProfile> Group;

        internal bool MatchesNumber(ChannelInfo channel)
        {
            return channel.Number == Group.Key;
        }
    }

    private sealed class NumberFlagMatcher
    {
        public (int, bool) NumberAndFlag;

        /// <summary>
        /// Compares only the number part of the tuple.
        /// </summary>
        internal bool MatchesFlaggedNumber(ChannelInfo channel)
        {
            return channel.Number == NumberAndFlag.Item1;
        }
    }

    private sealed class ChildSyncState
    {
        public DeviceTreeItem Reference;

        internal bool MatchesProfile(DeviceTreeItem item)
        {
            // Because of ?., two items without a profile compare as equal tokens. Placeholder
            // items never match.
            return item.Profile?.Token == Reference.Profile?.Token && !item.IsPlaceholder;
        }
    }

    private sealed class ErrorCollector
    {
        public MainWindow Window;
        public bool Force;
        public ConcurrentQueue<string> Errors;

        /// <summary>
        /// Each failure becomes one entry: the item name, a separator and the exception description
        /// with trailing periods trimmed. OutOfMemoryException is left out of the filter and
        /// propagates. The concurrent queue lets many of these tasks run at once and report into
        /// one list.
        /// </summary>
        internal async Task CollectErrors(DeviceTreeItem item)
        {
            try
            {
                await Window.ConnectDeviceAsync(item, Force);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                Errors.Enqueue(string.Concat(item.Name, StringTable.StringAt297(), DescribeException(ex).TrimEnd('.')));
            }
        }
    }

    private sealed class CameraIdMatcher
    {
        public DeviceTreeItem Item;

        internal bool MatchesCameraId(CameraConfig camera)
        {
            return camera.Id == Item.Camera.Id;
        }
    }

    private sealed class CameraReplacer
    {
        public Guid CameraId3;
        public MainWindow Window;
        public CameraConfig Replacement;
        public CameraConfig Original;
        public Func<CameraConfig, CameraConfig> Mapper;

        internal bool MatchesId(CameraConfig camera)
        {
            return camera.Id == CameraId3;
        }

        /// <summary>
        /// Ignores its argument. Used as a mapper, it returns the same Replacement for every camera
        /// passed in.
        /// </summary>
        internal CameraConfig ReturnReplacement(CameraConfig camera)
        {
            return Replacement;
        }
    }

    private sealed class ReconnectOperation
    {
        public MainWindow Window;
        public CameraConfig Camera24;

        internal async Task Reconnect()
        {
            await Window.SaveConfigAsync(Camera24, true);
        }
    }

    private sealed class CameraPredicates
    {
        public CameraConfig Camera25;
        public Func<CameraChannel, bool> DeviceFilter;
        public Func<CameraChannel, bool> ChannelFilter;

        /// <summary>
        /// A tile with a null Config yields a null Id, which never equals Camera25.Id, so such
        /// tiles never match.
        /// </summary>
        internal bool MatchesRequestConfig(CameraTile tile)
        {
            return tile.Config?.Id == Camera25.Id;
        }

        internal bool IsOtherCamera(CameraConfig camera)
        {
            return camera.Id != Camera25.Id;
        }

        internal bool IsSameCamera(CameraConfig camera)
        {
            return camera.Id == Camera25.Id;
        }

        internal bool IsCameraMember(CameraChannel channel)
        {
            return channel.CameraId == Camera25.Id;
        }

        internal bool IsOtherMember(CameraChannel channel)
        {
            return channel.CameraId != Camera25.Id;
        }
    }

    private sealed class CameraGroupFilter
    {
        public IReadOnlyCollection<Guid> CameraIds;
        public Func<CameraChannel, bool> MemberFilter;
        public Func<CameraChannel, bool> MemberCounter;

        /// <summary>
        /// True when at least one member's CameraId is in CameraIds.
        /// </summary>
        internal bool HasMatchingMember(CameraGroup group)
        {
            return group.Members.Any(MemberFilter ??= new Func<CameraChannel, bool>(IsInCameraIds));
        }

        internal bool IsInCameraIds(CameraChannel channel)
        {
            return CameraIds.Contains(channel.CameraId);
        }

        /// <summary>
        /// Counts the members whose camera is in CameraIds. Example: group "Entrance" has 3 members
        /// and 2 of them are listed, so the text includes 2 and 3. When every member is listed, a
        /// shorter text with only the group name is returned.
        /// </summary>
        internal string DescribeMissingMembers(CameraGroup group)
        {
            int count = group.Members.Count(MemberCounter ??= new Func<CameraChannel, bool>(IsInCameraIdSet));
            if (count != group.Members.Count)
            {
                return $"{StringTable.BCt()}{group.Name}{StringTable.BCU()}{count}{StringTable.StringAt283()}{group.Members.Count}{StringTable.StringAt255()}";
            }

            return StringTable.BCt() + group.Name + StringTable.BCu();
        }

        internal bool IsInCameraIdSet(CameraChannel channel)
        {
            return CameraIds.Contains(channel.CameraId);
        }
    }

    private sealed class ConnectContext
    {
        public CameraTile Request;
        public CameraTile Target;
        public CameraConfig Camera26;
        public MainWindow Window;

        /// <summary>
        /// Device playback uses the request's time range and a thread count resolved from the
        /// profile token and SDK channel. Other requests open live media by profile token. The
        /// source tile is refreshed only after the target opens, then the window is notified and an
        /// info status is shown.
        /// </summary>
        internal async Task OpenPlayback()
        {
            if (Request.IsDevicePlayback)
            {
                await Target.StartPlaybackAsync(Camera26, ResolveThreadCount(Request.ProfileToken, Camera26.SdkChannel), Request.PlaybackStart, Request.PlaybackEnd, null, Request.DisplayName);
            }
            else
            {
                await Target.OpenMediaAsync(Camera26, Request.ProfileToken, Request.DisplayName);
            }

            await Request.RefreshStreamAsync();
            Window.OnTileStateChanged(Target);
            Window.ShowInfoStatus(StringTable.ResourceText5980());
        }
    }

    private sealed class ConfirmContext
    {
        public MainWindow Window;
        public DeviceTreeItem Item;

        /// <summary>
        /// Returns the task without awaiting it, so exceptions surface where the caller awaits.
        /// </summary>
        internal Task RefreshItem()
        {
            return Window.ConnectDeviceAsync(Item);
        }
    }

    private sealed partial class ItemSelector
    {
        public MainWindow Window;
        public string Filter;
        public bool LiveOnly;
        public Func<DeviceTreeItem, bool> IsSelectable;
        public Func<DeviceTreeItem, bool> IsChannelSelectable;
        public Func<DeviceTreeItem, IEnumerable<DeviceTreeItem>> ChildSelector;
        public Func<DeviceTreeItem, PageItem> SelectionFactory;

        /// <summary>
        /// True only for a non-channel item that passes the live filter, whose camera has no entry
        /// in cameraStateById and which has no channel children. Example: with LiveOnly true, an
        /// item whose IsLiveSelected is false is rejected.
        /// </summary>
        internal bool IsSelectableItem(DeviceTreeItem item)
        {
            if ((!LiveOnly || item.IsLiveSelected) && !item.IsChannel && !Window.cameraStateById.ContainsKey(item.Camera.Id))
            {
                return !item.Children.Any(DelegateCache2.Instance.IsChannelItem);
            }

            return false;
        }

        /// <summary>
        /// Without channel children, the item itself is returned if it is online and passes the
        /// live filter, otherwise nothing is returned. With channel children, only the qualifying
        /// channels are returned.
        /// </summary>
        internal IEnumerable<DeviceTreeItem> ChildrenToSelect(DeviceTreeItem item)
        {
            if (!item.Children.Any(DelegateCache2.Instance.IsChannelEntry2))
            {
                return item.IsOnline && (!LiveOnly || item.IsLiveSelected)
                    ? new[] { item }
                    : Array.Empty<DeviceTreeItem>();
            }

            return item.Children.Where(IsChannelSelectable ??= new Func<DeviceTreeItem, bool>(IsSelectableChannel));
        }

        internal bool IsSelectableChannel(DeviceTreeItem item)
        {
            // A channel must be configured, online and, when LiveOnly is set, live-selected.
            return item.IsChannel && item.IsConfigured && item.IsOnline && (!LiveOnly || item.IsLiveSelected);
        }

        internal PageItem CreateSelection(DeviceTreeItem item)
        {
            return new PageItem(item.Camera, Window.GetDeviceSubtitle(item), GetDisplayName(item), true);
        }
    }
}
