using CaltaRio.Core;
using CamDiscovery;
using DeviceDiscovery;

namespace App.Recovery;

/// <summary>The machine's grade, description and inference card, from 001's hardware report.</summary>
internal static class TextFormatter
{
    public static MachineLevel ClassifyMachine(HardwareSnapshot hardware) => HardwareReport.GetMachineLevel(hardware);

    public static MachineLevel ToMachineLevel(HardwareSnapshot hardware) => HardwareReport.GetMachineLevel(hardware);

    public static string Describe(HardwareSnapshot hardware) => HardwareReport.DescribeHardware(hardware);

    /// <summary>The preferred card when it is fit for inference; null leaves inference on the CPU.</summary>
    public static GpuInfo? SelectInferenceCard(HardwareSnapshot hardware)
    {
        GpuInfo? card = HardwareReport.SelectPrimaryCard(hardware);
        return card != null && HardwareReport.IsUsableAdapter(card.Vendor, card.DedicatedBytes) ? card : null;
    }
}
