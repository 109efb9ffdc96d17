using CaltaRio.Core;
using Devices;

namespace Support;

/// <summary>
/// Turns what the recorders and the LAN scan saw into the list of orphan cameras: devices on the
/// network that no recorder has registered.
/// </summary>
internal static class ScanResult
{
    /// <summary>One device as a recorder's search or the LAN scan reported it.</summary>
    internal sealed record DeviceRow(string Address, string Maker, string Model, string Mac, string Kind, string SeenBy,
        string Serial, string Firmware, string Protocol);

    /// <summary>
    /// One record per address (case ignored) of the rows and of the found addresses, leaving out
    /// the known ones; each takes the first non-blank maker, model and MAC of its rows, every
    /// reporter in SeenBy, and in InCamMesh the name of the inventory camera at that address.
    /// </summary>
    public static IReadOnlyList<CameraRecord> FindOrphans(IReadOnlyList<DeviceRow> rows, IReadOnlyList<string> found,
        IEnumerable<string> known, IReadOnlyList<CameraConfig> inventory)
    {
        var registered = known.Where(address => !string.IsNullOrWhiteSpace(address)).Select(address => address.Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return rows.Select(row => row.Address)
            .Concat(found)
            .Where(address => !string.IsNullOrWhiteSpace(address))
            .Select(address => address.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(address => !registered.Contains(address))
            .OrderBy(DeviceXmlParser.NormalizeAddress)
            .Select(address =>
            {
                var seen = rows.Where(row => string.Equals(row.Address.Trim(), address, StringComparison.OrdinalIgnoreCase)).ToArray();
                string Pick(Func<DeviceRow, string> field) => seen.Select(field).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? "";
                var camera = inventory.FirstOrDefault(config => string.Equals(config.Host, address, StringComparison.OrdinalIgnoreCase));
                return new CameraRecord(address, Pick(row => row.Maker), Pick(row => row.Model), Pick(row => row.Mac),
                    string.Join(", ", seen.Select(row => row.SeenBy).Where(name => name.Length > 0).Distinct()), camera?.Name ?? "");
            })
            .ToArray();
    }
}
