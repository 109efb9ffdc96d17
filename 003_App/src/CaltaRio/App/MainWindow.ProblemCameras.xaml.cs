using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using App.Cameras;
using App.Licensing;
using App.Recovery;
using CaltaRio.Core;
using Localization;
using Playback;
using Support;

namespace CaltaRio.App;

public partial class MainWindow : Window
{
    private static async Task SetHighDefinitionAsync(CameraTile tile, bool enabled)
    {
        try
        {
            await tile.RestartAsync(enabled);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            App.Audit.Record(StringTable.ResourceText5895(), StringTable.StringAt299(), tile.Config?.Id, global::d.ErrorFormatter.SafeMessage(ex), null, null);
        }
    }

    private async Task ApplyItemBatchAsync(IReadOnlyList<CameraConfig> items)
    {
        // An empty batch returns without running the operation or showing any results.
        if (items.Count == 0)
        {
            return;
        }

        IReadOnlyList<(string, bool, string)> results = await ExecuteOperationAsync(
            items, StringTable.ResourceText5896(), DelegateCache2.Instance.ProbeCameraAsync, StringTable.ResourceText5897());
        ShowScanResults(StringTable.ResourceText5898(), results);
    }

    private async void OnEnableCameraClicked(object sender, RoutedEventArgs e)
    {
        // The button activity scope is disposed only after the awaited work finishes, including on
        // the early returns.
        using (ButtonActivity.Begin(sender as Button, true))
        {
            CameraConfig camera = GetCameraFromContext(sender);
            if (camera == null)
            {
                return;
            }

            await ApplyItemBatchAsync(new SingleItemList<CameraConfig>(camera));
        }
    }

    /// <summary>
    /// Returns null rather than throwing when the source is not a ProbeResult, the tile has no
    /// video, or the capture, read or cleanup fails with one of the listed exception types.
    /// </summary>
    private static async Task<byte[]> CaptureFrameBytesAsync(CameraTile tile, object source)
    {
        if (source is not ProbeResult probe || !tile.HasVideo)
        {
            return null;
        }

        // A new Guid in each name keeps overlapping captures from writing to or deleting each
        // other's files.
        string fileName = $"{StringTable.ResourceText5899()}{Guid.NewGuid().ToString(StringTable.StringAt104())}{StringTable.azR()}";
        try
        {
            using CancellationTokenSource cancellation = new(TimeSpan.FromSeconds(6));
            await probe.SaveStillAsync(fileName, cancellation.Token);
            string filePath = global::D.ChannelParser.CombinePath(App.DataRoot, fileName);
            try
            {
                return await File.ReadAllBytesAsync(filePath);
            }
            finally
            {
                // A failed delete is ignored so that bytes already read are still returned, and
                // the temporary file may be left in place.
                try
                {
                    File.Delete(filePath);
                }
                catch (IOException)
                {
                }
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or OperationCanceledException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private async void OnToggleOverlayClicked(object sender, RoutedEventArgs e)
    {
        using (ButtonActivity.Begin(sender as Button, false))
        {
            // The mode argument is 0 while a clip is downloading and 1 otherwise.
            await ShowOverlayAsync(null, StringTable.ajr(), isDownloadingClip ? 0 : 1);
        }
    }

    private async void OnApplyFixClicked(object sender, RoutedEventArgs e)
    {
        using (ButtonActivity.Begin(sender as Button, true))
        {
            IReadOnlyList<CameraConfig> items = GetProblemItemsOrWarn();
            if (items == null)
            {
                return;
            }

            await RunProblemFixAsync(items);
        }
    }

    private async void OnCloseCamerasClicked(object sender, RoutedEventArgs e)
    {
        using (ButtonActivity.Begin(sender as Button, true))
        {
            IReadOnlyList<CameraConfig> items = GetProblemItemsOrWarn();
            if (items == null)
            {
                return;
            }

            CameraConfig[] configs = items.ToArray();
            // Returns without confirming or closing anything when StopTileTasks returns true.
            if (StopTileTasks(configs))
            {
                return;
            }

            string message = $"{StringTable.Ji()}{configs.Length}{StringTable.ResourceText5906()}" +
                             $"{string.Join(StringTable.StringAt198(), configs.Select(DelegateCache2.Instance.BuildCameraLabelWithPrefix))}" +
                             $"{StringTable.aNA()}{BuildDeviceList(configs.Select(DelegateCache2.Instance.GetCameraGuid).ToArray())}{StringTable.ResourceText5814()}";
            if (!MessageDialog.Confirm(this, message, StringTable.atC()))
            {
                return;
            }

            // Only tiles whose Config is one of the selected configs are asked about stopping
            // their streams.
            CameraTile[] tiles = AllTiles.Where(t => configs.Contains(t.Config)).ToArray();
            if (!ConfirmStopStreams(tiles, $"{StringTable.Ji()}{configs.Length}{StringTable.StringAt284()}"))
            {
                return;
            }

            List<(string, bool, string)> results = new();
            // Configs are saved one at a time, and a failure is recorded as a result row so the
            // rest of the batch still runs.
            foreach (CameraConfig config in configs)
            {
                try
                {
                    await SaveConfigAsync(config, false);
                    results.Add((config.Name, true, StringTable.apg()));
                }
                catch (Exception ex)
                {
                    results.Add((config.Name, false, DescribeException(ex)));
                }
            }

            ShowScanResults(StringTable.atC(), results);
        }
    }

    private async void OnRefreshProblemsClicked(object sender, RoutedEventArgs e)
    {
        using (ButtonActivity.Begin(sender as Button, true))
        {
            IReadOnlyList<CameraConfig> items = GetProblemItemsOrWarn();
            if (items == null)
            {
                return;
            }

            await ApplyItemBatchAsync(items);
        }
    }

    private async Task StepPageAsync(int offset)
    {
        try
        {
            // The same offset moves the item page in the section that matches this string and the
            // preset index everywhere else; the target value is passed on without range checks
            // here.
            if (CurrentSection == StringTable.ro())
            {
                await LoadPageAsync(selectedItemCount + offset, false);
            }
            else
            {
                await ShowPageAsync(selectedPresetIndex + offset, false, false);
            }
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
    }
}
