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

/// <summary>
/// Values kept by name between runs, each as a JSON file of that name in the data root.
/// </summary>
internal static class BindingHelper
{
    /// <summary>The stored value, or default when none is stored or it cannot be read.</summary>
    public static T? Load<T>(string name) => App.Cameras.JsonFileStore.Load<T>(System.IO.Path.Combine(CaltaRio.App.App.DataRoot, name));

    public static void Save<T>(string name, T value) => App.Cameras.JsonFileStore.Save(System.IO.Path.Combine(CaltaRio.App.App.DataRoot, name), value);
}
