namespace D;

public static class B
{
    /// <summary>Found devices once each (by address and port), in address order.</summary>
    public static IReadOnlyList<SlotListItem> A(IEnumerable<SlotListItem> items)
        => items.DistinctBy(item => (item.Address, item.Port)).OrderBy(item => item.Address, StringComparer.Ordinal).ThenBy(item => item.Port).ToArray();
}
