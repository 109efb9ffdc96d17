// Stand-in for IP cameras on the LAN that answer the UDP discovery probe on port 37020, the one
// DeviceDiscovery.DeviceScanner sends: a JSON probe {"Command":"DISCORER","Rqst":"READ","UUID":...} ended by a NUL.
// Each probe gets one XML <Report> per device it plays, broadcast to port 37020, where the scanner listens.
// It broadcasts, so run it only inside a network namespace of its own (unshare --net).
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;

namespace Stubs.LanDevice;

public sealed class DiscoveryResponder : IDisposable
{
    public const int Port = 37020;

    /// <summary>One device; a null port is left out of its report.</summary>
    public sealed record Device(string Mac, string Address, string Mask, string Gateway, bool Dhcp, string Model,
        string Serial, string Firmware, bool Activated, int? CommandPort = null, int? HttpPort = null);

    private readonly Socket _socket = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
    private readonly IReadOnlyList<Device> _devices;
    private readonly CancellationTokenSource _stop = new();
    private int _probes;

    public DiscoveryResponder(params Device[] devices)
    {
        _devices = devices;
        _socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        _socket.EnableBroadcast = true;
        _socket.Bind(new IPEndPoint(IPAddress.Any, Port));
        _ = AnswerLoop();
    }

    /// <summary>Probes answered so far.</summary>
    public int Probes => Volatile.Read(ref _probes);

    private async Task AnswerLoop()
    {
        var buffer = new byte[65536];
        var broadcast = new IPEndPoint(IPAddress.Broadcast, Port);
        while (!_stop.IsCancellationRequested)
        {
            int length;
            try { length = (await _socket.ReceiveFromAsync(buffer, SocketFlags.None, new IPEndPoint(IPAddress.Any, 0), _stop.Token)).ReceivedBytes; }
            catch (Exception) { return; }
            // Reports (its own included) and anything else that is not the probe are ignored.
            try
            {
                using var probe = JsonDocument.Parse(Encoding.UTF8.GetString(buffer, 0, length).TrimEnd('\0'));
                if (probe.RootElement.GetProperty("Command").GetString() != "DISCORER" || probe.RootElement.GetProperty("Rqst").GetString() != "READ") continue;
            }
            catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException) { continue; }
            Interlocked.Increment(ref _probes);
            foreach (var device in _devices)
                await _socket.SendToAsync(Encoding.UTF8.GetBytes(Report(device).ToString(SaveOptions.DisableFormatting)), SocketFlags.None, broadcast);
        }
    }

    private static XElement Report(Device d) => new("Report",
        new XElement("Command", "DISCORER"), new XElement("MAC", d.Mac), new XElement("Addr", d.Address),
        new XElement("Mask", d.Mask), new XElement("GWAddr", d.Gateway), new XElement("DHCP", d.Dhcp ? "1" : "0"),
        new XElement("Model", d.Model), new XElement("Serial", d.Serial), new XElement("Firmware", d.Firmware),
        new XElement("Activate", d.Activated ? "1" : "0"),
        d.CommandPort is { } port ? new XElement("Port", port) : null,
        d.HttpPort is { } web ? new XElement("Web_Port", web) : null);

    public void Dispose()
    {
        _stop.Cancel();
        _socket.Dispose();
    }
}
