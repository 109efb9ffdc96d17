/*
 * Merges discovery results that refer to the same physical device into one record each. Devices
 * lacking both IP and MAC are dropped. The rest are clustered with DeviceSameness, each cluster is
 * collapsed by MergeGroup and normalized by BrandCatalog, then devices sharing a final IP are
 * flagged IpConflict. Output is sorted by numeric IPv4 value, then by name in natural order.
 */
namespace CaltaRio.Core;

public static class DiscoveryResultMerger
{
    public static IReadOnlyList<DiscoveredDevice> Merge(IEnumerable<DiscoveredDevice> devices)
    {
        var groups = new List<List<DiscoveredDevice>>();
        foreach (var device in devices.Where(d => !string.IsNullOrWhiteSpace(d.IpAddress) || !string.IsNullOrWhiteSpace(d.MacAddress)))
        {
            // A device may match several existing groups; it then joins the first and the others
            // fold into it, so a device that matches two separate clusters joins them into one.
            var matches = groups.Where(g => g.Any(existing => SameDevice(existing, device))).ToArray();
            if (matches.Length == 0)
                groups.Add([device]);
            else
            {
                matches[0].Add(device);
                foreach (var extra in matches.Skip(1))
                {
                    matches[0].AddRange(extra);
                    groups.Remove(extra);
                }
            }
        }

        var merged = groups.Select(MergeGroup).Select(BrandCatalog.NormalizeDiscovery).ToArray();
        // Empty IPs are excluded, so devices without an address never count as conflicting with
        // each other.
        var shared = merged.Where(d => d.IpAddress.Length > 0).GroupBy(d => d.IpAddress, StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() > 1).Select(g => g.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return merged.Select(d => shared.Contains(d.IpAddress) ? d with { IpConflict = true } : d)
            .OrderBy(d => ParseIp(d.IpAddress)).ThenBy(d => d.Name, NaturalOrder.Instance).ToArray();
    }

    static bool SameDevice(DiscoveredDevice left, DiscoveredDevice right)
    {
        return DeviceSameness.Same(Clues(left), Clues(right), false);
    }
    static DeviceSameness.Clues Clues(DiscoveredDevice d) =>
        new(d.IpAddress, d.MacAddress, d.Serial, d.Version, d.Model, d.EndpointId, "", "", d.Manufacturer);

    static DiscoveredDevice MergeGroup(IEnumerable<DiscoveredDevice> values)
    {
        var rows = values.ToArray();
        // Vendor SDK rows are tried first, the stable sort keeps input order otherwise, and the
        // first non-blank value wins, with "" when none exists.
        string Pick(Func<DiscoveredDevice, string> selector) => rows.OrderByDescending(r => r.Source == DiscoverySource.VendorSdk)
            .Select(selector).FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? "";
        int PickInt(Func<DiscoveredDevice, int> selector) => rows.OrderByDescending(r => r.Source == DiscoverySource.VendorSdk)
            .Select(selector).FirstOrDefault(v => v > 0);

        // The base record is a vendor SDK row if there is one, else the row with the highest
        // Score; the listed fields are then overwritten from the best row per field.
        var device = rows.OrderByDescending(r => r.Source == DiscoverySource.VendorSdk)
            .ThenByDescending(Score).First() with
        {
            IsSelected = rows.Any(r => r.IsSelected),
            Onvif = rows.Any(r => r.Onvif || r.Source == DiscoverySource.Onvif),
            IpAddress = Pick(r => r.IpAddress),
            Manufacturer = Pick(r => r.Manufacturer),
            BrandId = Pick(r => r.BrandId),
            Model = Pick(r => r.Model),
            Version = Pick(r => r.Version)
        };
        // Names that merely echo an IP, serial, maker or model of any row in the group are
        // skipped, so a later row's real name can win.
        device.Name = rows.OrderByDescending(r => r.Source == DiscoverySource.VendorSdk)
            .Select(r => r.Name).FirstOrDefault(name => RealName(name, rows)) ?? "";
        device.Serial = Pick(r => r.Serial);
        device.Kind = Pick(r => r.Kind);
        // Falls back to port 80 when no row has a positive HTTP port, whereas SdkPort stays 0.
        device.HttpPort = PickInt(r => r.HttpPort) is > 0 and var point ? point : 80;
        device.SdkPort = PickInt(r => r.SdkPort);
        device.MacAddress = Pick(r => r.MacAddress);
        device.Address = Pick(r => r.Address);
        device.SubnetMask = Pick(r => r.SubnetMask);
        device.Gateway = Pick(r => r.Gateway);
        device.LocalAddress = Pick(r => r.LocalAddress);
        return device;
    }

    static bool RealName(string name, IReadOnlyList<DiscoveredDevice> rows)
    {
        // Keeps only letters and digits in upper case, so "ds-2cd 2042" and "DS2CD2042" compare
        // equal; a name whose key is empty is never treated as real.
        static string Key(string value) => new string(value.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        var trimmed = name.Trim();
        if (trimmed.Length == 0) return false;
        var value = Key(trimmed);
        if (value.Length == 0) return false;
        foreach (var d in rows)
        {
            var model = Key(d.Model);
            var maker = Key(d.Manufacturer);
            if (value == Key(d.IpAddress) || value == maker ||
                (d.Serial.Length > 0 && value == Key(d.Serial)) ||
                (model.Length > 0 && (value == model || value == maker + model || value == "HIKVISION" + model)))
                return false;
        }
        return value is not ("HIKVISION" or "DAHUA" or "EZVIZ" or "LECHANGE" or "IPCAMERA" or "IMOU"
            or "UNIVIEW" or "IPC" or "NVR" or "DVR");
    }

    static int Score(DiscoveredDevice device) =>
        new[] { device.Manufacturer, device.Model, device.Version, device.Name, device.Kind, device.MacAddress }
            .Count(v => !string.IsNullOrWhiteSpace(v) && v != "Chưa xác định") + (device.SdkPort > 0 ? 1 : 0);

    static uint ParseIp(string value)
    {
        var parts = value.Split('.');
        // Anything that is not four dotted byte values, such as a blank IP, maps to uint.MaxValue
        // so it sorts after every valid address.
        if (parts.Length != 4 || !parts.All(p => byte.TryParse(p, out _))) return uint.MaxValue;
        return parts.Aggregate(0u, (result, part) => (result << 8) | byte.Parse(part));
    }
}
