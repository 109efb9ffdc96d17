using System.Collections.Generic;
using System.Linq;
using DeviceDiscovery;

namespace Core;

/// <summary>The decoder selection vocabulary and the graphics cards a hardware choice may use.</summary>
public static class HardwareOptions
{
    public const string Auto = "auto";
    public const string Cpu = "cpu";
    public const string CardPrefix = "card:";
    public const string Hardware = "hw";

    /// <summary>The usable cards (a real adapter, not the Microsoft software renderer), discrete
    /// cards first, then NVIDIA cards, then by dedicated memory.</summary>
    public static IReadOnlyList<GpuInfo> OrderedCards(global::CamDiscovery.HardwareSnapshot snapshot)
    {
        // Entries with a negative Adapter or Vendor 0x1414 are dropped. OrderByDescending puts
        // true first and is stable, so a discrete Vendor 0x10DE card with 4 GB comes before a
        // discrete card with 8 GB.
        return snapshot.Cards
            .Where(gpu => gpu.Adapter >= 0 && gpu.Vendor != 0x1414)
            .OrderByDescending(gpu => gpu.Discrete)
            .ThenByDescending(gpu => gpu.Vendor == 0x10DE)
            .ThenByDescending(gpu => gpu.DedicatedBytes)
            .ToList();
    }

    /// <summary>Resolves a persisted decoder choice against the cards present.</summary>
    public static string ResolveChoice(string choice, global::CamDiscovery.HardwareSnapshot snapshot)
    {
        if (!(choice == Resources.Messages.Gb()) && OrderedCards(snapshot).Count != 0)
        {
            return Resources.Messages.GC();
        }

        return Resources.Messages.Gb();
    }

    /// <summary>The decoder label for a decoder token.</summary>
    public static string ResolveDecoder(string? decoder)
    {
        // Null and empty tokens map to the same label.
        if (string.IsNullOrEmpty(decoder))
        {
            return Resources.Messages.aW();
        }

        if (decoder == Resources.Messages.Gb())
        {
            return Resources.Messages.GD();
        }

        if (decoder == Resources.Messages.Gc())
        {
            return Resources.Messages.Gd();
        }

        // Any other token is returned unchanged as its own label.
        return decoder;
    }
}
