using System;
using System.Linq;
using System.Windows.Controls;
using App.Cameras;
using Localization;

namespace App.Charting;

/// <summary>
/// The AI page: one tab searches recorded footage (<see cref="Scan"/>), the next browses the
/// stored detections; <see cref="iqo"/> holds those tabs' headers in that order. The attendance
/// view, built on the same module, owner and cameras as the footage search, is the last tab.
/// </summary>
internal sealed class DiagnosticsPanel : DockPanel
{
    public static readonly string[] iqo = { StringTable.oM(), StringTable.StringAt1652() };

    private readonly TabControl tabs = new TabControl();
    private readonly DetectionPanel detections;

    /// <summary>Raised when one of the page's tabs is asked for, so the host brings the page forward.</summary>
    public static event Action? Showing;

    public DiagnosticsPanel(RetentionMonitor module, IMainView host)
    {
        Scan = new FootageSearchPanel(module, host.Window, host.GetDevices, (camera, channel) => camera.Name);
        detections = new DetectionPanel(module, host.Window);
        tabs.Items.Add(new TabItem { Header = iqo[0], Content = Scan });
        tabs.Items.Add(new TabItem { Header = iqo[1], Content = detections });
        tabs.Items.Add(new TabItem { Header = StringTable.StringAt932(), Content = new AttendanceView(host.Window, module, host.GetDevices, (camera, channel) => camera.Name) });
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
}
