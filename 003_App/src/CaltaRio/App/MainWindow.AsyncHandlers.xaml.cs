/*
 * Async event handlers and helpers for the main window. Each async void handler hands its work to
 * an awaited Task method on the same window, so anything set before the first await is done while
 * the event is still being raised. The handlers share window fields such as pendingDeviceIds,
 * filterTimer and the isSnapping, isRefreshing and isDragInProgress flags with the rest of the
 * class.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using App.Cameras;
using App.Charting;
using App.Recovery;
using Localization;
using Playback;

namespace CaltaRio.App
{
    public partial class MainWindow
    {
        private async Task AwaitMouseReleaseAsync()
        {
            // When the left button is already up, this returns without scrolling.
            if (Mouse.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }

            await ScrollTimelineAsync();
        }

        private async void OnTileDrop(object sender, DragEventArgs e)
        {
            CameraTile tile = TileAt(e.GetPosition(overlayBorder));
            // Effects and Handled are set before the await because the handler returns to the
            // drag-drop caller at its first await. The popup closes even when no tile is under the
            // drop point.
            e.Effects = (tile != null) ? MainWindow.GetDropEffect(e.Data) : DragDropEffects.None;
            e.Handled = true;
            contextMenuPopup.IsOpen = false;
            if (tile != null)
            {
                await HandleDropAsync(e.Data, tile);
            }
        }

        private async void OnChangePasswordClick(object sender, RoutedEventArgs e)
        {
            ChangePasswordDialog dialog = new ChangePasswordDialog
            {
                Owner = this
            };
            await DialogHost.ShowOwnedDialogAsync(dialog, this);
        }

        private async Task LoadDevicesAsync2()
        {
            // If any tile is a playback device, an overlay is shown instead and no sources are
            // applied.
            if (drawerState.Tiles.Any(IsPlaybackDevice))
            {
                await ShowOverlayAsync(null, StringTable.ajr(), 0.0);
                return;
            }

            // The Begin scope is disposed when ApplySourcesAsync completes or throws.
            using (ButtonActivity.Begin(exportStartButton, true))
            {
                await ApplySourcesAsync(null, true, true);
            }
        }

        /// <summary>The playback play/resume button: a refused load shows in the status line.</summary>
        private async void OnExportClickedAsync(object sender, RoutedEventArgs e)
        {
            try
            {
                await LoadDevicesAsync2();
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                ShowError(ex);
            }
        }

        private async Task FlashStatusAsync()
        {
            isSnapping = false;
            // Three toggles, 300 ms and then 700 ms apart, leave the fill the opposite of how it
            // started.
            ToggleIndicatorFill();
            await Task.Delay(300);
            ToggleIndicatorFill();
            await Task.Delay(700);
            ToggleIndicatorFill();
        }

        private async Task ResetStateAsync()
        {
            // The flag is cleared even when a drag in progress stops initialization.
            isRefreshing = false;
            if (isDragInProgress)
            {
                return;
            }

            await InitializeAsync();
        }

        private async void OnConnectAllClick(object sender, RoutedEventArgs e)
        {
            await InitializeDevicesAsync();
        }

        private async void OnRefreshTilesClick(object sender, RoutedEventArgs e)
        {
            // When TryCancel reports true for actionButton, the click is used up and no refresh
            // starts.
            if (ButtonCancel.TryCancel(actionButton))
            {
                return;
            }

            await RefreshTilesAsync(null);
        }

        private async void OnSearchBoxKeyDown(object sender, KeyEventArgs e)
        {
            // Escape in an empty box falls through unhandled, because no other branch matches it.
            if (e.Key == Key.Escape && searchBox.Text.Length > 0)
            {
                searchBox.Clear();
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                // Stopping the timer keeps a pending filter pass from running again after this
                // immediate one.
                filterTimer.Stop();
                ApplyTreeFilter();
                DeviceTreeItem deviceTreeItem = FindFirstPlayableItem();
                if (deviceTreeItem != null)
                {
                    SelectAndScrollToItem(deviceTreeItem);
                    await ConnectDeviceAsync(deviceTreeItem);
                }
            }
            else if (e.Key == Key.Down)
            {
                e.Handled = true;
                cameraTreeView.Focus();
            }
        }

        private async void OnReloadDevicesClick(object sender, RoutedEventArgs e)
        {
            await ReloadDevicesAsync();
        }

        private async Task ConnectPendingDeviceAsync(DeviceTreeItem item)
        {
            // Add returning false means this camera id is already being connected, so a second
            // call returns at once without reaching the finally.
            if (!pendingDeviceIds.Add(item.Camera.Id))
            {
                return;
            }

            try
            {
                try
                {
                    await ConnectDeviceAsync(item, false);
                }
                catch (Exception ex)
                {
                    // Connection failures are recorded and not rethrown.
                    App.Audit.Record(StringTable.BCF(), StringTable.BCf(), item.Camera.Id, global::d.ErrorFormatter.SafeMessage(ex), null, null);
                }
            }
            finally
            {
                // Removing the id lets later calls retry this camera, whether the connect
                // succeeded or failed.
                pendingDeviceIds.Remove(item.Camera.Id);
            }
        }
    }
}
