using Devices;

namespace D;

public static class B
{
    /// <summary>Found devices once each: Devices.DeviceMerger.MergeDuplicates (001).</summary>
    public static IReadOnlyList<SlotListItem> A(IEnumerable<SlotListItem> items)
        => DeviceMerger.MergeDuplicates(items.Select(item => item.Info)).Select(SlotListItem.From).ToArray();
}
