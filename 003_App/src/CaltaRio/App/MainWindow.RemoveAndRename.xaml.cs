/*
 * Handles the main window's camera actions: reconnecting, reloading, removing and renaming cameras
 * or channels, and moving between pages. The click handlers first check the camera-control
 * feature, then wrap their work in a ButtonActivity scope tied to the clicked button and pass it
 * to RunOperationAsync keyed by the camera id. Removal saves the shortened camera list, reloads
 * and disconnects tiles, then trims in-memory state and alert groups. Renaming a channel goes to
 * the device through a probe client, while renaming a camera only rewrites the stored
 * configuration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using App.Cameras;
using App.Charting;
using App.Licensing;
using App.Recovery;
using CaltaRio.Core;
using D;
using Localization;
using Playback;
using Support;

namespace CaltaRio.App
{
  public partial class MainWindow : Window
  {
        private async void OnReconnectClickAsync(object sender, RoutedEventArgs e)
        {
            if (!EnsureFeature(StringTable.CameraControlFeature()))
                return;
            using (ButtonActivity.Begin(sender as Button, true))
            {
                // The selection is read once, so the null check and the reconnect operation use
                // the same camera.
                var camera = SelectedCamera;
                if (camera == null)
                {
                    ShowInfoStatus(StringTable.ResourceText5810());
                    return;
                }
                await RunOperationAsync(new ReconnectOperation { Window = this, Camera24 = camera }.Reconnect, StringTable.ResourceText5811(), camera.Id);
            }
        }

        /// <summary>
        /// With confirm false, every prompt and the tile-task check are skipped and removal goes
        /// ahead at once. With confirm true, removal stops if StopTileTasks returns true or if
        /// either confirmation is declined.
        /// </summary>
        private async Task RemoveCameraAsync(CameraConfig camera, bool confirm)
        {
            if (confirm && StopTileTasks(new SingleItemList<CameraConfig>(camera)))
                return;
            if (confirm)
            {
                string question = $"{StringTable.ResourceText5812()}{camera.Name}{StringTable.ResourceText5813()}{BuildDeviceList(new SingleItemList<Guid>(camera.Id))}{StringTable.ResourceText5814()}";
                if (!MessageDialog.Confirm(this, question, StringTable.RemoveCameraTitle()))
                    return;
            }

            // The matching tiles are collected before ReloadTilesAsync, so these same tile
            // instances are the ones disconnected afterwards.
            CameraTile[] tiles = AllTiles.Where(tile => tile.Camera?.Id == camera.Id).ToArray();
            if (confirm && !ConfirmStopStreams(tiles, string.Concat(StringTable.RemoveCameraStreamsPrefix(), camera.Name)))
                return;

            // The store is written before anything else changes. The in-memory cameras list is
            // trimmed only after tiles are reloaded and disconnected.
            cameraStore.Save(cameras.Where(c => c.Id != camera.Id));
            await ReloadTilesAsync();
            await Task.WhenAll(tiles.Select(tile => tile.DisconnectAsync()));

            var existing = cameras.FirstOrDefault(c => c.Id == camera.Id);
            if (existing != null)
                cameras.Remove(existing);
            RemoveDevice(camera.Id);
            reconnectStateByDevice.Remove(camera.Id);

            int changedGroups = 0;
            // The loop runs backwards so RemoveAt(i) does not skip the next group. Example: with
            // groups A (only camera X) and B (X and Y), removing X drops A, rewrites B with just
            // Y, and gives changedGroups = 2.
            for (int i = alertItems.Count - 1; i >= 0; i--)
            {
                CameraGroup group = alertItems[i];
                if (!group.Members.Any(member => member.CameraId == camera.Id))
                    continue;
                changedGroups++;
                CameraChannel[] remaining = group.Members.Where(member => member.CameraId != camera.Id).ToArray();
                if (remaining.Length == 0)
                    alertItems.RemoveAt(i);
                else
                    alertItems[i] = group with { Members = remaining };
            }

            // The catalog is saved only when at least one group changed.
            if (changedGroups > 0)
                cameraCatalog.Save(alertItems);
            RestoreSelection();
            UpdatePtzControls();

            // The group count is added to the message only when some alert group was affected.
            string message = changedGroups <= 0
                ? string.Concat(StringTable.CameraRemovedPrefix(), camera.Name, StringTable.CameraRemovedSuffix())
                : $"{StringTable.CameraRemovedPrefix()}{camera.Name}{StringTable.CameraRemovedGroupsPrefix()}{changedGroups}{StringTable.ResourceText5815()}";
            SetStatus(message, StatusTone.Success);
        }

        private async void OnReloadCameraClickAsync(object sender, RoutedEventArgs e)
        {
            if (!EnsureFeature(StringTable.CameraControlFeature()))
                return;
            using (ButtonActivity.Begin(sender as Button, true))
            {
                // When the button sits inside a tree row, channel rows are ignored. A camera row
                // is made the list selection before ManagedCamera is read.
                if (sender is FrameworkElement element && element.DataContext is DeviceTreeItem item)
                {
                    if (item.IsChannel)
                        return;
                    ((Selector)DeviceList).SelectedItem = item;
                }

                var camera = ManagedCamera;
                if (camera == null)
                {
                    ShowInfoStatus(StringTable.ResourceText5816());
                    return;
                }
                await RunOperationAsync(() => ConnectDeviceAsync(new DeviceTreeItem(camera), true), StringTable.ResourceText5811(), camera.Id);
            }
        }

        private async Task RenameItemAsync(DeviceTreeItem item)
        {
            // For a channel, the name comes from the recordings entry with the same channel
            // number. It falls back to item.Name when the camera has no entry or no channel
            // matches.
            string currentName;
            if (!item.IsChannel)
                currentName = item.Name;
            else
                currentName = recordingsByCamera.GetValueOrDefault(item.Camera.Id)
                    ?.FirstOrDefault(channel => channel.Number == GetChannelNumber(item))?.Name ?? item.Name;

            var dialog = new InputDialog(item.IsChannel ? StringTable.RenameChannelTitle() : StringTable.RenameCameraTitle(), currentName)
            {
                Owner = this,
            };
            bool? accepted = await DialogHost.ShowOwnedDialogAsync(dialog, this);
            // A cancelled dialog or blank input leaves everything unchanged. Otherwise the trimmed
            // text becomes the new name.
            if (accepted != true || string.IsNullOrWhiteSpace(dialog.Value))
                return;

            string newName = dialog.Value.Trim();
            if (item.IsChannel)
            {
                int alarmCount = GetAlarmCount(item.Camera.Id);
                // One 25-second token covers every device call in this block, so the limit applies
                // to the whole sequence, not to each call.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(25));
                using var client = new ProbeResult(item.Camera);
                CameraDetails details = await client.GetDetailsAsync(cts.Token);
                await client.RenameChannelAsync(GetChannelNumber(item), newName, cts.Token);
                UpdateDeviceInfo(item.Camera, alarmCount, details);
                var camera = item.Camera;
                // Channels are fetched after the rename, so the updated tree reflects the device's
                // new channel name.
                IReadOnlyList<ChannelInfo> channels = await client.GetChannelsAsync(cts.Token);
                UpdateDeviceChannels(camera, alarmCount, channels);
                await client.DisconnectAsync();
                ShowInfoStatus($"{StringTable.ResourceText5817()}{GetChannelNumber(item)}{StringTable.ResourceText5818()}{newName}{StringTable.RenameSuffix()}");
                return;
            }

            CameraConfig renamed = item.Camera with { Name = newName };
            cameraStore.Save(cameras.Select(c => c.Id == item.Camera.Id ? renamed : c));
            // FindIndex runs on a copy of the list, and the index it finds is then applied to
            // cameras itself.
            int index = cameras.ToList().FindIndex(c => c.Id == item.Camera.Id);
            if (index >= 0)
                cameras[index] = renamed;
            RefreshDeviceTree();
            ShowInfoStatus(string.Concat(StringTable.ResourceText5819(), newName, StringTable.RenameSuffix()));
        }

        private async Task ChangePageAsync(int pageCount)
        {
            if (presetItems == null)
                return;
            // Example: with selectedPresetIndex 3, pageCount 10 and PageSize 8, the offset is 30
            // and the page shown is 30 / 8 = 3 by integer division.
            int offset = selectedPresetIndex * pageCount;
            if (presetItems.Count <= PageSize)
            {
                // When everything fits in one page, the preset state is cleared first and all
                // items are loaded together.
                IReadOnlyList<PageItem> items = presetItems;
                presetItems = null;
                selectedPresetIndex = 0;
                var (total, done) = await LoadPageAsync(items, true);
                // A status is set only if at least one item finished. It is Success when all
                // finished and Info otherwise, so 3 of 5 gives Info.
                if (done > 0)
                    SetStatus($"{done}{StringTable.StringAt283()}{total}{StringTable.ResourceText5820()}", done == total ? StatusTone.Success : StatusTone.Info);
                return;
            }

            await ShowPageAsync(offset / PageSize, true, true);
        }

        private async Task ChangeItemPageAsync(int pageIndex)
        {
            DeviceTreeItem[] items = selectedItems;
            if (items == null)
                return;
            // Example: with selectedItemCount 4, pageIndex 3 and 5 columns, the position is 12 and
            // the page loaded is 12 / 5 = 2.
            int position = selectedItemCount * pageIndex;
            await LoadPageAsync(position / drawerState.columns, true);
            // Paging is reset when the selected items fit within a single row of columns.
            if (items.Length <= drawerState.columns)
                ResetPages();
        }
    }
}
