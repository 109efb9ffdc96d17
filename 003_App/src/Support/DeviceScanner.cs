using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using CaltaRio.Core;

namespace Support;

/// <summary>The LAN inquiry of the program: SADP over UDP on this machine's IPv4 cards, answers as found devices.</summary>
internal static class DeviceScanner
{
    /// <summary>Asks on <paramref name="cards"/> (every IPv4 card when null) for <paramref name="wait"/> (4 s when null).</summary>
    public static async Task<Tuple<IReadOnlyList<DiscoveredDevice>>> ScanAsync(CancellationToken token, IReadOnlyList<IPAddress>? cards, TimeSpan? wait)
    {
        cards ??= LocalNetworks.Ipv4().Select(network => IPAddress.Parse(network.Address)).ToArray();
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(10));
        var answers = await HikSadpUdp.InquireAsync(cards, wait ?? TimeSpan.FromSeconds(4), timeout.Token);
        IReadOnlyList<DiscoveredDevice> found = answers.Select(answer => new DiscoveredDevice
        {
            IpAddress = answer.Address,
            MacAddress = answer.Mac,
            Model = answer.Model,
            Serial = answer.Serial,
            Version = answer.Firmware,
            SubnetMask = answer.Mask,
            Gateway = answer.Gateway,
            SdkPort = answer.CommandPort,
            HttpPort = answer.HttpPort,
            ActivationState = answer.Activated ? DeviceActivationState.Active : DeviceActivationState.Inactive,
        }).ToArray();
        return Tuple.Create(found);
    }
}
