namespace CamDiscovery;

using System;
using System.Linq;
using CaltaRio.Core;
using DeviceDiscovery;

/// <summary>
/// Graphics card and memory summary: picks the card to prefer, grades the machine and describes it
/// for display.
/// </summary>
public static class HardwareReport
{
    public const uint NvidiaVendorId = 0x10DEu;
    public const uint AmdVendorId = 0x1002u;
    public const uint IntelVendorId = 0x8086u;
    public const uint MicrosoftVendorId = 0x1414u;
    private const long MinDedicatedVramBytes = 1L << 30; // 1 GiB

    /// <summary>The card to prefer: real adapters only, discrete before integrated, then the one with
    /// the most dedicated memory. Null when none qualifies.</summary>
    public static GpuInfo? SelectPrimaryCard(HardwareSnapshot hw)
    {
        // Cards with a negative Adapter are dropped. Ordering a bool descending puts discrete
        // cards first, and among equals the largest dedicated memory wins.
        return hw.Cards
            .Where(c => c.Adapter >= 0)
            .OrderByDescending(c => c.Discrete)
            .ThenByDescending(c => c.DedicatedBytes)
            .FirstOrDefault();
    }

    /// <summary>Not the Microsoft software adapter and at least 1 GiB of dedicated memory.</summary>
    public static bool IsUsableAdapter(uint vendorId, long dedicatedBytes)
    {
        return vendorId != MicrosoftVendorId && dedicatedBytes >= MinDedicatedVramBytes;
    }

    public static MachineLevel GetMachineLevel(HardwareSnapshot hw)
    {
        // A machine reporting 7.6 GiB counts as 8.1 GiB and clears the 8 GiB floor. Either too
        // little memory or fewer than 4 threads makes it Light.
        long memory = hw.MemoryBytes + (512L << 20); // allow for memory reserved by the firmware
        if (memory < (8L << 30) || hw.Threads < 4) return MachineLevel.Light;
        // Strong needs a discrete card, 16 GiB and 8 threads together. Anything between the two
        // grades is Balanced.
        if (hw.HasDiscrete && memory >= (16L << 30) && hw.Threads >= 8) return MachineLevel.Strong;
        return MachineLevel.Balanced;
    }

    public static string DescribeHardware(HardwareSnapshot hw)
    {
        var cards = hw.Cards.Count == 0
            ? Resources.Messages.NoGpu()
            : string.Join(Resources.Messages.CardSeparator(), hw.Cards.Select(DescribeCard));
        // Shows raw memory rounded to whole GiB, without the allowance used for grading, so 2^30
        // bytes displays as 1.
        return $"{cards}{Resources.Messages.MemoryLabelPrefix()}{Math.Round(hw.MemoryBytes / 1073741824.0)}" +
               $"{Resources.Messages.ThreadsLabelPrefix()}{hw.Threads}{Resources.Messages.ThreadsLabelSuffix()}";
    }

    internal static string DescribeCard(GpuInfo card)
    {
        // Cards under 1 GiB show no memory figure. For example, 2147483648 bytes shows as 2.
        var memory = card.DedicatedBytes < MinDedicatedVramBytes
            ? Resources.Messages.Empty()
            : $"{Resources.Messages.VramPrefix()}{Math.Round(card.DedicatedBytes / 1073741824.0)}{Resources.Messages.GigabyteSuffix()}";
        var kind = card.Discrete ? Resources.Messages.DiscreteLabel() : Resources.Messages.IntegratedLabel();
        return $"{card.Name}{Resources.Messages.OpenParen()}{kind}{memory}{Resources.Messages.CloseParen()}";
    }
}
