/*
 * Restores a saved live layout at startup, reveals a camera in the tree, and imports an encrypted
 * backup that replaces the current session. TryRestoreLiveSession reads a JSON layout and waits
 * for video to be ready. It then maps the saved tiles to cameras allowed by the current
 * restrictions, sets the grid size and loads one page. ImportSessionAsync runs a chain of dialogs,
 * and any of them can cancel by returning null. It then applies the archive and closes both
 * windows. File and decryption failures come back as message text rather than as exceptions.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using App.Cameras;
using App.Charting;
using App.Licensing;
using D;
using Localization;

namespace CaltaRio.App
{
    public partial class MainWindow : Window
    {
        private async Task TryRestoreLiveSession()
        {
            // Nothing happens unless the RestoreLive setting is on and a saved session file
            // exists.
            if (!UserSettings.Current.RestoreLive || !File.Exists(LiveSessionPath)) return;

            LayoutPage? session;
            try
            {
                var json = await File.ReadAllTextAsync(LiveSessionPath);
                session = JsonSerializer.Deserialize<LayoutPage>(json);
            }
            catch (Exception rex) when (rex is IOException or JsonException)
            {
                // A read or parse failure is logged with only the exception type name, and the
                // restore is abandoned. Other exception types reach the caller's task.
                App.Audit.Write(StringTable.LocalAppStart(), StringTable.ResourceText5827(), null, rex.GetType().Name, null, null);
                return;
            }
            // A session that failed to parse or has no tiles gives nothing to restore.
            if (session == null || session.Tiles.Count == 0) return;

            var waited = 0;
            // Polls every 100 ms for up to 30000 ms, which is 300 polls. If video is still not
            // ready, or a drag has started in the meantime, the restore is dropped.
            while (!VideoReady && waited < 30000) { await Task.Delay(100); waited += 100; }
            if (!VideoReady || isDragInProgress) return;

            var restrictions = AccessCheck.GetRestrictions();
            // Each tile maps to a camera or to null. Trailing nulls are trimmed and inner nulls
            // keep their positions, so [A, null, B, null, null] becomes [A, null, B].
            var items = session.Tiles.Select(t => FindMatchingCamera(t, restrictions)).ToList();
            while (items.Count > 0 && items[items.Count - 1] == null) items.RemoveAt(items.Count - 1);
            if (items.Count == 0) return;

            // The saved layout is capped at MaxGrid.
            await SetLayoutCountAsync(Math.Min(session.Layout, UserSettings.MaxGrid));
            var pageSize = PageSize;
            // The full list is kept only when it spans more than one page; null marks a single
            // page.
            presetItems = items.Count > pageSize ? items : null;
            lastErrorMessage = StringTable.LastErrorText();
            // Clamps the saved page to the last page. For example, 10 items with a page size of 4
            // give (10-1)/4 = 2, so a saved page of 5 becomes page 2, which shows items 8 and 9.
            selectedPresetIndex = presetItems == null ? 0 : Math.Clamp(session.Page, 0, (items.Count - 1) / pageSize);
            await LoadPageAsync(items.Skip(selectedPresetIndex * pageSize).Take(pageSize).ToArray(), false);
            App.Audit.Write(StringTable.LocalAppStart(), StringTable.RestoreAction(), null, null,
                $"{session.Layout}{StringTable.LayoutTileSeparator()}{items.Count(DelegateCache2.Instance.HasPendingCamera)}", null);
        }

        /// <summary>
        /// This is async void, so exceptions thrown after the await are not observed by any caller.
        /// </summary>
        private async void ShowCameraInTree(object context)
        {
            var camera = GetCameraFromContext(context);
            if (camera == null) return;
            var item = FindTreeItem(camera.Id);
            if (item == null) return;

            // Single throws unless exactly one tab matches.
            MainTabs.SelectedItem = MainTabs.Items.OfType<TabItem>().Single(DelegateCache2.Instance.IsTabWithRootTag);
            // Yields so the tab switch is processed before the item is selected and scrolled into
            // view.
            await Dispatcher.Yield();
            SelectAndScrollToItem(item);
            ShowInfoStatus(StringTable.LocatedPrefix() + camera.Name + StringTable.LocatedSuffix());
        }

        /// <summary>The saved cameras, copied, for the settings dialog.</summary>
        private System.Collections.Generic.IReadOnlyList<CaltaRio.Core.CameraConfig> GetCameraList() => cameras.ToArray();

        /// <summary>Reads and decrypts the chosen backup file with the entered password.</summary>
        private global::Devices.BackupSnapshot ImportBackup(OpenFileDialog dialog, PasswordDialog password)
            => new BackupImporter { Dialog = dialog, Password = password }.ImportBackup();

        /// <summary>
        /// Copies the data root, and the AI data beside it, into a new time-stamped folder; returns
        /// that folder, or the failure text.
        /// </summary>
        private async Task<string?> ResolveNameAsync(Window owner)
        {
            try
            {
                // The copy runs on the thread pool. IO and access failures become text, and any
                // other failure propagates.
                return await Task.Run(() => global::Devices.BackupFiles.BackupToFolder(App.DataRoot, StoragePaths.Data, DateTime.Now));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return StringTable.StringAt1286() + DescribeException(ex);
            }
        }

        /// <summary>
        /// Returns null on cancel and on success; any other result is error text for the caller to
        /// show.
        /// </summary>
        private async Task<string?> ImportSessionAsync(Window owner)
        {
            var dialog = new OpenFileDialog
            {
                Title = StringTable.ResourceText5828(),
                Filter = StringTable.BackupFileFilter()
            };
            if (dialog.ShowDialog(owner) != true) return null;

            var passwordDialog = new PasswordDialog(StringTable.ResourceText5829(), false, 8, StringTable.PasswordPrompt(), null) { Owner = owner };
            if (await DialogHost.ShowOwnedDialogAsync(passwordDialog, owner) != true) return null;

            global::Devices.BackupSnapshot archive;
            try
            {
                // Decryption runs off the UI thread. Bad data, IO and access failures become text.
                archive = await Task.Run(() => ImportBackup(dialog, passwordDialog));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                return StringTable.ResourceText5830() + DescribeException(ex);
            }

            var confirmText = StringTable.ResourceText5831() + archive.SavedAt.ToString(StringTable.DateTimeFormat())
                + StringTable.StringAt300() + archive.Cameras.Count + StringTable.ResourceText5832();
            // No is the default, so only an explicit Yes continues.
            if (MessageDialog.Show(owner, confirmText, StringTable.ResourceText5829(), MessageBoxButton.YesNo, MessageBoxImage.Warning,
                    MessageBoxResult.No, null, null, null) != MessageBoxResult.Yes)
                return null;

            // The prompt appears only when some tile is recording, and it lists the tiles that are
            // actively recording. Refusing cancels the import.
            if (AllTiles.Any(DelegateCache2.Instance.IsStreamRecording)
                && !ConfirmStopStreams(AllTiles.Where(DelegateCache2.Instance.IsStreamActivelyRecording).ToArray(), StringTable.ResourceText5829()))
                return null;

            var settings = UserSettings.Current;
            var mismatch = CheckMachineMismatch(archive, settings);
            // This is true only when there is a mismatch and the user does not answer Yes; the
            // current settings are then passed on to be kept.
            bool keepCurrentHardware = mismatch != null
                && MessageDialog.Show(owner, mismatch, StringTable.ResourceText5833(), MessageBoxButton.YesNo, MessageBoxImage.Warning,
                    MessageBoxResult.No, null, null, null) != MessageBoxResult.Yes;

            string dataRoot;
            try
            {
                dataRoot = await Task.Run(() => DelegateCache2.Instance.BuildDataRootPath());
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return StringTable.ResourceText5834() + DescribeException(ex);
            }

            try
            {
                // Applying happens on the UI thread after all prompts, so a cancel never leaves a
                // half-applied session.
                ApplySessionArchive(archive, null, true, keepCurrentHardware ? settings : null);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                return StringTable.ResourceText5835() + DescribeException(ex);
            }

            App.Audit.Write(StringTable.ResourceText5836(), StringTable.RestoreAction(), null, null, archive.Cameras.Count.ToString(), null);
            isResizing = true;
            MessageDialog.Show(owner,
                StringTable.ResourceText5837() + Path.Combine(StringTable.ResourceText5838(), Path.GetFileName(dataRoot)) + StringTable.ResourceText5839(),
                StringTable.ResourceText5829(), MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, null, null, null);
            // Closes the owning dialog first. The main window's Close is queued, so it runs after
            // this handler returns.
            owner.Close();
            Dispatcher.BeginInvoke(new Action(Close));
            // Success was already reported in the dialog above, so null tells the caller there is
            // nothing more to show.
            return null;
        }
    }
}
