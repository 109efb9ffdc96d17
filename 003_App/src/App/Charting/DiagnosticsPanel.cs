using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using App.Cameras;
using Localization;

namespace App.Charting;

/// <summary>
/// The AI page: one tab searches recorded footage (<see cref="Scan"/>), one browses the stored
/// detections, one edits the analytics rules of the camera channels (<see cref="ClipTreePanel"/>);
/// <see cref="TabHeaders"/> holds the tabs' headers in that order. The recordings kept in the AI folder
/// (<see cref="RecordingBrowserPanel"/>), the attendance view, built on the same module, owner and
/// cameras as the footage search, and the machine's load follow.
/// </summary>
internal sealed class DiagnosticsPanel : DockPanel
{
    public static readonly string[] TabHeaders = { StringTable.oM(), StringTable.StringAt1652(), StringTable.aYP() };

    private readonly TabControl tabs = new TabControl();
    private readonly DetectionPanel detections;

    /// <summary>Raised when one of the page's tabs is asked for, so the host brings the page forward.</summary>
    public static event Action? Showing;

    public DiagnosticsPanel(RetentionMonitor module, IMainView host)
    {
        Scan = new FootageSearchPanel(module, host.Window, host.GetDevices, (camera, channel) => camera.Name);
        detections = new DetectionPanel(module, host.Window);
        tabs.Items.Add(new TabItem { Header = TabHeaders[0], Content = Scan });
        tabs.Items.Add(new TabItem { Header = TabHeaders[1], Content = detections });
        tabs.Items.Add(new TabItem { Header = TabHeaders[2], Content = new ClipTreePanel(module, host, () => module.Watch) });
        // The recordings and snapshots kept in the AI folder, listed again each time the tab shows.
        var recordings = new RecordingBrowserPanel();
        recordings.IsVisibleChanged += (_, e) =>
        {
            if ((bool)e.NewValue) recordings.RefreshAsync();
        };
        tabs.Items.Add(new TabItem { Header = StringTable.aCQ(), Content = recordings });
        tabs.Items.Add(new TabItem { Header = StringTable.StringAt932(), Content = new AttendanceView(host.Window, module, host.GetDevices, (camera, channel) => camera.Name) });
        tabs.Items.Add(new TabItem { Header = StringTable.StringAt3322(), Content = BuildLoadTab() });
        Children.Add(tabs);
    }

    public FootageSearchPanel Scan { get; }

    public void SelectTab(string header)
    {
        tabs.SelectedItem = tabs.Items.OfType<TabItem>().FirstOrDefault(tab => Equals(tab.Header, header)) ?? tabs.SelectedItem;
        Showing?.Invoke();
    }

    /// <summary>Loads the stored detections again.</summary>
    public void Refresh() => detections.Reset();

    /// <summary>
    /// The machine's CPU and GPU load beside this program's (dashed) over the monitor's history,
    /// sampled every two seconds while the tab shows; without GPU counters the GPU chart stays empty.
    /// </summary>
    private static UIElement BuildLoadTab()
    {
        var monitor = new ResourceMonitor();
        var cpu = new TrendChart { Percent = true, Height = 160 };
        var gpu = new TrendChart { Percent = true, Height = 160, Margin = new Thickness(0, 12, 0, 0) };
        string machine = Environment.MachineName;
        string program = Process.GetCurrentProcess().ProcessName;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        timer.Tick += async (_, _) =>
        {
            await Task.Run(monitor.Refresh);
            ResourceMonitor.Sample[] history = monitor.History.ToArray();
            cpu.SetSeries([
                (machine, StringTable.oc(), false, history.Select(s => (s.At, s.MachineCpu)).ToArray()),
                (program, StringTable.oc(), true, history.Select(s => (s.At, s.CamMeshCpu)).ToArray())]);
            gpu.SetSeries(monitor.GpuMeasured
                ? [(machine, StringTable.oc(), false, history.Select(s => (s.At, s.MachineGpu)).ToArray()),
                   (program, StringTable.oc(), true, history.Select(s => (s.At, s.CamMeshGpu)).ToArray())]
                : []);
        };
        var panel = new StackPanel { Margin = new Thickness(12), Children = { cpu, gpu } };
        panel.IsVisibleChanged += (_, e) =>
        {
            if ((bool)e.NewValue) timer.Start();
            else timer.Stop();
        };
        return panel;
    }
}
