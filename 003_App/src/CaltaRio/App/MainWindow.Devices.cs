/*
 * Handles the device and camera commands of the main window: renaming a camera, editing a camera
 * group, selecting a recorder, re-applying access rights, exporting cameras, opening the selection
 * and orphan-camera windows, and starting video. Most handlers first check a permission or
 * feature, then open an owned dialog through DialogHost and apply its result through
 * RunOperationAsync or the camera catalog. They share the cameras list, alertItems, the ticked
 * tree nodes and the isDragInProgress flag. ApplyAccessChangesAsync holds deviceLock for its whole
 * run.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using App.Cameras;
using App.Charting;
using App.Licensing;
using App.Recovery;
using CaltaRio.Core;
using Microsoft.Win32;
using Localization;
using Playback;
using Support;
namespace CaltaRio.App;

public partial class MainWindow
	{
		/// <summary>
		/// Returns without a change if the id matches no camera, the dialog is cancelled or it
		/// yields no result. Otherwise the new configuration goes to OnCameraChanged inside
		/// RunOperationAsync, tagged with the original camera id.
		/// </summary>
		private async Task RenameManagedNode(Guid cameraId)
		{
			CameraConfig? node;
			CameraConfig? replacement;
			ConnectDialog dialog;
			node = cameras.FirstOrDefault(candidate => candidate.Id == cameraId);
			if (node == null) return;
			dialog = new ConnectDialog(node, null, cameras.ToArray(), null)
			{
				Owner = this
			};
			// A null dialog result is treated like a cancel through the "?? false" fallback.
			if (!(await DialogHost.ShowOwnedDialogAsync(dialog, this) ?? false)) return;
			replacement = dialog.Result;
			if (replacement == null) return;
			await RunOperationAsync(() => { OnCameraChanged(replacement); return Task.CompletedTask; }, StringTable.ResourceText5712(), cameraId);
		}

		private async void EditCameraGroup_Click(object sender, RoutedEventArgs e)
		{
			using var scope = ButtonActivity.Begin(sender as Button, true);
			CameraGroup? group = GetTargetGroup(sender);
			if (group == null)
			{
				ShowInfoStatus(StringTable.ResourceText5713());
				return;
			}
			if (!EnsurePermission()) return;
			// Devices are reloaded before the dialog opens, so that EnumerateChannelEntries lists
			// the current channels.
			await ReloadDevicesAsync();
			SavePresetDialog dialog = new SavePresetDialog(EnumerateChannelEntries(group), group, null)
			{
				Owner = this
			};
			if (!(await DialogHost.ShowOwnedDialogAsync(dialog, this) ?? false)) return;
			CameraGroup? updated = dialog.Result;
			if (updated == null) return;
			// The edited group replaces the old one at the same position, which keeps its list
			// order. The whole list is then saved, and the new object is selected in the grid.
			int index = alertItems.IndexOf(group);
			alertItems[index] = updated;
			cameraCatalog.Save(alertItems);
			DeviceGrid.SelectedItem = updated;
			ShowInfoStatus(StringTable.ResourceText5714() + updated.Name + StringTable.fV());
		}

		private async void SetAsDefaultRecorder_Click(object sender, RoutedEventArgs e)
		{
			if (!EnsureFeature(StringTable.aud())) return;
			using var scope = ButtonActivity.Begin(sender as Button, true);
			DeviceTreeItem tag;
			CameraConfig device;
			// A context-menu click first selects the clicked tree item, so ManagedCamera refers to
			// that node. Channel items are ignored.
			if (sender is FrameworkElement menuItem && (tag = menuItem.DataContext as DeviceTreeItem) != null)
			{
				if (tag.IsChannel) return;
				DeviceList.SelectedItem = tag;
			}
			device = ManagedCamera;
			if (device == null)
			{
				ShowInfoStatus(StringTable.ResourceText5715());
				return;
			}
			await RestoreSelectionAsync(device.Id);
		}

		private async Task ApplyAccessChangesAsync()
		{
			// The lock keeps access refreshes from overlapping. The finally block releases it even
			// on the early return while a drag is in progress.
			await deviceLock.WaitAsync();
			try
			{
				if (isDragInProgress) return;
				if (!AccessGuard.IsAllowed(StringTable.Ns()))
				{
					await ReloadTilesAsync();
				}
				if (MainTabs.SelectedItem is TabItem tab && tab.Tag is string tabTag && tabTag == StringTable.aKu() && !AccessGuard.IsAllowed(StringTable.aKu()))
				{
					MainTabs.SelectedIndex = 0;
				}
				if (snapshotContent.Visibility == Visibility.Visible && !AccessGuard.IsAllowed(StringTable.ame()))
				{
					HideCameraPage(true);
					AttachCameraPage(null);
				}
				// Every tile is disconnected before InitializeAsync rebuilds the devices, so no
				// tile stays connected under the old rights.
				foreach (CameraTile tile in AllTiles)
				{
					await tile.DisconnectAsync();
				}
				await InitializeAsync();
				UpdatePtzControls();
			}
			finally
			{
				deviceLock.Release();
			}
		}

		private async void ExportCameras_Click(object sender, RoutedEventArgs e)
		{
			if (!EnsureFeature(StringTable.aud())) return;
			using var scope = ButtonActivity.Begin(sender as Button, true);
			// If no node is ticked, every camera is exported. Each camera is mapped through
			// FindMatchingDevice before export.
			IEnumerable<CameraConfig> source = TickedManagedNodes.Count <= 0
				? cameras
				: TickedManagedNodes.Select(node => node.Camera);
			CameraConfig[] exported = source.Select(camera => FindMatchingDevice(camera)).ToArray();
			if (exported.Length == 0)
			{
				ShowInfoStatus(StringTable.ResourceText5716());
				return;
			}
			SaveFileDialog saveDialog = new SaveFileDialog
			{
				Title = StringTable.ResourceText5717(),
				FileName = StringTable.ResourceText5718() + DateTime.Now.ToString(StringTable.Nt()) + StringTable.ResourceText5719(),
				Filter = StringTable.ResourceText5720()
			};
			if (!(saveDialog.ShowDialog(this) ?? false)) return;
			// A file name with this extension takes the report path: it needs a Yes confirmation,
			// defaulting to No, and asks for no password.
			if (saveDialog.FileName.EndsWith(StringTable.aM(), StringComparison.OrdinalIgnoreCase))
			{
				if (MessageDialog.Show(this, StringTable.ResourceText5721(), StringTable.ResourceText5722(), MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No, null, null, null) != MessageBoxResult.Yes) return;
				await RunOperationAsync(new ExportContext { Window = this, SaveDialog = saveDialog, Cameras = exported }.ExportReportAsync, StringTable.ResourceText5723(), null);
				return;
			}
			// Other files are exported through ExportFileAsync, which receives the password dialog
			// itself.
			PasswordDialog passwordDialog = new PasswordDialog(StringTable.ResourceText5724(), true, 8, StringTable.anR(), null)
			{
				Owner = this
			};
			if (!(await DialogHost.ShowOwnedDialogAsync(passwordDialog, this) ?? false)) return;
			await RunOperationAsync(new ExportContext { Window = this, SaveDialog = saveDialog, Cameras = exported, Password = passwordDialog }.ExportFileAsync, StringTable.ResourceText5723(), null);
		}

		private async void ConfigureManagedDeviceToGroup(object sender, RoutedEventArgs e)
		{
			if (!AccessGuard.IsAllowed(StringTable.aTX()))
			{
				ShowNeutralStatus(AccessGuard.DescribeDenial(StringTable.aTX()));
				return;
			}
			// Only active cameras are offered. Ticked nodes are passed as ids so the window can
			// preselect them.
			CameraConfig[] eligibleConfigurations = cameras.Where(IsCameraActive).ToArray();
			if (eligibleConfigurations.Length == 0)
			{
				ShowInfoStatus(StringTable.ResourceText5725());
				return;
			}
			HashSet<Guid> selectedNodeIds = TickedManagedNodes.Select(node => node.Camera.Id).ToHashSet();
			await DialogHost.ShowOwnedDialogAsync(new SelectionWindow(eligibleConfigurations, selectedNodeIds)
			{
				Owner = this
			}, this);
		}

		private async void ShowOrphanCameras_Click(object sender, RoutedEventArgs e)
		{
			if (!AccessGuard.IsAllowed(StringTable.aTX()))
			{
				ShowNeutralStatus(AccessGuard.DescribeDenial(StringTable.aTX()));
				return;
			}
			CameraConfig[] eligibleConfigurations = cameras.Where(IsCameraActive).ToArray();
			if (eligibleConfigurations.Length == 0)
			{
				ShowInfoStatus(StringTable.ResourceText5725());
				return;
			}
			HashSet<Guid> selectedNodeIds = TickedManagedNodes.Select(node => node.Camera.Id).ToHashSet();
			// Same checks as the group window, but this window also receives GetCameraSnapshot as
			// a callback.
			await DialogHost.ShowOwnedDialogAsync(new OrphanCameraWindow(eligibleConfigurations, selectedNodeIds, GetCameraSnapshot)
			{
				Owner = this
			}, this);
		}

		private async Task InitializeVideoAsync()
		{
			// The view mode and PTZ controls are updated before libVlcTask is awaited, so the UI
			// responds while the library loads.
			MarkVideoReady();
			string section = CurrentSection;
			if (section == StringTable.Pb() || section == StringTable.ro())
			{
				SwitchViewMode(CurrentSection == StringTable.ro());
			}
			UpdatePtzControls();
			try
			{
				await libVlcTask;
			}
			catch (Exception ex)
			{
				// A load failure is recorded with only the exception type name, and the wall
				// section is not shown.
				App.Audit.Record(StringTable.ResourceText5726(), StringTable.ct(), null, ex.GetType().Name, null, null);
				ShowStatusLine(StringTable.ResourceText5727(), StatusTone.Failure);
				return;
			}
			// The section is read again after the await, because the user may have switched
			// sections or started a drag in the meantime.
			if (!isDragInProgress && CurrentSection == StringTable.aUR())
			{
				ShowWallSection();
			}
		}
	}
