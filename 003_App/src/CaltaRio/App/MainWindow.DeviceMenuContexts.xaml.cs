/*
 * Nested helper classes of the main window that each hold captured state for one menu command,
 * list filter or asynchronous load, so the window's methods can be passed to menus, LINQ queries
 * and timers as plain delegates. Menu commands pass through MenuCommandContext, which keeps an
 * item disabled while its command runs and reports failures. The filter classes compare cameras by
 * Id, devices by channel number and calendar entries by day or month. The loader classes open
 * media into tiles and fetch preview images, reusing a tile that is already showing the requested
 * playback before contacting the camera.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using App.Charting;
using App.Recovery;
using CaltaRio.Core;
using D;
using Localization;
using Playback;
using Support;

namespace CaltaRio.App;

public partial class MainWindow : Window, IMainView
{
    private sealed partial class AddDeviceContext
    {
        internal async Task RunDuplicateAsync()
        {
            // The duplicate goes to the selected tile or, when none is selected, to the first
            // tile, so _tiles must not be empty in that case. The channel token is the prefix,
            // then Index, then the suffix.
            MainWindow window = Tile.Window;
            CameraConfig camera = Tile.Tile.Camera;
            string token = $"{StringTable.DuplicateChannelPrefix()}{Index}{StringTable.DuplicateChannelSuffix()}";
            await window.MoveDeviceAsync(new DeviceTreeItem(camera, new CameraProfile(token, StringTable.DuplicateProfileName(), StringTable.DuplicateProfileEncoding(), 0, 0, true, StringTable.StringAt2(), 0), Tile.Tile.Name, null, true, false, true, null), Tile.Window._selected ?? Tile.Window._tiles[0]);
        }
    }

    private sealed class MenuCommandContext
    {
        public MenuItem menuItem;
        public Func<Task> command;
        public MainWindow owner;

        /// <summary>
        /// This is async void because it is a routed event handler. Any exception from the command
        /// is caught here, so none escapes to the dispatcher. The item stays disabled until the
        /// command finishes, so a second click cannot start the same command while it is still
        /// running.
        /// </summary>
        internal async void OnMenuClick(object sender, RoutedEventArgs e)
        {
            menuItem.IsEnabled = false;
            try
            {
                try
                {
                    await command();
                }
                catch (Exception ex)
                {
                    // The failure is audited with the exception type name and the selected camera
                    // Id, which may be null, before the error is shown.
                    App.Audit.Record(StringTable.ResourceText5985(), StringTable.StringAt299(), owner.SelectedCamera?.Id, ex.GetType().Name, null, null);
                    owner.ShowError(ex);
                }
            }
            finally
            {
                menuItem.IsEnabled = true;
            }
        }
    }

    private sealed class DeviceMatchFilter
    {
        public DeviceTreeItem device;
        public CameraConfig replacement;

        internal bool MatchesNumber(ChannelInfo channel)
        {
            return channel.Number == MainWindow.GetChannelNumber(this.device);
        }

        /// <summary>
        /// Used as a mapping over a list of configs. The one whose Id equals the replacement's Id
        /// is swapped for the replacement, and every other config is returned unchanged.
        /// </summary>
        internal CameraConfig ChooseReplacement(CameraConfig config)
        {
            if (!(config.Id == this.replacement.Id))
            {
                return config;
            }
            return this.replacement;
        }

        internal bool HasSameId(CameraConfig config)
        {
            return config.Id == this.replacement.Id;
        }
    }

    private sealed class DeviceMenuContext
    {
        public MainWindow Window;
        public CameraTile Target;
        public MenuItem deviceMenuItem;
        public MenuItem configMenuItem;

        internal async Task SelectAndConnectAsync()
        {
            // Without a selected device tree item, only a status message is shown and the tile is
            // left alone.
            DeviceTreeItem item = this.Window.SelectedDeviceItem;
            if (item == null)
            {
                this.Window.ShowInfoStatus(StringTable.ResourceText5986());
                return;
            }
            this.Window.OnTileStateChanged(this.Target);
            await this.Window.StartDevicePlaybackAsync(item, this.Target);
        }

        internal async Task ReconnectAsync()
        {
            this.Window.OnTileStateChanged(this.Target);
            await this.Target.RunPlaybackAsync();
        }

        internal Task OpenCamera()
        {
            this.Window.ToggleExpandedTile(this.Target);
            return Task.CompletedTask;
        }

        internal async Task StopAsync()
        {
            await this.Target.DisconnectAsync();
        }

        internal Task ShowCamera()
        {
            this.Window.ToggleExpandedTile(this.Target);
            return Task.CompletedTask;
        }

        internal Task DetachDevice()
        {
            this.Window.ShowPlaybackWindow(this.Target);
            return Task.CompletedTask;
        }

        internal async Task RemoveDeviceAsync()
        {
            DeviceTreeItem item = this.Window.FindChannelDevice(this.Target);
            if (item == null)
            {
                return;
            }
            await this.Window.ShowDeviceDetailsAsync(item);
        }

        internal Task GetAvailabilityAsync()
        {
            return this.Window.Controller.ProcessEntryAsync(this.Target);
        }

        /// <summary>
        /// The lookup result decides both the header and the visibility. The header reads as a
        /// device only when the item exists and is not a channel. When no item is found, the entry
        /// is collapsed, so its header is never seen.
        /// </summary>
        internal void UpdateMenuState(object sender, RoutedEventArgs e)
        {
            MenuItem menu = this.deviceMenuItem;
            CameraConfig config;
            DeviceTreeItem item = this.Window.FindChannelDevice(this.Target);
            menu.Header = (item != null && !item.IsChannel) ? StringTable.DeviceMenuHeader() : StringTable.ChannelMenuHeader();
            this.deviceMenuItem.Visibility = (this.Window.FindChannelDevice(this.Target) == null) ? Visibility.Collapsed : Visibility.Visible;
            MenuItem configItem = this.configMenuItem;
            config = this.Target.Config;
            // The config entry appears only when the tile has a config and that config has
            // connection info.
            configItem.Visibility = (config != null && MainWindow.HasConnectionInfo(config)) ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private sealed class ChannelMatchFilter
    {
        public int ChannelNumber;

        /// <summary>
        /// Non-channel items never match, even when their computed channel number equals
        /// ChannelNumber.
        /// </summary>
        internal bool IsChannelMatch(DeviceTreeItem item)
        {
            return item.IsChannel && MainWindow.GetChannelNumber(item) == this.ChannelNumber;
        }
    }

    private sealed class MiddleClickHandler
    {
        public ContextMenu menu;
        public MainWindow owner;

        /// <summary>
        /// A new timer handler is created on each press. For a right-button press, the menu is
        /// closed and the tile menu waits for the timer.
        /// </summary>
        internal void OnMiddleButtonDown(object sender, MouseButtonEventArgs e)
        {
            MainWindow.MiddleClickTimerHandler handler = new MainWindow.MiddleClickTimerHandler();
            handler.owner = this;
            if (e.ChangedButton != MouseButton.Right)
            {
                return;
            }
            this.menu.IsOpen = false;
            handler.timer = new DispatcherTimer();
            // The timer polls every 30 ms and keeps running while the right button is still held.
            handler.timer.Interval = TimeSpan.FromMilliseconds(30.0);
            handler.timer.Tick += new EventHandler(handler.OnTimerTick);
            handler.timer.Start();
        }
    }

    private sealed class MiddleClickTimerHandler
    {
        public DispatcherTimer timer;
        public MainWindow.MiddleClickHandler owner;

        internal void OnTimerTick(object sender, EventArgs e)
        {
            // The timer stops only after the button is released. The tile under the cursor at that
            // moment gets the menu, and nothing happens if the cursor is over no visible tile.
            if (NativeMethods.RightButtonDown) return;
            this.timer.Stop();
            CameraTile tile = this.owner.owner.GetVisibleTiles().FirstOrDefault(NativeMethods.IsCursorOver);
            if (tile != null)
            {
                this.owner.owner.ShowTileMenu(tile);
            }
        }
    }

    private sealed class DeviceBatchLoader
    {
        public ChannelGroupState ChannelGroups;
        public DeviceTreeItem Device;
        public MainWindow Owner;
        public CameraTile[] Entries;
        public int FailureCount;

        internal bool IsSameCamera(DeviceTreeItem item)
        {
            return this.ChannelGroups.FindChannel(this.Device.Camera.Id, MainWindow.GetChannelNumber(item));
        }

        internal MainWindow.PageItem BuildModel(DeviceTreeItem item)
        {
            return new MainWindow.PageItem(item.Camera, this.Owner.GetDeviceSubtitle(item), MainWindow.GetDisplayName(item), true);
        }

        /// <summary>
        /// A failure to open one device is counted rather than thrown, so the other devices in the
        /// batch still load. Interlocked keeps FailureCount correct if completions run on different
        /// threads. The index must be within Entries.
        /// </summary>
        internal async Task ProcessDeviceAsync(DeviceTreeItem item, int index)
        {
            try
            {
                await this.Entries[index].OpenMediaAsync(item.Camera, this.Owner.GetDeviceSubtitle(item), MainWindow.GetDisplayName(item));
            }
            catch
            {
                Interlocked.Increment(ref this.FailureCount);
            }
        }
    }

    private sealed class LiveViewClosure
    {
        public MainWindow Owner;
        public DeviceTreeItem Device;
        public int Channel;
        public DateTimeOffset Start8;
        public DateTimeOffset End6;

        internal async Task<byte[]> FetchPlaybackAsync(CancellationToken token)
        {
            // Reusing an open playback tile for the same camera and channel avoids a new camera
            // session.
            CameraTile tile = this.Owner.drawerState.entries.FirstOrDefault(MatchesPlayback);
            if (tile != null)
            {
                return await tile.CapturePreviewAsync(token);
            }
            // Plugin-transport cameras have no probe path here, so the result is null.
            if (this.Device.Camera.Transport == CaltaRio.Core.CameraTransport.Plugin)
            {
                return null;
            }
            using (ProbeResult recorder = new ProbeResult(this.Device.Camera))
            {
                await recorder.GetDetailsAsync(token);
                try
                {
                    // The snapshot is taken 2 seconds after the start of the first recording found
                    // in the range. For example, a range starting at 10:00:00 gives 10:00:02. With
                    // no recordings, Start8 is used instead.
                    IReadOnlyList<TimeRange> ranges = await recorder.FindRecordingsAsync(this.Channel, this.Start8, this.End6, token);
                    DateTimeOffset at;
                    if (ranges.Count <= 0)
                    {
                        at = this.Start8;
                    }
                    else
                    {
                        at = ranges[0].Start.AddSeconds(2.0);
                    }
                    return await recorder.GetSnapshotAsync(this.Channel, at, false, token);
                }
                finally
                {
                    // Logout runs whether or not the search or snapshot succeeds. It is reached
                    // only after GetDetailsAsync completes, and the using block then disposes the
                    // probe.
                    await recorder.LogoutAsync();
                }
            }
        }

        /// <summary>
        /// A match needs a device-playback tile with video whose last playback used the same camera
        /// Id and channel. A tile with no last playback never matches.
        /// </summary>
        internal bool MatchesPlayback(CameraTile tile)
        {
            if (tile.IsDevicePlayback && tile.HasVideo)
            {
                CameraTile.PlaybackQuality playback;
                CameraTile.PlaybackQuality? last = tile.LastPlayback;
                if (last.HasValue)
                {
                    playback = last.GetValueOrDefault();
                    if (playback.Config.Id == this.Device.Camera.Id)
                    {
                        return playback.Channel == this.Channel;
                    }
                }
            }
            return false;
        }
    }

    private sealed class DayButtonMatcher
    {
        public DateTime Date;

        /// <summary>
        /// Only the date parts are compared, so the times of day do not matter. A button whose
        /// DataContext is not a DateTime, including null, never matches.
        /// </summary>
        internal bool IsSameDay(CalendarDayButton button)
        {
            object context = button.DataContext;
            DateTime day;
            if (context is DateTime)
            {
                day = (DateTime)context;
                return day.Date == this.Date.Date;
            }
            return false;
        }
    }

    private sealed partial class CameraLoadContext
    {
        public DateTimeOffset From;

        public DateTimeOffset To;

        public CancellationTokenSource Cancellation;

        public DateTime Month;

        /// <summary>
        /// The year must match as well as the month, so the same month in a different year does not
        /// match.
        /// </summary>
        internal bool IsSameMonth(DateTime day)
        {
            return day.Year == this.Month.Year && day.Month == this.Month.Month;
        }
    }
}
