/*
 * Runs a scripted two-phase measurement against one camera chosen by host name: live view first,
 * then playback of a recent time range. Each phase's timing and CPU results go into a summary
 * dictionary along with the decode setting and transport. The two phases share one stopwatch,
 * which is restarted before playback. Any exception only adds its message to the summary, and the
 * finally block always writes the summary to outputPath as indented JSON and then closes the
 * window.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using App.Cameras;
using Localization;

namespace CaltaRio.App;

public partial class MainWindow
{
    private async void btnRunScenarios_Click(object sender, RoutedEventArgs e)
        => await StepPageAsync(1);

    internal async Task LaunchAsync(string cameraName, string outputPath)
    {
        var summary = new Dictionary<string, object?>
        {
            [StringTable.ResourceText5753()] = UserSettings.Current.Decode.ToString()
        };
        try
        {
            WindowState = WindowState.Normal;
            Width = 1500;
            Height = 900;

            // Host matching ignores case; when no node matches, the throw lands in the catch
            // below, so the run still produces a file.
            var target = managedNodes.FirstOrDefault(i =>
                string.Equals(i.Camera.Host, cameraName, StringComparison.OrdinalIgnoreCase));
            if (target is null)
                throw new InvalidOperationException($"{StringTable.ResourceText5754()}{cameraName}{StringTable.ResourceText5755()}");

            summary[StringTable.aKr()] = target.Camera.Transport.ToString();

            SelectTab(StringTable.Pb());
            await Task.Delay(800);
            zoomComboBox.SelectedIndex = GetLayoutIndex(4);
            await Task.Delay(800);
            // The stopwatch starts only after libVlcTask completes, so library startup is not
            // counted in the live-view times.
            await libVlcTask;
            var sw = Stopwatch.StartNew();
            await ExpandDeviceAsync(target, 0);

            summary[StringTable.Pb()] = await MeasureTilesAsync(
                layoutAnimator.Tiles.Take(4).Where(t => t.Config != null).ToArray(),
                sw, target.Camera.Transport.ToString());

            await ScanNetworkAsync();
            await Task.Delay(2000);
            SelectTab(StringTable.ro());
            await Task.Delay(800);

            // Example: at 14:30 the range is 11:30–13:30; at 01:30 it would be 22:30–00:30, so
            // start is clamped to midnight, giving 00:00–00:30.
            var end = DateTime.Now.AddHours(-1);
            var start = end.AddHours(-2);
            if (start.Date != end.Date) start = end.Date; // avoid spanning a day boundary
            dateCalendar.SelectedDate = end.Date;
            startTimeTextBox.Text = start.ToString(StringTable.Nx());
            endTimeTextBox.Text = end.ToString(StringTable.Nx());
            await Task.Delay(300);
            zoomComboBox.SelectedIndex = GetLayoutIndex(4);
            await Task.Delay(500);

            // Multi-channel devices whose channels are not yet child nodes are connected first so
            // that the channels exist to be picked below.
            if (HasMultipleChannels(target) && !target.Children.Any(c => c.IsChannel))
            {
                await ConnectDeviceAsync(target, true);
            }
            // Up to four channels are used, or the device itself as one source when it has no
            // channel children.
            IEnumerable<DeviceTreeItem> candidates = target.Children.Any(c => c.IsChannel)
                ? target.Children.Where(c => c.IsChannel)
                : new SingleItemList<DeviceTreeItem>(target);
            var sources = candidates.Take(4).ToArray();
            sw.Restart();
            // ApplySourcesAsync is awaited only after measuring, so the playback timings run
            // alongside it from the restarted stopwatch.
            var bulk = ApplySourcesAsync(sources, false, true);

            summary[StringTable.ro()] = await MeasureTilesAsync(
                drawerState.Tiles.Take(sources.Length).ToArray(),
                sw, target.Camera.Transport.ToString());

            await bulk;
            await ScanNetworkAsync();
        }
        catch (Exception ex)
        {
            summary[StringTable.afa()] = ex.Message;
        }
        finally
        {
            File.WriteAllText(outputPath, JsonSerializer.Serialize(summary,
                new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
            Close();
        }
    }
}
