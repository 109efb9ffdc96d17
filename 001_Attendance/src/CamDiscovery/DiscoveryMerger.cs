/*
 * Turns the raw records of one discovery run into one entry per physical device. Records with
 * neither an IP nor a MAC are dropped. The rest are grouped into clusters through DeviceIdentity
 * matching, and a record that matches several clusters joins them into one. Each cluster is
 * collapsed onto its most complete record, favouring vendor-SDK records, and each field is taken
 * from the first non-blank value in that order. Devices that still share an IP are then flagged as
 * conflicting, and the list is sorted by numeric IPv4 address and then by name in natural order.
 */
using CaltaRio.Core;
using Core;
using DeviceDiscovery;

namespace CamDiscovery;

/// <summary>
/// Collapses the raw records of one discovery run, one per responder per device, into one
/// <see cref="DiscoveredDevice"/> per physical device, for the discovery grid.
/// </summary>
public static class DiscoveryMerger
{
    public static IReadOnlyList<DiscoveredDevice> MergeDuplicates(IEnumerable<DiscoveredDevice> infos)
    {
        // Whitespace-only values count as missing, so a record must carry a real IP or MAC to take
        // part.
        DiscoveredDevice[] records = infos.Where(info => !string.IsNullOrWhiteSpace(info.IpAddress) || !string.IsNullOrWhiteSpace(info.MacAddress)).ToArray();

        List<List<DiscoveredDevice>> clusters = [];

        foreach (DiscoveredDevice info in records)
        {
            // A record joins a cluster if it matches any one member, so identity chains through
            // the cluster rather than requiring a match with every record.
            List<DiscoveredDevice>[] matches = [.. clusters.Where(cluster => cluster.Any(other => SameDevice(other, info)))];

            if (matches.Length == 0)
            {
                clusters.Add([info]);
            }
            else
            {
                // A record that matches several clusters bridges them. For example, if it shares
                // an IP with cluster 1 and a MAC with cluster 2, cluster 2 is folded into cluster
                // 1 and removed, so the device is listed once.
                matches[0].Add(info);

                foreach (List<DiscoveredDevice> other in matches.Skip(1))
                {
                    matches[0].AddRange(other);
                    clusters.Remove(other);
                }
            }
        }

        DiscoveredDevice[] devices = [.. clusters.Select(Collapse).Select(BrandResolver.Normalize)];

        // Blank IPs are left out so that devices with no address are never flagged against each
        // other; the comparison ignores case.
        HashSet<string> conflicting = devices.Where(device => device.IpAddress.Length > 0)
            .GroupBy(device => device.IpAddress, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() > 1)
            .Select(group => group.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        return [.. devices
            .Select(device => conflicting.Contains(device.IpAddress) ? device with { IpConflict = true } : device)
            .OrderBy(device => IpSortKey(device.IpAddress))
            .ThenBy(device => device.Name, NaturalStringComparer.Instance)];
    }

    /// <summary>Whether two raw records are the same physical device.</summary>
    private static bool SameDevice(DiscoveredDevice info, DiscoveredDevice other)
    {
        return DeviceIdentity.Matches(ToIdentity(info), ToIdentity(other), false);
    }

    private static DeviceIdentity.Key ToIdentity(DiscoveredDevice info)
    {
        return new DeviceIdentity.Key(info.IpAddress, info.MacAddress, info.Serial, info.Version, info.Model, info.EndpointId, string.Empty, string.Empty, info.Manufacturer);
    }

    private static DiscoveredDevice Collapse(IEnumerable<DiscoveredDevice> infos)
    {
        List<DiscoveredDevice> list = [.. infos];

        // OrderByDescending on the bool puts vendor-SDK records first and keeps the input order
        // otherwise. The first non-blank value wins, and the result is an empty string when every
        // record is blank.
        static string Best(IEnumerable<DiscoveredDevice> items, Func<DiscoveredDevice, string> pick) =>
            items.OrderByDescending(info => info.Source == DiscoverySource.VendorSdk).Select(pick).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;

        // The result is 0 when no record has a positive value.
        static int BestInt(IEnumerable<DiscoveredDevice> items, Func<DiscoveredDevice, int> pick) =>
            items.OrderByDescending(info => info.Source == DiscoverySource.VendorSdk).Select(pick).FirstOrDefault(value => value > 0);

        // The base is the vendor-SDK record with the highest Score. The empty with expression
        // copies it, so the assignments below change the copy and not the input records.
        DiscoveredDevice preferred = list.OrderByDescending(info => info.Source == DiscoverySource.VendorSdk).ThenByDescending(Score).First() with { };

        preferred.IsSelected = list.Any(info => info.IsSelected);
        // This is true if any record reported ONVIF or came from the ONVIF source.
        preferred.Onvif = list.Any(info => info.Onvif || info.Source == DiscoverySource.Onvif);
        preferred.IpAddress = Best(list, info => info.IpAddress);
        preferred.Manufacturer = Best(list, info => info.Manufacturer);
        preferred.BrandId = Best(list, info => info.BrandId);
        preferred.Model = Best(list, info => info.Model);
        preferred.Version = Best(list, info => info.Version);
        // The vendor SDK's own name comes first; a name that only repeats another field does not count.
        preferred.Name = list.OrderByDescending(info => info.Source == DiscoverySource.VendorSdk).Select(info => info.Name).FirstOrDefault(name => IsUsefulName(name, list)) ?? string.Empty;
        preferred.Serial = Best(list, info => info.Serial);
        preferred.Kind = Best(list, info => info.Kind);

        int httpPort = BestInt(list, info => info.HttpPort);

        // Port 80 is used when no record has a positive HTTP port. The SDK port gets no default
        // and stays 0.
        preferred.HttpPort = httpPort > 0 ? httpPort : 80;
        preferred.SdkPort = BestInt(list, info => info.SdkPort);
        preferred.MacAddress = Best(list, info => info.MacAddress);
        preferred.Address = Best(list, info => info.Address);
        preferred.SubnetMask = Best(list, info => info.SubnetMask);
        preferred.Gateway = Best(list, info => info.Gateway);
        preferred.LocalAddress = Best(list, info => info.LocalAddress);

        return preferred;
    }

    /// <summary>
    /// Whether <paramref name="candidate"/> is a name of its own: not the IP, make, serial or model
    /// of one of <paramref name="infos"/>, and not a generic word.
    /// </summary>
    private static bool IsUsefulName(string candidate, IReadOnlyList<DiscoveredDevice> infos)
    {
        string value = candidate.Trim();

        if (value.Length == 0)
        {
            return false;
        }

        string normalized = Normalized(value);

        if (normalized.Length == 0)
        {
            return false;
        }

        foreach (DiscoveredDevice info in infos)
        {
            string model = Normalized(info.Model);
            string make = Normalized(info.Manufacturer);

            // A name is rejected if it repeats a field of any record in the cluster. For example,
            // with make "Foo" and model "X-1", the name "Foo X1" normalizes to "FOOX1", equals
            // make plus model, and is rejected.
            if (normalized == Normalized(info.IpAddress)
                || normalized == make
                || (info.Serial.Length > 0 && normalized == Normalized(info.Serial))
                || (model.Length > 0
                    && (normalized == model
                        || normalized == make + model
                        || normalized == Resources.Messages.BrandPrefix() + model)))
            {
                return false;
            }
        }

        string[] genericNames =
        [
            Resources.Messages.BrandPrefix(), Resources.Messages.GenericName1(), Resources.Messages.GenericName2(),
            Resources.Messages.GenericName3(), Resources.Messages.GenericName4(), Resources.Messages.GenericName5(),
            Resources.Messages.GenericName6(), Resources.Messages.GenericName7(), Resources.Messages.GenericName8(),
            Resources.Messages.GenericName9()
        ];

        return !genericNames.Contains(normalized);
    }

    /// <summary>How complete an entry is; the most complete one is the base its mergers are read from.</summary>
    private static int Score(DiscoveredDevice info) => new[]
    {
        info.Manufacturer, info.Model, info.Version, info.Name, info.Kind, info.MacAddress
    }.Count(value => !string.IsNullOrWhiteSpace(value) && value != Resources.Messages.PlaceholderText()) + (info.SdkPort > 0 ? 1 : 0);

    /// <summary>Sortable form of a dotted IPv4 address (an address that isn't dotted-quad sorts last).</summary>
    private static uint IpSortKey(string ip)
    {
        string[] parts = ip.Split('.');

        if (parts.Length != 4 || !parts.All(part => byte.TryParse(part, out _)))
        {
            return uint.MaxValue;
        }

        return parts.Aggregate(0U, (value, part) => (value << 8) | byte.Parse(part));
    }

    /// <summary>Only the letters and digits, for comparing values.</summary>
    internal static string Normalized(string value) =>
        new string(value.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
}
