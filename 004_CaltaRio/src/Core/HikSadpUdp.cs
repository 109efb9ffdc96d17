using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

namespace CaltaRio.Core
{
    /// <summary>
    /// Hikvision SADP over UDP multicast.
    /// </summary>
    /// <remarks>
    ///   · source port is 37020, destination multicast group 239.255.255.250:37020.
    ///   · Bind precedes IP_ADD_MEMBERSHIP, which names each SPECIFIC local interface.
    ///   · IP_MULTICAST_IF is set per card before each send: otherwise egress takes the routing
    ///     table and the probe may leave by the wrong adapter.
    /// The answer body is XML in UTF-8.
    /// </remarks>
    public static class HikSadpUdp
    {
        /// <summary>One answer to a SADP inquiry — the facts the camera advertises about itself:
        /// address, subnet, serial, firmware, activation and ports.</summary>
        public sealed record Device(string Mac, string Address, string Mask, string Gateway, bool Dhcp,
                                    string Model, string Serial, string Firmware, bool Activated,
                                    int CommandPort, int HttpPort);

        /// <summary>
        /// Port 37020 is both bound locally and sent to, so the group's traffic on that port
        /// reaches this socket.
        /// </summary>
        static readonly IPEndPoint Group = new(IPAddress.Parse("239.255.255.250"), 37020);

        /// <summary>
        /// The cameras that answer on <paramref name="cards"/> during <paramref name="wait"/> time.
        /// The inquiry is repeated across the window, since a camera may miss one.
        /// </summary>
        public static async Task<IReadOnlyList<Device>> InquireAsync(IReadOnlyList<IPAddress> cards, TimeSpan wait,
                                                                     CancellationToken ct)
        {
            // Case-insensitive, so one MAC in different letter case counts once; the first answer
            // per MAC wins and later repeats are ignored.
            var found = new Dictionary<string, Device>(StringComparer.OrdinalIgnoreCase);  // keyed on MAC

            // One inquiry per round for the whole window rather than bundled up front: a camera
            // may keep silent early and then answer LATE.
            var probe = $@"<?xml version=""1.0"" encoding=""utf-8""?><Probe><Uuid>{Guid.NewGuid().ToString().ToUpperInvariant()}</Uuid><Types>inquiry</Types></Probe>";
            // Every round sends the same text, Uuid included. Example: a 3 s window gives
            // ceil(2.7) = 3 probes, sent at 0, 1 and 2 s; a window of 2.3 s or less still gives 2.
            await ExchangeAsync(cards, Enumerable.Repeat(probe, DiscoveryAsking.Rounds(wait)).ToArray(), wait, ct, answer =>
            {
                // Our own Probe, if it comes back through the group, has a different element name
                // and is skipped here, as are other message types.
                if (answer.Name.LocalName != "ProbeMatch" || Text(answer, "Types") != "inquiry") return false;
                var mac = Text(answer, "MAC");
                // An answer with no MAC cannot be keyed and is dropped. A missing Activated counts
                // as activated, and missing or non-numeric ports fall back to 8000 and 80.
                if (mac.Length > 0 && !found.ContainsKey(mac))
                    found[mac] = new HikSadpUdp.Device(mac, Text(answer, "IPv4Address"), Text(answer, "IPv4SubnetMask"),
                        Text(answer, "IPv4Gateway"), Text(answer, "DHCP") == "true", Text(answer, "DeviceDescription"),
                        Text(answer, "DeviceSN"), Text(answer, "SoftwareVersion"),
                        Text(answer, "Activated") != "false",
                        int.TryParse(Text(answer, "CommandPort"), out var cp) ? cp : 8000,
                        int.TryParse(Text(answer, "HttpPort"), out var hp) ? hp : 80);
                return false;   // keep listening the whole window
            });
            return found.Values.ToArray();
        }

        /// <summary>
        /// One window of listening, with the probes sent one round apart across it. The window does
        /// NOT end at the first packet: every answer goes to <paramref name="handle"/>, and only its
        /// returning true ends the window early.
        /// </summary>
        static async Task ExchangeAsync(IReadOnlyList<IPAddress> cards, IReadOnlyList<string> probes,
                                        TimeSpan wait, CancellationToken ct, Func<XElement, bool> handle)
        {
            using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            try
            {
                // Set before Bind so the port can be shared with another socket bound to 37020.
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                socket.Bind(new IPEndPoint(IPAddress.Any, Group.Port));
                socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 1);            // LAN-scoped
                foreach (var card in cards)
                    try { socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(Group.Address, card)); }
                    catch (SocketException) { /* this card cannot join; the others still can */ }
                // SIO_UDP_CONNRESET off: an ICMP port-unreachable must not fault the receive.
                if (OperatingSystem.IsWindows())
                    socket.IOControl(unchecked((int)0x9800000C), new byte[] { 0, 0, 0, 0 }, null);

                // Linked, so the window's own timeout can be told apart from the caller
                // cancelling: only the caller's cancellation escapes the catch below.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                try
                {
                    timeout.CancelAfter(wait);
                    // Sending runs alongside the receive loop, so answers to early rounds are read
                    // while later rounds wait. The continuation observes a fault so it is not left
                    // unobserved; a cancelled delay only ends the sending.
                    _ = Send().ContinueWith(task => task.Exception, TaskContinuationOptions.OnlyOnFaulted); async Task Send()
                    {
                        for (var round = 0; round < probes.Count; round++)
                        {
                            // The first round goes out at once, later ones one Every apart, until
                            // the window closes.
                            if (round > 0) await Task.Delay(DiscoveryAsking.Every, timeout.Token);
                            foreach (var card in cards)
                                try
                                {
                                    // One socket serves every card, so the egress card is set
                                    // again right before each send.
                                    socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, card.GetAddressBytes());
                                    await socket.SendToAsync(Encoding.UTF8.GetBytes(probes[round]), SocketFlags.None, Group, timeout.Token);
                                }
                                catch (SocketException) { }
                        }
                    }

                    // 65536 bytes hold any UDP datagram, so no answer is cut short.
                    var buffer = new byte[65536];
                    while (true)
                    {
                        var result = await socket.ReceiveFromAsync(buffer, SocketFlags.None, new IPEndPoint(IPAddress.Any, 0), timeout.Token);
                        XElement answer;
                        // Only the bytes received this time are decoded; the buffer may hold older
                        // data past them.
                        try { answer = XElement.Parse(Encoding.UTF8.GetString(buffer, 0, result.ReceivedBytes)); }
                        catch (XmlException) { continue; }                      // not every multicast packet is ours
                        if (handle(answer)) return;
                    }
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }   // window or deadline — not abort
            }
            finally { socket.Dispose(); }
        }

        /// <summary>
        /// Matches on local name, so a namespace on the answer does not matter; a missing child
        /// gives an empty string, never null.
        /// </summary>
        static string Text(XElement element, string name) =>
            element.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value.Trim() ?? "";
    }

    /// <summary>
    /// Discovery always has a deadline and a way to repeat itself. A system that does neither has
    /// no bounded-termination guarantee, and a system with a guarantee but no repeat still relies on
    /// not losing the one probe, or the camera's one answer, to the very window it is measuring.
    /// </summary>
    public static class DiscoveryAsking
    {
        /// <summary>Between requests.</summary>
        public static readonly TimeSpan Every = TimeSpan.FromSeconds(1);

        public static void Listen(TimeSpan duration, Action askAgain, CancellationToken ct)
        {
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();   // monotonic — immune to clock steps
            // The first ask comes one Every into the window, not at its start.
            var nextAsk = Every;
            while (stopwatch.Elapsed < duration)
            {
                ct.ThrowIfCancellationRequested();
                // Asks only while at least 300 ms remain, the same margin Rounds subtracts.
                if (stopwatch.Elapsed >= nextAsk && duration - stopwatch.Elapsed >= TimeSpan.FromMilliseconds(300))
                {
                    try { askAgain(); }
                    catch (Exception ex) when (ex is not OperationCanceledException) { }   // a rejected request is a data point, not end-of-window
                    // Advanced by a fixed step after each ask, so a slow askAgain makes the
                    // following asks come back to back.
                    nextAsk += Every;
                }
                // 25 ms bounds how late an ask or the window's end is noticed.
                Thread.Sleep(25);
            }
        }

        /// <summary>The number of requests a window needs, so the window holds its own answer.</summary>
        public static int Rounds(TimeSpan window) =>
            Math.Max(2, (int)Math.Ceiling((window - TimeSpan.FromMilliseconds(300)) / Every));
    }
}
