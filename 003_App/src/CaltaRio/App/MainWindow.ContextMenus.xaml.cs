/*
 * Handles the window's device tree and camera tiles: it builds context menus for tree items and
 * tiles, starts drag-and-drop from the tree, opens playback and motion-search windows, and updates
 * the view when the calendar date changes. Every menu entry comes from CreateMenuItem, which binds
 * an async command to its own MenuCommandContext. PrepareContextMenu builds the tree menu on
 * demand and stores it on cameraTreeView.ContextMenu, and OnTileRightClick reads it back from
 * there to open it at a tile. OnTreeMouseDown and OnTreeMouseMove share lastMousePosition and
 * dropTarget. SetLastTile records lastDrawerTile, which GetTargetDevice reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using App.Cameras;
using App.Charting;
using App.Licensing;
using App.Recovery;
using CaltaRio.Core;
using D;
using Localization;
using Playback;

namespace CaltaRio.App;

public partial class MainWindow : Window, IMainView
{
    private string BuildDeviceList(IReadOnlyCollection<Guid> cameraIds)
    {
        // Collects a description of the missing members of each alert item that includes any of
        // the given cameras. The result is wrapped in a prefix and suffix and joined with a
        // separator; when nothing matches, StringAt2 is returned.
        var filter = new CameraGroupFilter();
        filter.CameraIds = cameraIds;
        string[] missing = alertItems.Where(filter.HasMatchingMember).Select(filter.DescribeMissingMembers).ToArray();
        if (missing.Length != 0)
        {
            return StringTable.MissingGroupsPrefix() + string.Join(StringTable.StringAt198(), missing) + StringTable.MissingGroupsSuffix();
        }
        return StringTable.StringAt2();
    }

    private void SelectNextTile(CameraTile tile)
    {
        if (!_tiles.Contains(tile))
        {
            return;
        }
        // With no expanded tile, focus cycles through the first LayoutCount tiles, so with four
        // tiles the tile at index 3 wraps to index 0. With an expanded tile the array holds only
        // that tile, so focus stays on it. A tile beyond LayoutCount gets index -1, which maps to
        // the first tile.
        CameraTile[] tiles = _expandedTile == null ? _tiles.Take(LayoutCount).ToArray() : new[] { tile };
        int index = Array.IndexOf(tiles, tile);
        OnTileStateChanged(tiles[(index + 1) % tiles.Length]);
    }

    private Task ShowAllDevicesAsync()
    {
        return RunWithStatusAsync(false, StringTable.ShowAllDevicesLabel());
    }

    private Task RunWithStatusAsync(bool liveOnly, string filter)
    {
        var selector = new ItemSelector();
        selector.Window = this;
        selector.Filter = filter;
        selector.LiveOnly = liveOnly;
        // The selector's SelectItemsAsync runs through RunGuarded under the select-devices
        // operation name. ShowAllDevicesAsync uses this with liveOnly false.
        return RunGuarded(selector.SelectItemsAsync, StringTable.SelectDevicesOperation());
    }

    private string? GetDeviceSubtitle(DeviceTreeItem item)
    {
        // Transport-backed cameras get a channel label plus a main or sub stream label chosen by
        // HighDefinitionForGrid. Other items show their profile token, or null when they have no
        // profile.
        if (item.Camera.Transport != CameraTransport.None)
        {
            return $"{StringTable.ChannelTokenPrefix()}{GetChannelNumber(item)}{StringTable.ChannelQualitySeparator()}{(HighDefinitionForGrid ? StringTable.MainStreamLabel() : StringTable.SubStreamLabel())}";
        }
        return item.Profile?.Token;
    }

    private bool HighDefinitionForGrid
    {
        // With no dialog open this follows isExportRunning. Otherwise it depends on the column
        // count: 3 columns gives true and 5 gives false.
        get
        {
            if (!isDialogOpen)
            {
                return isExportRunning;
            }
            return layoutAnimator.columns <= 4;
        }
    }

    private void UpdateButtonStyles()
    {
        var activeStyle = (Style)FindResource(StringTable.ActiveToolButtonStyle());
        var defaultStyle = (Style)FindResource(typeof(Button));
        // Both buttons fall back to the default Button style while isDialogOpen is set. Otherwise
        // exactly one of them is active, following the same isExportRunning flag that
        // HighDefinitionForGrid reads.
        panLeftButton.Style = !isDialogOpen && isExportRunning ? activeStyle : defaultStyle;
        zoomOutButton.Style = !isDialogOpen && !isExportRunning ? activeStyle : defaultStyle;
    }

    private void OnTreeMouseDown(object sender, MouseButtonEventArgs e)
    {
        lastMousePosition = e.GetPosition(cameraTreeView);
        // A press on a button inside a tree row clears the drag candidate, so clicking that button
        // can never start a drag.
        if (FindAncestor<ButtonBase>(e.OriginalSource as DependencyObject) != null)
        {
            dropTarget = null;
            return;
        }
        // The candidate is the DeviceTreeItem bound to the enclosing TreeViewItem, or null when
        // the press landed outside a device row.
        dropTarget = FindAncestor<TreeViewItem>(e.OriginalSource as DependencyObject)?.DataContext as DeviceTreeItem;
    }

    private void OnTreeMouseMove(object sender, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }
        DeviceTreeItem? item = dropTarget;
        if (item == null)
        {
            return;
        }
        Point position = e.GetPosition(cameraTreeView);
        // The drag starts only when the pointer has moved at least the system drag distance on
        // either axis since the press recorded in OnTreeMouseDown.
        if (Math.Abs(position.X - lastMousePosition.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(position.Y - lastMousePosition.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }
        // The candidate is cleared before the drag starts, so one press produces at most one drag.
        // The payload is keyed by the DeviceTreeItem type for drop targets to query.
        dropTarget = null;
        StartDragDrop(cameraTreeView, new DataObject(typeof(DeviceTreeItem), item), DragDropEffects.Copy | DragDropEffects.Move);
    }

    /// <summary>
    /// Returns the element itself when it already matches T, and null when the root is reached
    /// without a match.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? element) where T : DependencyObject
    {
        while (element != null)
        {
            if (element is T match)
            {
                return match;
            }
            // VisualTreeHelper.GetParent accepts only Visual or Visual3D, so non-visual elements
            // such as text content climb through the logical tree instead.
            element = element is Visual || element is Visual3D
                ? VisualTreeHelper.GetParent(element)
                : LogicalTreeHelper.GetParent(element);
        }
        return null;
    }

    private void OnTreeContextMenu(object sender, ContextMenuEventArgs e)
    {
        // Marking the event handled stops WPF from showing whatever menu was left on the tree view
        // from an earlier call.
        if (!PrepareContextMenu(e.OriginalSource as DependencyObject))
        {
            e.Handled = true;
        }
    }

    private bool PrepareContextMenu(DependencyObject? source)
    {
        var closure = new ContextMenuClosure();
        closure.Window = this;
        // The right-clicked row is selected and focused first, so that SelectedDeviceItem, which
        // the menu is built for, is the row under the pointer.
        TreeViewItem? container = FindAncestor<TreeViewItem>(source);
        if (container != null && container.DataContext is DeviceTreeItem && !container.IsSelected)
        {
            container.IsSelected = true;
            container.Focus();
        }
        closure.Tile = SelectedDeviceItem;
        if (closure.Tile == null)
        {
            // With no selected device no menu is built, and callers treat false as "do not open".
            return false;
        }
        var menu = new ContextMenu();
        menu.Items.Add(CreateMenuItem(StringTable.MenuAssignToTile(), closure.AssignTileAsync, StringTable.EnterGesture()));
        // Duplicate, stop and export entries appear only for transport-backed items. The stop
        // entry's label depends on whether the item is a channel.
        if (closure.Tile.Camera.Transport != CameraTransport.None)
        {
            var addContext = new AddDeviceContext();
            addContext.Tile = closure;
            addContext.Index = GetChannelNumber(addContext.Tile.Tile);
            menu.Items.Add(CreateMenuItem(StringTable.MenuDuplicate(), addContext.DuplicateAsync));
            menu.Items.Add(CreateMenuItem(StringTable.MenuRunDuplicate(), addContext.RunDuplicateAsync));
            menu.Items.Add(CreateMenuItem(addContext.Tile.Tile.IsChannel ? StringTable.MenuChannelAction() : StringTable.MenuStopDevice(), addContext.Tile.StopTileAsync));
            menu.Items.Add(CreateMenuItem(StringTable.RS(), closure.ExportClipAsync));
        }
        // Non-channel devices that have child entries get an entry to start all their channels.
        if (!closure.Tile.IsChannel && closure.Tile.Children.Count > 0)
        {
            menu.Items.Add(CreateMenuItem(StringTable.MenuStartAllChannels(), closure.StartTileAsync));
        }
        if (closure.Tile.Camera.Transport != CameraTransport.None && !PlaybackSelectionEnabled)
        {
            menu.Items.Add(CreateMenuItem(StringTable.MenuShowTile(), closure.ShowTileAsync));
        }
        if (closure.Tile.Camera.Transport != CameraTransport.None && !closure.Tile.IsChannel)
        {
            menu.Items.Add(CreateMenuItem(StringTable.MenuRemoveTile(), closure.RemoveTileAsync, StringTable.DeleteGesture()));
        }
        // Only whole devices, not channels, can be edited or deleted. Those two entries come after
        // a separator.
        if (!closure.Tile.IsChannel)
        {
            menu.Items.Add(new Separator());
            menu.Items.Add(CreateMenuItem(StringTable.MenuEditDevice(), closure.HandleTileClick, StringTable.EditGesture()));
            menu.Items.Add(CreateMenuItem(StringTable.MenuDeleteDevice(), closure.HandleTileActivated, StringTable.DeleteDeviceGesture()));
        }
        // The menu is kept on the tree view so that WPF opens it for a tree right-click and so
        // OnTileRightClick can fetch it.
        cameraTreeView.ContextMenu = menu;
        return true;
    }

    private void OnTileRightClick(object sender, RoutedEventArgs e)
    {
        // The event is marked handled before any checks, so it stops here even when no menu opens.
        // Placeholder items never get a menu.
        e.Handled = true;
        if (sender is not FrameworkElement element ||
            element.DataContext is not DeviceTreeItem item ||
            item.IsPlaceholder ||
            !PrepareContextMenu(element))
        {
            return;
        }
        ContextMenu menu = cameraTreeView.ContextMenu;
        // The prepared tree menu opens below the clicked element instead of at the pointer.
        menu.PlacementTarget = element;
        menu.Placement = PlacementMode.Bottom;
        menu.IsOpen = true;
    }

    private MenuItem CreateMenuItem(string header, Func<Task> command, string? gesture = null)
    {
        // Each entry gets its own context holding the command, the window and the MenuItem. Clicks
        // then reach the command through OnMenuClick without sharing state with other entries.
        var context = new MenuCommandContext();
        context.command = command;
        context.owner = this;
        context.menuItem = new MenuItem
        {
            Header = header,
            InputGestureText = gesture ?? StringTable.StringAt2()
        };
        context.menuItem.Click += context.OnMenuClick;
        return context.menuItem;
    }

    internal static string GetDisplayName(DeviceTreeItem item)
    {
        if (!item.IsChannel)
        {
            return item.Name;
        }
        // A channel is labelled with its camera's name, then a separator, then its own name.
        return item.Camera.Name + StringTable.StringAt11() + item.Name;
    }

    private static int GetChannelNumber(DeviceTreeItem item)
    {
        // When a profile exists and its token lacks the channel prefix, profile.Channel is used
        // with a floor of 1, so 0 becomes 1. A prefixed token is parsed by ChannelParser with 256
        // and the first tuple item is taken. Without a profile, the camera's SdkChannel is used
        // with the same floor of 1.
        if (item.Profile != null)
        {
            if (!item.Profile.Token.StartsWith(StringTable.ChannelTokenPrefix(), StringComparison.Ordinal))
            {
                return Math.Max(1, item.Profile.Channel);
            }
            return ChannelParser.ParseChannelToken(item.Profile.Token, 256).Item1;
        }
        return Math.Max(1, item.Camera.SdkChannel);
    }

    private ContextMenu BuildTileContextMenu(CameraTile tile, bool minimal)
    {
        var context = new DeviceMenuContext();
        context.Window = this;
        context.Target = tile;
        var menu = new ContextMenu();
        // The outside-click handler is attached before the branch, so both the minimal menu and
        // the full menu get it.
        AttachOutsideClickClose(menu);
        if (minimal)
        {
            menu.Items.Add(CreateMenuItem(StringTable.MenuSelectAndConnect(), context.SelectAndConnectAsync));
            menu.Items.Add(CreateMenuItem(StringTable.MenuReconnect(), context.ReconnectAsync));
            menu.Items.Add(CreateMenuItem(StringTable.MenuOpenCamera(), context.OpenCamera, StringTable.EnterGesture()));
            menu.Items.Add(new Separator());
            menu.Items.Add(CreateMenuItem(StringTable.MenuStopTile(), context.StopAsync));
            return menu;
        }
        menu.Items.Add(CreateMenuItem(StringTable.MenuOpenCamera(), context.ShowCamera, StringTable.EnterGesture()));
        // The detach and device entries are stored on the context so that UpdateMenuState, run on
        // Opened, can adjust them each time the menu opens.
        context.configMenuItem = CreateMenuItem(StringTable.MenuDetachDevice(), context.DetachDevice);
        menu.Items.Add(context.configMenuItem);
        context.deviceMenuItem = CreateMenuItem(StringTable.MenuChannelAction(), context.RemoveDeviceAsync);
        menu.Items.Add(context.deviceMenuItem);
        // The availability entry appears only while FeatureFlags.IsEnabled holds.
        if (FeatureFlags.IsEnabled)
        {
            menu.Items.Add(CreateMenuItem(StringTable.MenuAvailability(), context.GetAvailabilityAsync));
        }
        menu.Items.Add(new Separator());
        // The two-argument overload appends further entries after the separator.
        BuildTileContextMenu(menu, context.Target);
        menu.Opened += context.UpdateMenuState;
        return menu;
    }

    private static bool HasConnectionInfo(CameraConfig config)
    {
        // A camera counts as reachable if it has a transport or a non-blank device URL.
        return config.Transport != CameraTransport.None || !string.IsNullOrWhiteSpace(config.DeviceUrl);
    }

    private void ShowPlaybackWindow(CameraTile tile)
    {
        CameraConfig? config = tile.Config;
        if (config == null || !HasConnectionInfo(config) || !EnsureFeature(StringTable.PlaybackFeatureKey()))
        {
            return;
        }
        int channel = ResolvePlaybackChannel(tile, config);
        DateTimeOffset end = DateTimeOffset.Now;
        // The clip covers the span of ReconnectDelay ending now.
        DateTimeOffset start = end - ReconnectDelay;
        // Title rules: an empty display name gives the config name, a display name that already
        // contains the config name is used as is, and otherwise the two are joined. For example,
        // "Gate" and "Ch2" give "Gate" + separator + "Ch2", while "Gate Ch2" stays unchanged.
        string title = tile.DisplayName.Length == 0
            ? config.Name
            : tile.DisplayName.Contains(config.Name, StringComparison.Ordinal)
                ? tile.DisplayName
                : config.Name + StringTable.StringAt11() + tile.DisplayName;
        string caption = StringTable.PlaybackCaptionPrefix() + title + StringTable.StringAt11() +
            start.ToLocalTime().ToString(StringTable.ClipTimeFormat());
        string subtitle = title + StringTable.StringAt11() +
            start.ToLocalTime().ToString(StringTable.ClipTimeFormat()) +
            StringTable.TimeRangeSeparator() +
            end.ToLocalTime().ToString(StringTable.ClipTimeFormat());
        // The window is owned by this window and kept out of the taskbar, then centred over it and
        // shown modelessly.
        var window = new PlaybackWindow(config, channel, start, end, caption, subtitle, title, null)
        {
            Owner = this,
            ShowInTaskbar = false
        };
        DialogHost.CenterOverOwner(window, this);
        window.Show();
    }

    private DeviceTreeItem? FindChannelDevice(CameraTile tile)
    {
        var filter = new ChannelMatchFilter();
        CameraConfig? config = tile.Config;
        if (config == null || config.Transport == CameraTransport.None)
        {
            return null;
        }
        DeviceTreeItem? device = FindTreeItem(config.Id);
        if (device == null)
        {
            return null;
        }
        // A single-channel device with no channel children stands for the tile itself.
        if (!HasMultipleChannels(device) && !device.Children.Any(DelegateCache2.Instance.IsChannelTile))
        {
            return device;
        }
        filter.ChannelNumber = ResolvePlaybackChannel(tile, config);
        // Otherwise the child whose channel matches the tile's resolved channel is returned.
        DeviceTreeItem? channelItem = device.Children.FirstOrDefault(filter.IsChannelMatch);
        if (channelItem == null)
        {
            // When no child matches, a channel item is built from a token made of the prefix, the
            // channel number and the suffix, using default profile values.
            string token = $"{StringTable.ChannelTokenPrefix()}{filter.ChannelNumber}{StringTable.ChannelTokenSuffix()}";
            channelItem = new DeviceTreeItem(
                config,
                new CameraProfile(token, StringTable.DefaultProfileName(), StringTable.DefaultEncoding(), 0, 0, true, StringTable.StringAt2(), 0),
                tile.DisplayName,
                null,
                true,
                false,
                true,
                null);
        }
        return channelItem;
    }

    private bool CanEditTile(CameraTile tile)
    {
        // A tile counts as editable when it belongs to the drawer or has a camera config.
        return drawerState.entries.Contains(tile) || tile.Config != null;
    }

    private void ShowTileMenu(CameraTile tile)
    {
        // The tile's state is updated even when no menu opens afterwards.
        OnTileStateChanged(tile);
        ContextMenu? menu = tile.ContextMenu;
        if (menu == null || !CanEditTile(tile))
        {
            return;
        }
        menu.PlacementTarget = tile;
        // Tile menus open at the pointer, unlike the tree menu that OnTileRightClick places below
        // an element.
        menu.Placement = PlacementMode.MousePoint;
        menu.IsOpen = true;
    }

    private void AttachOutsideClickClose(ContextMenu menu)
    {
        var handler = new MiddleClickHandler();
        handler.menu = menu;
        handler.owner = this;
        // The handler object keeps the menu and window for its callback. It fires on mouse presses
        // outside the element that the menu has captured.
        Mouse.AddPreviewMouseDownOutsideCapturedElementHandler(handler.menu, handler.OnMiddleButtonDown);
    }

    private IEnumerable<CameraTile> GetVisibleTiles()
    {
        // The source collection is chosen when this is called: drawer entries while the drawer is
        // open, layout entries otherwise. The visibility filter runs only when the result is
        // enumerated.
        return (isDrawerOpen ? drawerState.entries : layoutAnimator.entries).Where(DelegateCache2.Instance.IsStreamVisible);
    }

    private bool TryGetTimeRange(out DateTimeOffset from, out DateTimeOffset to)
    {
        return TryParseRange(out from, out to);
    }

    private DeviceTreeItem? GetTargetDevice()
    {
        // Priority order: the tree item for the drawer tile last recorded by SetLastTile, then a
        // selected single-channel item, then the drawer's primary tile. The final fallback is the
        // selection even when it has several channels.
        DeviceTreeItem? hovered = GetTreeItem(lastDrawerTile);
        if (hovered != null)
        {
            return hovered;
        }
        DeviceTreeItem? selected = SelectedDeviceItem;
        if (selected != null && !HasMultipleChannels(selected))
        {
            return selected;
        }
        return GetTreeItem(drawerState.primary) ?? selected;
    }

    private void SetLastTile(CameraTile tile)
    {
        // Only drawer tiles are remembered, so tiles in the main layout never become the preferred
        // target.
        if (drawerState.entries.Contains(tile))
        {
            lastDrawerTile = tile;
        }
    }

    private void OnLiveViewClick(object sender, RoutedEventArgs e)
    {
        var closure = new LiveViewClosure();
        closure.Owner = this;
        closure.Device = GetTargetDevice();
        // A multi-channel device is rejected because the search needs exactly one channel. The
        // user gets a hint instead.
        if (closure.Device == null || HasMultipleChannels(closure.Device))
        {
            ShowInfoStatus(StringTable.SelectSingleCameraHint());
            return;
        }
        // The time range is written straight into the closure, so FetchPlaybackAsync later sees
        // the same bounds the window opened with.
        if (!EnsureFeature(StringTable.PlaybackFeatureKey()) || !TryGetTimeRange(out closure.Start8, out closure.End6))
        {
            return;
        }
        closure.Channel = GetChannelNumber(closure.Device);
        string name = GetDisplayName(closure.Device);
        var window = new MotionSearchWindow(closure.Device.Camera, closure.Channel, name, closure.Start8, closure.End6, closure.FetchPlaybackAsync)
        {
            Owner = this
        };
        DialogHost.CenterOverOwner(window, this);
        window.Show();
    }

    private void OnCalendarDateChanged(object sender, CalendarDateChangedEventArgs e)
    {
        ReloadAsync();
    }

    private void OnDatePickerChanged(object sender, SelectionChangedEventArgs e)
    {
        Button button = exportClipButton;
        DateTime? date = dateCalendar.SelectedDate;
        // The button shows the chosen date in the calendar format, or a pick-date prompt when the
        // selection is cleared.
        string? text = date.HasValue ? date.GetValueOrDefault().ToString(StringTable.CalendarDateFormat()) : null;
        if (text == null)
        {
            text = StringTable.PickDateLabel();
        }
        button.Content = text;
        // In the playback section the recording segments are reloaded as well, before the general
        // reload.
        if (CurrentSection == StringTable.PlaybackSectionKey())
        {
            LoadRecordingSegmentsAsync();
        }
        ReloadAsync();
    }
}
