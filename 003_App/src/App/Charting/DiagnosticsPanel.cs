using System.Linq;
using System.Windows.Controls;
using App.Cameras;
using Localization;

namespace App.Charting;

/// <summary>
/// The AI page: one tab searches recorded footage (<see cref="Scan"/>), one browses the stored
/// detections, one edits the analytics rules of the camera channels (<see cref="ClipTreePanel"/>);
/// <see cref="iqo"/> holds the tabs' headers in that order.
/// </summary>
internal sealed class DiagnosticsPanel : DockPanel
{
    public static readonly string[] iqo = { StringTable.oM(), StringTable.StringAt1652(), StringTable.aYP() };

    private readonly TabControl tabs = new TabControl();
    private readonly DetectionPanel detections;

    public DiagnosticsPanel(RetentionMonitor module, IMainView host)
    {
        Scan = new FootageSearchPanel(module, host.Window, host.GetDevices, (camera, channel) => camera.Name);
        detections = new DetectionPanel(module, host.Window);
        tabs.Items.Add(new TabItem { Header = iqo[0], Content = Scan });
        tabs.Items.Add(new TabItem { Header = iqo[1], Content = detections });
        tabs.Items.Add(new TabItem { Header = iqo[2], Content = new ClipTreePanel(module, host, () => module.Watch) });
        Children.Add(tabs);
    }

    public FootageSearchPanel Scan { get; }

    public void SelectTab(string header)
    {
        tabs.SelectedItem = tabs.Items.OfType<TabItem>().FirstOrDefault(tab => Equals(tab.Header, header)) ?? tabs.SelectedItem;
    }

    /// <summary>Loads the stored detections again.</summary>
    public void Refresh() => detections.Reset();
}
