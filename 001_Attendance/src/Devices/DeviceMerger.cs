using CaltaRio.Core;

namespace Devices;

/// <summary>Folds discovery replies that describe one device into one entry.</summary>
public static class DeviceMerger
{
    /// <summary>
    /// Replies are judged the same by DeviceSameness. The first reply of a device is kept, and
    /// each of its blank fields takes the first non-blank value of a later reply.
    /// </summary>
    public static IReadOnlyList<DeviceInfo> MergeDuplicates(IEnumerable<DeviceInfo> devices)
    {
        var groups = new List<List<DeviceInfo>>();
        foreach (var device in devices)
        {
            if (groups.FirstOrDefault(group => group.Any(other => DeviceSameness.Same(Clues(other), Clues(device)))) is { } group)
                group.Add(device);
            else
                groups.Add([device]);
        }
        return groups.Select(group =>
        {
            string Pick(Func<DeviceInfo, string> field) => group.Select(field).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? "";
            return group[0] with
            {
                Port = group.Select(d => d.Port).FirstOrDefault(port => port > 0),
                Manufacturer = Pick(d => d.Manufacturer),
                Model = Pick(d => d.Model),
                Serial = Pick(d => d.Serial),
                Mac = Pick(d => d.Mac),
                Firmware = Pick(d => d.Firmware),
                Name = Pick(d => d.Name),
            };
        }).ToArray();
    }

    private static DeviceSameness.Clues Clues(DeviceInfo device) =>
        new(device.Address, device.Mac, device.Serial, device.Firmware, device.Model, "", "", device.Protocol, device.Manufacturer);
}
