using Devices;

namespace D;

public static class FoundDevices
{
    /// <summary>Found devices once each: Devices.DeviceMerger.MergeDuplicates (001).</summary>
    public static IReadOnlyList<SlotListItem> MergeDuplicates(IEnumerable<SlotListItem> items)
        => DeviceMerger.MergeDuplicates(items.Select(item => item.Info)).Select(SlotListItem.From).ToArray();

    /// <summary>The addresses more than one found device answers on (an address conflict), without case; blank addresses never count.</summary>
    public static IReadOnlySet<string> ConflictingAddresses(IEnumerable<SlotListItem> items)
        => items.Where(item => item.Address.Length > 0).GroupBy(item => item.Address, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() > 1).Select(group => group.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
}
