using App.Charting;
using Localization;

namespace Support;

/// <summary>
/// Remembers the LAN addresses seen for each recorder, keyed by device id.
/// </summary>
internal static class LanAddressStore
{
    public static void SaveAddresses(Guid deviceId, IReadOnlyList<string> addresses)
    {
        // An empty list returns without saving, so an earlier set of addresses for the device is
        // never wiped.
        if (addresses.Count == 0)
            return;

        var map = BindingHelper.Load<Dictionary<string, string[]>>(StringTable.LanAddressesKey())
                  ?? new Dictionary<string, string[]>();
        // The whole entry for the device is replaced each time, so only the latest addresses are
        // kept for it.
        map[deviceId.ToString(StringTable.StringAt104())] = addresses.ToArray();
        BindingHelper.Save(StringTable.LanAddressesKey(), map);
    }

    /// <summary>
    /// Addresses from every device are merged, and duplicates shared between devices collapse to
    /// one.
    /// </summary>
    public static IReadOnlyList<string> LoadAddresses() =>
        (BindingHelper.Load<Dictionary<string, string[]>>(StringTable.LanAddressesKey())
         ?? new Dictionary<string, string[]>())
        .Values
        .SelectMany(addresses => addresses)
        .Distinct()
        .ToArray();
}
